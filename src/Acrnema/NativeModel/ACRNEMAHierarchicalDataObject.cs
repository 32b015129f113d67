using System;
using System.Collections;
using System.Globalization;
using System.IO;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel {
    /// <summary>
    /// Tree node for ACR-NEMA media. Children are fetched from the connection on first access;
    /// ROIDs are chained with '+' and descendant addresses with ':'.
    /// </summary>
    public class ACRNEMAHierarchicalDataObject : HierarchicalDataObject, IACRNEMADataObject, IRefObjectROID, IPersistentDataObject, IPersistentDataObjectInit, IHierarchicalDataObject, IDataObject {

        #region Fields.
        /// <summary>
        /// Contains the ID for this data-object. The ID can be a primary key, or an ACR-NEMA group name in the
        /// Acr-Nema file. The ID is only unique within the parent element, so to be unique in the mod it is
        /// necessary to append all the ID's of the parents with a certain character, e.g. '+'.
        /// </summary>
        private string dataROID;

        /// <summary>
        /// The ID of the parent, usually concatenated with the ID of its parent, and so on.
        /// </summary>
        private string parentROID;

        /// <summary>
        /// Address of object instance in one to many relationship
        /// </summary>
        private string addressOfDescendant;

        /// <summary>
        /// Reference to the ACRNEMAConnection, to which this data object belongs.
        /// </summary>
        private IACRNEMAConnection acrnemaMODConnection;
        #endregion

        #region Properties.
        /// <summary>
        /// Sets the <see cref="IACRNEMAConnection"/> from which this object belongs.<br></br>
        /// </summary>
        public virtual IACRNEMAConnection MODConnection {
            set {acrnemaMODConnection = value;}
        }

        /// <summary>
        /// Gets or sets the address of the sub tree of this object.<br></br>
        /// </summary>
        public virtual string Descendant {
            get {return addressOfDescendant;}
            set {addressOfDescendant = value;}
        }
        #endregion

        public ACRNEMAHierarchicalDataObject() {
        }

        /*--------------------------------------------------------
         * Interface IHierarchicalDataObject
         *--------------------------------------------------------*/
        #region  Interface IHierarchicalDataObject
        /// <summary>
        /// Returns a list of children.
        ///  The children can be stepped through with an Enumerator.
        /// In case the children are not yet present,
        /// they are fetched from the connection first.<br></br>
        /// </summary>
        /// <value>
        /// An ordered list of IDataObject Objects. <br></br>
        ///</value>
        public override IList Children {
            get {
                if (!initialized) {
                    throw new FailException("DataObject Not Initialized");
                }

                if (acrnemaMODConnection == null) {
                    throw new FailException("Invalid MOD Repository");
                }

                bool addID = false;
                bool topLevelChildren = false;

                // get list of children and check if there are any
                IHierarchicalDataObjectModify child = null;

                // make sure there is a list of children
                string ConfigFileType;
                try {
                    // Node type decides where the children come from: Root uses the primary keys,
                    // PKey uses the keys under its descendant address, and any other type returns
                    // null instead of an empty list.
                    ConfigFileType = this.Type;
                    // Load this object with data
                    if (String.Compare(ConfigFileType, "Root", true, CultureInfo.InvariantCulture) == 0) {
                        // Children are fetched only while the list is empty, so a node whose list
                        // stays empty asks the connection again on every access.
                        if (children.Count == 0) {
                            children = (OrderedCollection)acrnemaMODConnection.PKeys;
                            addID = true;
                            topLevelChildren = true;
                        }
                    }
                    else if (String.Compare(ConfigFileType, "PKey", true, CultureInfo.InvariantCulture) == 0) {
                        if (children.Count == 0) {
                            children = (OrderedCollection)acrnemaMODConnection.GetOKeys(this.Descendant);
                            addID = true;
                        }
                    }
                    else {
                        return null;
                    }
                }
                catch (IOException  ioe) {
                    Log.LogNonRecoverableError(LogEvent.unknown, "No children present for the object, Caught exception:" + ioe.GetType().FullName, ioe);
                    throw new NotPresentException("No children present for the object, Caught exception: " + ioe.GetType().FullName, ioe);
                }

                // Parent and connection are set on every child on every access, while the ROID and
                // descendant rewrite happens only right after a fetch, because addID stays false
                // once the list is filled.
                for (int i = 0; i < children.Count; i++) {
                    child = (IHierarchicalDataObjectModify) children[i];
                    child.Parent = this;
                    ((IACRNEMADataObject)child).MODConnection = acrnemaMODConnection;

                    if (addID) {
                        string roid = ((IPersistentDataObject)child).ROID;
                        // Top level ROIDs are unique on their own. Lower level ones get '+' and
                        // this ROID appended; for example child "3" under "P1" becomes "3+P1".
                        if (!topLevelChildren) {
                            roid = roid + "+" + ROID;
                            ((IPersistentDataObjectInit) child).ROID = roid;
                        }
                        string descendant = ((IACRNEMADataObject)child).Descendant;
                        // The descendant address is extended with the full ROID, for example
                        // "addr" becomes "addr:3+P1". This is the address GetOKeys receives on the
                        // next level down.
                        if (descendant != null) {
                            ((IACRNEMADataObject)child).Descendant = descendant + ":" + roid;
                        }
                    }
                }

                return children;
            }
        }
        #endregion

        /*--------------------------------------------------------
		 * Interface IRefObjectROID
		 *--------------------------------------------------------*/
        #region  Interface IRefObjectROID
        public virtual string RefObjectROID {
            get {
                // Only OKey nodes refer to another object, and their descendant address is used as
                // that reference.
                if (string.Compare(Type, "OKey", true, CultureInfo.InvariantCulture) == 0) {
                    return Descendant;
                }
                return null;
            }
        }
        #endregion

        /*--------------------------------------------------------
         * Interface IPersistentDataObject
         *--------------------------------------------------------*/
        #region  Interface IPersistentDataObject
        /// <summary>
        /// Gets or sets the ID of this DataObject.
        ///<br></br>
        ///<br></br>
        /// </summary>
        public virtual string ROID {
            get {return dataROID;}
            set {dataROID = value;}
        }

        /// <summary>
        /// Does nothing.<br></br>
        /// </summary>
        public virtual void Load() {
        }

        /// <summary>
        ///  Not Supported.
        /// </summary>
        public virtual void Save() {
            throw new FailException("Method 'Save' is not Supported.");
        }

        /// <summary>
        /// Gets the <see cref="IPersistentDataObject.ROID "/> of the parent object from which this IPersistentDataObject originates.
        /// If there is no parent, then null will be returned.
        /// The ROID of the parent is taken from the parent the first time it is requested.
        ///<br></br>
        ///<br></br>
        /// </summary>
        /// <value>
        /// The ROID of the parent DataObject or null.
        /// </value>
        public virtual string ParentROID {
            get {
                // The parent's ROID is cached on first read, so a change to the parent's ROID
                // afterwards is not seen here.
                if (parentROID == null && parent != null) {
                    parentROID = ((IPersistentDataObject)parent).ROID;
                }
                return parentROID;
            }
        }

        /// <summary>
        /// Not Supported.
        /// </summary>
        public virtual void ForceLoad() {
            throw new FailException("Method 'ForceLoad' not supported.");
        }
        #endregion

        /*--------------------------------------------------------
         * Interface IPersistentDataObjectInit
         *--------------------------------------------------------*/
        #region  Interface IPersistentDataObjectInit
        /// <summary>
        /// Set the Persistent Identification for this DataObject.
        ///  This will be used when the object is requested to
        ///  load data from some external source.
        /// </summary>
        /// <param name="dataObjectType">
        /// The DataObject type that this DataObject represents.
        /// For example: 'Patient'.
        ///</param>
        ///  <param name="roid">
        /// The ROID for this HPODataObject.
        ///  </param>
        public virtual void Init(string dataObjectType, string roid) {
            ((IPkgDataObject)this).Init(dataObjectType, (IDataDictionary)null);
            // The ROID is set after the base Init, so the value passed here is the one that
            // remains.
            dataROID = roid;
        }

        /// <summary>
        /// Set the Persistent Identification for this DataObject.
        ///  This will be used when the object is requested to
        ///  load data from some external source.
        /// </summary>
        /// <param name="dataObjectType">
        /// The DataObject type that this DataObject represents.
        /// For example: 'Patient'.
        ///</param>
        ///  <param name="dataDictionary">
        /// The DataDictionary that describes the meaning of this
        ///  DataObject an the application of the DataObject in the above
        ///  described Dictionary.
        ///  </param>
        ///  <param name="roid">
        /// The ROID for this HPODataObject.
        ///  </param>
        public virtual void Init(string dataObjectType, IDataDictionary dataDictionary, string roid) {
            ((IPkgDataObject)this).Init(dataObjectType, dataDictionary);
            dataROID = roid;
        }
        #endregion
    }
}
