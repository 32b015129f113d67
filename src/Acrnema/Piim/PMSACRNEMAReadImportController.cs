using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using System;
using System.Collections;
using ICodec = Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.ICodec;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim {
    ///<summary>DORLELIO ACR NEMA Read/Import Controller class</summary>
    public class PMSACRNEMAReadImportController : IDICOMPMSController, ISetConnectionUsageContext, IConfiguration, IDataAccess {
        private IDataObject configurationData;
        private IDataDictionary dorlelioDataDictionary;
        private IDataRepositoryConnection nativeReposConnection;
        /// <summary>
        /// Read once per process from bootstrap configuration and defaults to true; it decides
        /// which level, series or study, is rebuilt through the grandparent.
        /// </summary>
        private static bool mrHasChangedItsMind = Wall.RootGetBoolean("mrHasChangedItsAcrNemaMind", true);
        /// <summary>Composite data object for import</summary>
        protected IDataObject compositeDataObject;
        /// <summary>DICOM DORLELIO Codec</summary>
        private ICodec dorlelioDicomCodec;

        /// <summary>Broker for pixel data serialization</summary>
        private IBroker contextBroker;

        /// <summary>Initialize proxy.
        /// <para>dorlelioLevel and dorlelioConnection are the dorlelio pool level and connection</para>
        /// <para>dataDictionary is the dictionary for the dorlelio pool level</para>
        /// <para>nativeLevel and nativeConnection are the native level and connection</para>
        /// <para>config is the configuration object used for configuring the connection</para>
        /// </summary>
        public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config) {
            configurationData = config;
            dorlelioDataDictionary = dataDictionary;
            nativeReposConnection = nativeConnection;
            // dorlelioLevel must implement IBrokerContext, or this cast throws.
            contextBroker = Broker.GetBroker(((IBrokerContext)dorlelioLevel).BrokerContext);
            IDataDictionary nativeDictionary = null;
            if (nativeConnection is IGetDataDictionary) {
                nativeDictionary = ((IGetDataDictionary)nativeConnection).Dictionary;
            }
            dorlelioDicomCodec = new PMSDICOMCodec(dorlelioDataDictionary, nativeDictionary, nativeReposConnection);
            ((IBrokerContext)dorlelioDicomCodec).BrokerContext = contextBroker.ContextName;
            ((IConfiguration)dorlelioDicomCodec).ConfigurationData = config;
            ((PMSDICOMCodec)dorlelioDicomCodec).VerifyComposites = true;
            ((PMSDICOMCodec)dorlelioDicomCodec).OptimizeNormalizeAttributeByRef = true;
        }

        /// <summary>Sets the ACP import context which sets many context booleans.</summary>
        public virtual void SetACPImportContext(IDataRepository targetDataRepository, IDataRepositoryConnection targetDataRepositoryConnection, IDataObject targetConfigData) {
            ((ISetConnectionUsageContext)dorlelioDicomCodec).SetACPImportContext(targetDataRepository, targetDataRepositoryConnection, targetConfigData);
        }
        /// <summary>Sets the Acp export context which sets many context booleans.</summary>
        public virtual void SetACPExportContext(IDataRepository sourceDataRepository, IDataRepositoryConnection sourceDataRepositoryConnection, IDataObject sourceConfigData) {
            ((ISetConnectionUsageContext)dorlelioDicomCodec).SetACPExportContext(sourceDataRepository, sourceDataRepositoryConnection, sourceConfigData);
        }
        /// <summary>Sets the transfer in progress flag which performs special optimizations to transfer.</summary>
        public virtual bool TransferInProgress {
            set { ((ISetConnectionUsageContext)dorlelioDicomCodec).TransferInProgress = value; }
        }

        /// <summary> IConfiguration implementation </summary>
        public virtual IDataObject ConfigurationData {
            get => configurationData;
            set {
                configurationData = value;
                // Init creates the codec, so configuration set before Init is stored here and only
                // passed on when Init runs.
                if (dorlelioDicomCodec != null) {
                    ((IConfiguration)dorlelioDicomCodec).ConfigurationData = configurationData;
                }
            }
        } // ConfigurationData

        /// <summary>Accesses a DORLELIO data object given a ROID</summary>
        public virtual IPersistentDataObject AccessObject(string roid) {
            string reposRoid = GetNativeRoid(roid);
            if (reposRoid == null) {
                throw new NotPresentException("'" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' is not a valid roid.");
            }
            // The type is the text before the first "+", the same format ROID writes. A ROID with
            // extra debug info in brackets keeps the brackets in this type.
            string objType = roid.Substring(0, roid.IndexOf("+"));
            IPersistentDataObject nativeObject = ((IDataAccess)nativeReposConnection).AccessObject(reposRoid);
            // Gathers every native link that merges into this object, so the decorator shows them
            // as one.
            IList delegators = GetEquivalentDelegators((IHierarchicalDataObject)nativeObject, dorlelioDataDictionary, objType);
            PMSACRNEMAPersistentDataObjectDecorator dorlelioObject = new PMSACRNEMAPersistentDataObjectDecorator(dorlelioDataDictionary, delegators);
            dorlelioObject.Type = objType;
            dorlelioObject.FullAccessProvider = this;
            dorlelioObject.ModeFullAccess = true;
            dorlelioObject.NativeConnection = nativeReposConnection;
            return dorlelioObject;
        } // AccessObject

        /// <summary> Accesses a vector of data objects</summary>
        public virtual IList AccessObjects(IList roidCltn) {
            // All or nothing: the first ROID that cannot be found throws, and no partial list is
            // returned.
            int numRois = roidCltn.Count;
            OrderedCollection reposCltn = new OrderedCollection(numRois);
            for (int i = 0; i < numRois; i++) {
                IPersistentDataObject dorlelioObject = AccessObject((string)roidCltn[i]);
                reposCltn.Add(dorlelioObject);
            }
            return reposCltn;
        } // AccessObjects


        /// <summary>Full access a single object and its super-ordinates</summary>
        public virtual void FullAccessObject(PMSACRNEMAHierarchicalDataObjectDecorator decorator) {
            PMSACRNEMAHierarchicalDataObjectDecorator dorlelioObject;
            PMSACRNEMAHierarchicalDataObjectDecorator curObject = decorator;
            // Walks down the default child links to the lowest level; the composite is found from
            // that object.
            do {
                dorlelioObject = curObject;
                curObject.ModeFullAccess = true;
                _ = curObject.Children;
                curObject = curObject.LinkDown;
            } while (curObject != null);

            // The lowest object's native link carries the ROID of the composite that holds the
            // full data.
            string nativeCompRoid = ((IRefObjectROID)dorlelioObject.Delegator[0]).RefObjectROID;
            if (nativeCompRoid == null) {
                string roid = ((IPersistentDataObject)decorator.Delegator[0]).ROID;
                throw new FailException("Cannot determine composite's roid for '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "'.");
            }

            IPersistentDataObject compositeObject = ((IDataAccess)nativeReposConnection).AccessObject(nativeCompRoid);
            IList normalizedObjects = null;
            try {
                normalizedObjects = dorlelioDicomCodec.CompositeToNormalized((IDataObject)compositeObject, "IPersistentDataObject");
                if (normalizedObjects == null || normalizedObjects.Count == 0) {
                    throw new FailException("Could not normalize the CompositeDataObject");
                }
            } catch (Exception) {
                // On any failure the lazy bulk data of the composite is closed before the
                // exception is passed on.
                if (compositeObject is IDataObjectLazyBulk) {
                    ((IDataObjectLazyBulk)compositeObject).CloseLazyBulkData();
                }
                throw;
            }
            // Fills the lowest level with index 0, and each parent takes the next index up.
            dorlelioObject.SetFullAccessVector(normalizedObjects, 0);
        } // FullAccessObject

        /// <summary>Get native roid</summary>
        public static string GetNativeRoid(string roid) {
            // Everything after the first "+" is the native ROID. Without a "+" this returns null,
            // and AccessObject throws NotPresentException.
            int sepIndex = roid.IndexOf("+");
            if (sepIndex == -1) {
                return null;
            }
            return roid.Substring(sepIndex + 1);
        }

        /// <summary>Finds the normalized objects that are the same, because an object can be delegated
        /// to by more than one objects of nativeObject's type. Always returns an array,
        /// never null, but may have a length of zero. </summary>
        internal static IList GetEquivalentDelegators(IHierarchicalDataObject nativeObject, IDataDictionary dataDictionary, string objectType) {
            // re-entrant routine to find equivelent native objects
            // This works around the following problem:
            //
            // In normalized level the ACR-NEMA objects are links between two or more hierarchies
            // (e.g. Image and GeneralSeries both exist in 2 Series and 2 Exams, but there are
            // only 3 series and one exam).  However, normalized doesn't support that, and so
            // the decorators can generate 2 or more objects.
            // We need to make sure that the decorators always call for all of the objects
            // that will be merged back together.  This routine gets the set of links from which
            // a specific object was created.  
            // In the current scheme, images have two parent series.  The 'mr has changed its mind'
            // as to whether or not it is legal to do that.  This is why the two halves of this
            // method are not symetrical.
            IList delegators = null;
            bool image = false;
            bool patient = false;
            bool blowbackParentSelection = false;
            string parentType = null;
            // The type is compared ignoring case.
            if (string.Compare(objectType, "Image",true) == 0) {
                image = true;
                parentType = "GeneralSeries";
            }
            else if (string.Compare(objectType, "GeneralSeries",true) == 0) {
                parentType = "Examination";
                blowbackParentSelection = mrHasChangedItsMind;
            }
            else if (string.Compare(objectType, "Examination",true) == 0) {
                parentType = "Study";
            }
            else if (string.Compare(objectType, "Study",true) == 0) {
                parentType = "Patient";
                blowbackParentSelection = !mrHasChangedItsMind;
            }
            else if (string.Compare(objectType, "Patient",true) == 0) {
                patient = true;
                parentType = null;
            }
            else {
                throw new Exception("Unrecognized type "+objectType);
            }

            // Gather the delegators we care about 
            if (image) {
                // Don't care about parents -
                // We'll pick up the image reference from the GS's.
                delegators = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.CreateIOrderedCollection();
                // An image is never merged, so its only delegator is itself.
                delegators.Add(nativeObject);
            } else if (patient) {
                // We don't care about the parent, but we do care about the
                // siblings
                IHierarchicalDataObject parent = null;
                IList siblingObjects = null;
                try {
                    parent = nativeObject.Parent;
                    // A patient's duplicates are found among its native siblings under the shared
                    // parent.
                    siblingObjects = parent.Children;
                } catch (NotPresentException) {
                }
                if (parent == null) {
                    throw new FailException("Unable to access the data Object (no parent on patient)");
                }
                // A patient with no match among its siblings gets a null list, and the check below
                // throws.
                delegators = GetEquivalentDelegators(nativeObject, siblingObjects, dataDictionary,objectType);
            } else if (blowbackParentSelection) {
                IHierarchicalDataObject nativeParent = null;
                try {
                    nativeParent = nativeObject.Parent;
                } catch(NotPresentException) {
                }
                if (nativeParent == null) {
                    throw new FailException("Unable to access the data Object (no parent on " + objectType + ")");
                }
                // Resolves the parent's equivalents first, then collects every child of each one
                // as candidates for a match.
                IList pref = GetEquivalentDelegators(nativeParent, dataDictionary, parentType);
                IList siblingObjects = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.CreateIOrderedCollection();

                // Pick up the Siblings from the parent refrence for this object.
                // Just in case there is more than one Native parent, do the same for
                // all of them.
                for (int indx=0; indx < pref.Count; indx++) {
                    IHierarchicalDataObject pObj = (IHierarchicalDataObject)pref[indx];
                    try {
                        ((IOrderedCollection)siblingObjects).AddAll(pObj.Children);
                    } catch(NotPresentException) {
                    }
                }
                delegators = GetEquivalentDelegators(nativeObject, siblingObjects, dataDictionary, objectType);
            } else {
                // The default path recurses up a level, then takes the parent's equivalents as the
                // candidates for a match.
                IList parents = GetEquivalentDelegators(nativeObject, dataDictionary, parentType);
                delegators = GetEquivalentDelegators(nativeObject, parents, dataDictionary, objectType);
            }
            // No matching group means no decorator can be built, so this throws instead of
            // returning null.
            if (delegators == null) {
                throw new Exception("No equivalent constructed");
            }
            return delegators;
        }
        /// <summary>Finds the normalized objects that are the same. Always returns an array,
        /// never null, but may have a length of zero.
        /// Internal recursion on methodNativeParent.
        /// </summary>
        private static IList GetEquivalentDelegators(IDataObject templateNativeObject, IList nativeObjects, IDataDictionary dataDictionary, string objectType) {
            // returns list of mutual equivalenats from nativeObjects using GetEquivalentDelegators(...)
            IList[] duplicatedLists = new IList[nativeObjects.Count];
            // Groups the candidates into equal-object sets; the result is the first set whose
            // first member equals the template.
            int duplicateCount = PIIMUtils.GetUniqueListOfObjects(nativeObjects, duplicatedLists, dataDictionary, objectType);
            for (int indx = 0; indx < duplicateCount; indx++) {
                if (PIIMUtils.IsEqualObjects(templateNativeObject, (IDataObject)(duplicatedLists[indx])[0], dataDictionary, objectType)) {
                    return duplicatedLists[indx];
                }
            }
            // Null when no group matches, including when there are no candidates.
            return null;
        }
    }
}
