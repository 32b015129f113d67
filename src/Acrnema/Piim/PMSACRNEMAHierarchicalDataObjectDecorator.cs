/*
 * Wraps one or more native ACR-NEMA objects (the delegators) as a single node in a Patient, Study,
 * Examination, Series, Image hierarchy, and builds parent and child nodes lazily on first access.
 * The Parent getter maps the type one level up and asks
 * PMSACRNEMAReadImportController.GetEquivalentDelegators which native objects belong to that
 * parent. The Children getter maps one level down and groups the native candidates into one child
 * decorator per group. Each new decorator copies the full-access provider, full-access mode,
 * native connection and ShowAllTags from its creator, and is linked both ways through Parent,
 * AddChild and LinkDown. Parent returns null until a native connection has been set through
 * NativeConnection.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Brokering = Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim {
    /// <summary>DORLELIO ACRNEMA Hiererchical Data Object Decorator</summary>
    [System.Serializable]
    public class PMSACRNEMAHierarchicalDataObjectDecorator : PMSACRNEMADataObjectDecorator, IHierarchicalDataObject, IDataObject, Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IDropChild {
        /// <summary>
        /// Read once, when the class is initialized, from the AcrNema boot setting browseBeyondExam
        /// (default false). When true, Examination objects list their series children even when
        /// full-access mode is off.
        /// </summary>
        private static bool browseBeyondExam = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean("AcrNema", "browseBeyondExam", false);
        /// <summary>Parent Data Object - expected to be a hierarchical data object</summary>
        protected IHierarchicalDataObject parent;
        /// <summary>Parent Data Object as a decorator</summary>
        protected PMSACRNEMAHierarchicalDataObjectDecorator functionalParent;
        /// <summary>Work around delegator</summary>
        private IList delegators;
        /// <summary>Linkdown</summary>
        private PMSACRNEMAHierarchicalDataObjectDecorator linkDown;
        /// <summary>True when the parent object is initialized</summary>
        private bool parentInitialized = false;
        /// <summary>Access to the children</summary>
        private IList children = null;
        /// <summary>True when the children are initialized</summary>
        private bool childrenInitialized = false;
        /// <summary>
        /// Stays null until NativeConnection is set. While it is null, Parent returns null and does
        /// not retry later, because parentInitialized has already been set.
        /// </summary>
        private Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection nativeReposConnection;
        /// <summary>Constructor - Must pass a non-empty list of data objects</summary>
        public PMSACRNEMAHierarchicalDataObjectDecorator(Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dictionary, IList referencedHierarchicalDataObjects) : base(dictionary, referencedHierarchicalDataObjects) {
            // Keeps the same list that was passed to the base constructor. Delegator returns it,
            // Parent reads its first element, and Children iterates it.
            delegators = referencedHierarchicalDataObjects;
        }
        /// <summary>Get/Set the data object's parent
        /// <para>The get() uses the following basic mechanism: returns the unique parent
        /// object if:</para>
        /// <para>There is a unique parent in the DataRepository or the resulting method
        /// allows to merge the parents into a unique one.</para>
        /// <para>The set() is for internal use only.</para></summary>
        public virtual IHierarchicalDataObject Parent {
            get {
                // The flag is set before the lookup, so a lookup that returns null or throws is
                // not repeated. Later calls return whatever parent holds, which is null unless the
                // setter has run.
                if (parentInitialized) {
                    return parent;
                } else {
                    parentInitialized = true;
                }
                if (nativeReposConnection == null) {
                    return null;
                }
                // get parent type
                bool badBlockingFlag = false;
                string parentType = null;
                // Maps this type to its parent type: Image to GeneralSeries, Series to
                // Examination, Examination to Study, Study to Patient, and Patient to none. The
                // checks run in this order, so a type matching several kinds takes the first
                // match.
                if (IsKindOfType("Image")) {
                    parentType = "GeneralSeries";
                } else if (IsKindOfType("Series")) {
                    parentType = "Examination";
                    badBlockingFlag = mrHasChangedItsMind;
                } else if (IsKindOfType("Examination")) {
                    parentType = "Study";
                } else if (IsKindOfType("Study")) {
                    parentType = "Patient";
                    badBlockingFlag = !mrHasChangedItsMind;
                } else if (IsKindOfType("Patient")) {
                    parentType = null;
                } else {
                    throw new Exception("Unrecognized type " + Type);
                }
                if (parentType == null) {
                    return null;
                }
                IList delegParent;
                // The flag is set for a Series when mrHasChangedItsMind is true, and for a Study
                // when it is false. In that case the first delegator's native parent must have
                // type PKey (compared case-insensitively), and the equivalent delegators are
                // computed from that PKey object rather than from this object's own delegator.
                if (badBlockingFlag) {
                    IHierarchicalDataObject gpObject = null;
                    string gpType = null;
                    try {
                        gpObject = ((IHierarchicalDataObject)Delegator[0]).Parent;
                        if (gpObject != null) {
                            gpType = gpObject.Type;
                        }
                    } catch (NotPresentException e) {
                        Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository", e);
                    }
                    // Throws a plain Exception both when the native parent could not be read (the
                    // NotPresentException is logged above) and when the parent is not of type
                    // PKey.
                    if ((gpObject == null) || string.Compare(gpType, "PKey", true, CultureInfo.InvariantCulture) != 0) {
                        throw new Exception("No PKey parent at native for " + Type);
                    }
                    delegParent = PMSACRNEMAReadImportController.GetEquivalentDelegators(gpObject, dataDictionary, parentType);
                } else {
                    delegParent = PMSACRNEMAReadImportController.GetEquivalentDelegators((IHierarchicalDataObject)Delegator[0], dataDictionary, parentType);
                }
                // The setter stores the new decorator and sets functionalParent. LinkDown points
                // the parent back at this object, which lets the read/import controller's
                // FullAccessObject walk downward from it.
                PMSACRNEMAPersistentDataObjectDecorator pdod = new PMSACRNEMAPersistentDataObjectDecorator(dataDictionary, delegParent);
                Parent = pdod;
                pdod.LinkDown = this;
                pdod.FullAccessProvider = fullAccessProvider;
                pdod.ModeFullAccess = ModeFullAccess;
                pdod.NativeConnection = nativeReposConnection;
                pdod.ShowAllTags = ShowAllTags;
                pdod.Type = parentType;
                return parent;
            }
            set {
                parent = value;
                // functionalParent is non-null only when the parent is itself one of these
                // decorators. SetFullAccessVector relies on it to pass the vector upward.
                if (parent is PMSACRNEMAHierarchicalDataObjectDecorator) {
                    functionalParent = (PMSACRNEMAHierarchicalDataObjectDecorator)parent;
                } else {
                    functionalParent = null;
                }
                parentInitialized = true;
            }
        } // Parent
        /// <summary>Get the number of children</summary>
        public virtual int NumberOfChildren {
            get {
                try {
                    // Children returns null for an Image, and for an Examination without full
                    // access. Both cases, and a NotPresentException from the native side, give a
                    // count of 0.
                    if (!childrenInitialized) {
                        children = Children;
                    }
                    if (children != null) {
                        return children.Count;
                    }
                } catch (NotPresentException e) {
                    Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository: " + e.Message, e);
                }
                return 0;
            }
        } // NumberOfChildren
        /// <summary>Gets the # number of children with a specified type.</summary>
        public virtual int GetNumberOfChildrenOfType(string dataObjectType) {
            try {
                // A null result from GetChildrenOfType also gives 0.
                IList children = GetChildrenOfType(dataObjectType);
                if (children != null) {
                    return children.Count;
                }
            } catch (NotPresentException e) {
                Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository: " + e.Message, e);
            }
            return 0;
        }
        /// <summary>Get all the children of this object</summary>
        public virtual IList Children {
            get {
                // Lazy in the same way as Parent: once built, the cached list, possibly null, is
                // returned without another native lookup.
                if (childrenInitialized) {
                    return children;
                } else {
                    childrenInitialized = true;
                }
                // get children type
                bool badBlockingFlag = false;
                string childType = null;
                // Maps down: Series to Image, Examination to GeneralSeries, Study to Examination,
                // and Patient to Study. An Image has no children.
                if (IsKindOfType("Image")) {
                    childType = null;
                } else if (IsKindOfType("Series")) {
                    childType = "Image";
                } else if (IsKindOfType("Examination")) {
                    // The flag is reset before returning null, so a later call can build the
                    // series once ModeFullAccess becomes true.
                    if (!(ModeFullAccess || browseBeyondExam)) {
                        childrenInitialized = false;
                        return null;
                    }
                    childType = "GeneralSeries";
                    badBlockingFlag = mrHasChangedItsMind;
                } else if (IsKindOfType("Study")) {
                    childType = "Examination";
                } else if (IsKindOfType("Patient")) {
                    childType = "Study";
                    badBlockingFlag = !mrHasChangedItsMind;
                } else {
                    throw new Exception("Unrecognized type " + Type);
                }
                if (childType == null) {
                    return null;
                }
                IList delegators = Delegator;
                IList delegChildren = Brokering.Factory.CreateIOrderedCollection();
                // The flag is set for an Examination when mrHasChangedItsMind is true, and for a
                // Patient when it is false. In that case the candidates are the native children of
                // every delegator; otherwise they are the delegators themselves. A
                // NotPresentException ends the loop, and candidates already gathered are kept.
                if (badBlockingFlag) {
                    try {
                        for (int indx=0; indx<delegators.Count; indx++) {
                            IList dl = null;
                            IHierarchicalDataObject obj = (IHierarchicalDataObject)delegators[indx];
                            dl = obj.Children;
                            ((IOrderedCollection)delegChildren).AddAll(dl);
                        }
                    } catch (NotPresentException e) {
                        Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository: " + e.Message, e);
                    }
                } else {
                    ((IOrderedCollection)delegChildren).AddAll(delegators);
                }
                IList[] uniqueLists = null;
                int numChildren = 0;
                // Image and GeneralSeries candidates are not merged, so three candidates give
                // three children. For other types, GetUniqueListOfObjects fills uniqueLists with
                // groups of equivalent objects and returns the group count, and each group becomes
                // one child.
                if (childType == "Image") {
                    numChildren = delegChildren.Count;
                } else if (childType == "GeneralSeries") {
                    numChildren = delegChildren.Count;
                } else {
                    uniqueLists = new IList[delegChildren.Count];
                    numChildren = PIIMUtils.GetUniqueListOfObjects(delegChildren, uniqueLists, Dictionary, childType);
                }
                for (int initIndx = 0; initIndx < numChildren; initIndx++) {
                    IList curChildren;
                    if (uniqueLists == null) {
                        curChildren = Brokering.Factory.CreateIOrderedCollection();
                        curChildren.Add(delegChildren[initIndx]);
                    } else {
                        curChildren = uniqueLists[initIndx];
                    }
                    // AddChild creates the list and marks the children as built. With zero
                    // candidates the field stays null, and Children returns null.
                    PMSACRNEMAPersistentDataObjectDecorator child = new PMSACRNEMAPersistentDataObjectDecorator(dataDictionary, curChildren);
                    AddChild(child);
                    // Setting Parent on the child marks its parent as initialized, so the child
                    // never rebuilds its parent from the native repository.
                    child.Parent = this;
                    child.FullAccessProvider = fullAccessProvider;
                    child.ModeFullAccess = ModeFullAccess;
                    child.NativeConnection = nativeReposConnection;
                    child.ShowAllTags = ShowAllTags;
                    child.Type = childType;
                }
                return children;
            }

        } // Children
        /// <summary>Gets all children of a specified type belonging to this object.</summary>
        public virtual IList GetChildrenOfType(string dataObjectType) {
            // Make sure children are initialized
            if (!childrenInitialized) {
                // Builds the children if needed. Returns null when there is no list; otherwise
                // returns a new list, possibly empty, holding the children for which IsKindOfType
                // matches.
                children = Children;
            }
            if (children == null) {
                return null;
            }
            IList childCol = Brokering.Factory.CreateIOrderedCollection();
            int numChildren = children.Count;
            for (int i = 0; i < numChildren; i++) {
                IDataObject child = (IDataObject)children[i];
                if (child.IsKindOfType(dataObjectType)) {
                    childCol.Add(child);
                }
            }
            return childCol;
        }
        /// <summary>Called by the child when the link with its parent is removed</summary>
        public virtual void DropChildReference(IDataObject child) {
            // Only edits an already built list, and childrenInitialized is left set, so the
            // removed child is not rebuilt later.
            if (children != null && child != null) {
                children.Remove(child);
            }
        }
        /// <summary>Sets the native connection/repository for internal use</summary>
        internal virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection NativeConnection {
            set {
                nativeReposConnection = value;
                bool showAll = true;
                // ShowAllTags is turned off for connections implementing IDICOMQueryModels and
                // turned on for any other, including null. This overwrites any earlier value,
                // which is why the Parent and Children getters copy ShowAllTags after setting the
                // connection.
                if (nativeReposConnection is IDICOMQueryModels) {
                    showAll = false;
                }
                ShowAllTags = showAll;
            }
        }
        /// <summary>Adds child to itself</summary>
        protected virtual void AddChild(PMSACRNEMAHierarchicalDataObjectDecorator child) {
            // Created on the first add; until then children is null.
            if (children == null) {
                children = Brokering.Factory.CreateIOrderedCollection();
            }
            children.Add(child);
            childrenInitialized = true;
        }
        /// <summary>Linkdown</summary>
        internal virtual PMSACRNEMAHierarchicalDataObjectDecorator LinkDown {
            get {
                // When no link was set, the first child of the built list is used. The result
                // stays null for an Image or a childless object, and it is recomputed on each get
                // until it becomes non-null.
                if (linkDown == null) {
                    _ = Children;
                    if (children != null && children.Count > 0) {
                        linkDown = (PMSACRNEMAHierarchicalDataObjectDecorator)children[0];
                    }
                }
                return linkDown;
            }
            set {
                linkDown = value;
            }
        }
        /// <summary>Gets the delegators.</summary>
        public virtual IList Delegator => delegators;

        /// <summary>Sets FullAccessVector on functional parents as well as on itself</summary>
        public override void SetFullAccessVector(IList normalizedObjects, int index) {
            // Applies the vector here first, then reads Parent so that functionalParent exists.
            // Each level up receives index + 1: an object at 0 passes 1 to its parent and 2 to its
            // grandparent, and so on, until a parent is null or is not a decorator.
            base.SetFullAccessVector(normalizedObjects, index);
            try {
                _ = Parent;
            } catch(NotPresentException e) {
                Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository: " + e.Message, e);
            }
            if (functionalParent != null)
                functionalParent.SetFullAccessVector(normalizedObjects, index + 1);
        }

        /// <summary>Returns a string representation of the object.</summary>
        public override string ToString() {
            // Reading Parent can build parents as a side effect. The text recurses up the whole
            // parent chain, and the line end is appended only once, where the chain ends in null.
            StringBuilder text = new StringBuilder(base.ToString());
            IHierarchicalDataObject parentRef = null;
            try {
                parentRef = Parent;
            } catch(NotPresentException e) {
                Log.LogWarning(LogEvent.Decorator, "DataObject is no longer in DataRepository: " + e.Message, e);
            }
            text.Append(" Parent *-> ");
            if (parentRef == null) {
                text.Append("null");
                text.Append(Zentevik.EvvaVex.Private.Base.Utilities.Config.SystemConstants.eol);
            }
            else {
                text.Append(parentRef.ToString());
            }
            return text.ToString();
        }
    }
}
