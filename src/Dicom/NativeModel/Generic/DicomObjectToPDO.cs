using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Zentevik.MiveLio.DicomFactory;

using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic.Wrappers;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;

using Zentevik.EvvaVex.Public.Utilities.Base.Native;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic
{
    /// <summary>
    ///  Class DicomObjectToPDO wraps ROID usage that represents a DicomObject
    /// </summary>
    public class DicomObjectToPDO : DataObjectOnDicomObject, IPersistentDataObject, IPersistentDataObjectInit, IRefObjectROID, IPkgDataObject
    {
        /// <summary>
        /// Dictionary shared by all instances; it resolves object type definitions when copying
        /// attributes and when checking for the pixel data tag.
        /// </summary>
        private static IDataDictionary piimDicomDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;
        private string objectType;
        private string parentRoid;
        private string roid;
        /// <summary>
        /// Only filled by SetBulkData. GetBulkData checks it first, so bulk data that was set here
        /// is returned without reading the DICOM object or the loader.
        /// </summary>
        private IDictionary<uint, IBulkData[]> tagToIbulkData;
        IDeviceAccess daistarRep;
        private DICOMDIRRecordTypes dicomDirRecType;
        private IndexDicomObject parentDicomObject;

        #region constructors
        /// <summary>
        /// Initializes a new instance of the DicomObjectToPDO class
        /// </summary>
        public DicomObjectToPDO(DicomObject inDicomObject, IDeviceAccess inDaistarRep, string inType, string inIndexUri)
            : base(inDicomObject, inType)
        {
            this.daistarRep = inDaistarRep;
            this.objectType = inType;
            IndexURI = inIndexUri;
            // The record type table maps a SOP class UID to a directory record type in
            // GetObjectType. Both constructors must create it, because ROID depends on it.
            dicomDirRecType = new DICOMDIRRecordTypes();
        }

        /// <summary>
        /// Initializes a new instance of the DicomObjectToPDO class
        /// </summary>
        public DicomObjectToPDO(DicomObject inDicomObject, IDeviceAccess inDaistarRep, string inIndexUri)
            : base(inDicomObject)
        {
            // This constructor leaves objectType null. Init or the Type setter must set it before
            // Type, ROID, Children or Parent are used.
            this.daistarRep = inDaistarRep;
            IndexURI = inIndexUri;
            dicomDirRecType = new DICOMDIRRecordTypes();
        }


        #endregion

        /// <summary>
        /// get the hierarchy of dataobjects ( till it reaches root) and populates to the list.
        /// </summary>
        /// <param name="dataObject">the data object.</param>
        /// <param name="hierarchyList">Output List to contain hierarchy of data objects</param>
        private void GetHierarchyDos(IDataObject dataObject, ref IList hierarchyList)
        {
            IHierarchicalDataObject hierarchicalData = dataObject as IHierarchicalDataObject;
            // Recursion reaches the top-most object first, so the list ends up ordered from the
            // level below ROOT down to the given object.
            if (hierarchicalData.Parent.Type != "ROOT")
            {
                // The cast assumes every parent is also an IHierarchicalDataObject; a parent of
                // another kind gives a null dereference here.
                hierarchicalData = hierarchicalData.Parent; ;
                GetHierarchyDos(hierarchicalData, ref hierarchyList);
            }
            hierarchyList.Add(dataObject);
        }

        /// <summary>
        /// create an instance of IndexDicom object.
        /// </summary>
        /// <param name="result">the dicom object.</param>
        /// <param name="indexURI">the index URI.</param>
        /// <param name="type">data type</param>
        /// <param name="deviceId">device id</param>
        /// <returns>instance of IndexDicomObject</returns>
        private IndexDicomObject CreateIndexDicomObject(DicomObject result, string type, string deviceID, string indexURI)
        {
            // The IndexURI property is passed, not the indexURI parameter, so the index object
            // always carries this instance's URI.
            return new IndexDicomObject(result, IndexURI, type, deviceID);
        }

        /// <summary>
        /// get the ROID based on the dicom object.
        /// </summary>
        /// <param name="dicomObject">the dicom object.</param>
        /// <param name="ObjectType">the object type.</param>
        /// <returns>ROID of the object</returns>
        private string ConstructROID(DicomObject dicomObject, string objectType)
        {
            string value = default(string);
            string roidOfDicomObject = string.Empty;
            // Generic leaf types are replaced with the type resolved from the SOP class, so the
            // dictionary lookup below uses an identifiable type name.
            objectType = ConvertObjectTypeToIndentifiableType(dicomObject, objectType);

            IDataDictionary dictionary = DAIDictionaryUtil.DICOMDictionary;

            if (objectType.Equals("ROOT", StringComparison.InvariantCultureIgnoreCase))
            {
                roidOfDicomObject = "ROOT";
            }

            // Walks from the object's own level up through its dictionary parents. Each level is
            // prepended, so a series gives "<PATIENT>p<STUDY>s<SERIES>x".
            while (objectType != null && string.Compare(objectType, "ROOT", true) != 0)
            {

                IDataObjectTypeDefinition dataObject = dictionary.GetObjectTypeDefinition(objectType);
                uint[] identiTag = DICOMUtils.GetIdentifyingTags(null, dataObject.Name);

                IDictTag dicomObjectTag = DicomObjectConversionUtils.GetUspDictionaryTag(identiTag[0]);
                if (dicomObjectTag != null)
                {
                    // value is not reset between levels. If a level's tag yields nothing, the
                    // previous level's value may be reused in its segment.
                    dicomObject.Get(dicomObjectTag, ref value);
                    roidOfDicomObject = "<" + dataObject.Name.ToUpper() + ">" + value + roidOfDicomObject;
                    if (string.IsNullOrEmpty(value))
                    {
                        Log.LogWarning(LogEvent.dicomObjectToPDO, "ConstructROID() could not getvalue for identifying Tag :" + identiTag[0]);
                    }
                }

                if (dataObject.Parent != null)
                {
                    objectType = dataObject.Parent.Name;
                }
                else
                {
                    objectType = null;
                }
            }
            return roidOfDicomObject;
        }


        /// <summary>
        /// Converts generic ObjectType to identifiable type based on UID if the type is not Patient/Study/Series/object.
        /// e.g: IMAGE, CGSR
        /// </summary>
        /// <param name="dicomObject">DicomObject</param>
        /// <param name="objectType">ObjectType</param>
        /// <returns>string- Interntady Identifyiable Object</returns>
        private string ConvertObjectTypeToIndentifiableType(DicomObject dicomObject, string objectType)
        {
            // Only the four fixed levels keep their name; every other type is resolved again from
            // the SOP class UID.
            if (!objectType.Equals("ROOT", StringComparison.InvariantCultureIgnoreCase)
                && !objectType.Equals("PATIENT", StringComparison.InvariantCultureIgnoreCase)
                && !objectType.Equals("STUDY", StringComparison.InvariantCultureIgnoreCase)
                && !objectType.Equals("SERIES", StringComparison.InvariantCultureIgnoreCase))
            {
                objectType = GetObjectType(dicomObject);
            }

            return objectType;
        }

        /// <summary>
        /// get object type
        /// </summary>
        /// <param name="dicomObject">DICOM object </param>
        /// <returns>object type</returns>
        private string GetObjectType(DicomObject dicomObject)
        {
            // 0x00080016 is the SOP Class UID tag.
            string sopClassUID = (string)dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(0x80016));
            Log.LogDebug(LogEvent.dicomObjectToPDO, "sopClassUID: " + sopClassUID);
            string[] dicomDirRecordInfo = dicomDirRecType.GetDicomDirRecordInfo(sopClassUID);
            string objectTypeFromClass = "IMAGE";

            if (dicomDirRecordInfo != null && dicomDirRecordInfo.Length > 0)
            {
                // Index 1 of the record info holds the record type name, so a non-empty array is
                // assumed to have at least two entries.
                objectTypeFromClass = dicomDirRecordInfo[1].ToUpper();
                Log.LogDebug(LogEvent.dicomObjectToPDO, "objectType set from sopclass uid");
            }
            else
            {
                // Unknown SOP classes fall back to "IMAGE" and are logged at info level, so
                // unmapped classes show up in normal logs.
                Log.LogInfoAlways(LogEvent.dicomObjectToPDO, "dicom dir definitions for SOPClass " + sopClassUID + " not found");
            }
            Log.LogDebug(LogEvent.dicomObjectToPDO, "-----objectType" + objectTypeFromClass);
            return objectTypeFromClass;
        }

        /// <summary>
        /// Method to construct the ROID of the parent object.
        /// </summary>
        /// <param name="dicomObject">the DICOM object.</param>
        /// <returns>Parent ROID string</returns>
        private string ConstructParentROID(IndexDicomObject dicomObject)
        {
            string parentDicomObjectROID = null;

            switch (dicomObject.Type)
            {
                case "ROOT":
                    parentDicomObjectROID = null;
                    break;
                case "PATIENT": //first level
                    parentDicomObjectROID = "ROOT";
                    break;
                default:
                    //other levels
                    string currentDicomObjectROID = dicomObject.IndexURI;
                    // The parent is everything in the URI before this object's own "<TYPE>"
                    // marker. For "<PATIENT>p<STUDY>s", the type STUDY gives "<PATIENT>p". If the
                    // marker is absent, the result is null.
                    int currentDicomObjectPositionInROID = currentDicomObjectROID.IndexOf("<" + dicomObject.Type.ToUpper() + ">");//find the current type in the roid, everything before it is the parent.
                    if (currentDicomObjectPositionInROID != -1)
                    {
                        parentDicomObjectROID = currentDicomObjectROID.Substring(0, currentDicomObjectPositionInROID);
                    }
                    break;
            }
            return parentDicomObjectROID;
        }

        /// <summary>
        /// Gets dicom object from dataobjects.
        /// </summary>
        /// <param name="dataObjects">dataobjects</param>
        /// <returns>dicom objecs</returns>
        private DicomObject GetDicomObject(IList dataObjects)
        {
            // The first entry is the write target. Attributes from each later entry are copied
            // onto it in order, so later entries overwrite earlier ones on shared tags.
            IDataObjectWriteAccess dObj = (IDataObjectWriteAccess)dataObjects[0];
            IDataObjectReadAccess sourceObject = null;
            for (int i = 1; i < dataObjects.Count; i++)
            {
                sourceObject = (IDataObjectReadAccess)dataObjects[i];
                DataItemsFactoryUtil.CopyAttributesViaReadAccess(sourceObject, dObj, null, sourceObject.AttributeTags, piimDicomDictionary, null);
            }

            return DicomObjectFromDataObject.GetDicomObject(dObj);
        }
        #region members of IPersistentDataObject

        #region IDataLineage

        /// <summary>
        /// Gets or sets parent ROID.
        /// </summary>
        /// <value>parent id</value>
        public string ParentROID
        {
            get
            {
                // Cached after first computation. Because null means "not yet computed", a null
                // result is recomputed on every access.
                if (parentRoid == null)
                {
                    // The device id "0" is fixed; the parent ROID is derived from the URI text
                    // alone. Here ROID is computed from the object.
                    IndexDicomObject indexObject = CreateIndexDicomObject(dicomObject, objectType, "0", ROID);
                    parentRoid = ConstructParentROID(indexObject);
                }
                return parentRoid;
            }
        }

        /// <summary>
        /// Gets or sets the ROID.
        /// </summary>
        /// <value>ID of the DICOM object</value>
        public string ROID
        {
            get
            {
                // Built lazily from the DICOM object unless Init or the setter supplied a value
                // first.
                if (roid == null)
                {
                    roid = ConstructROID(dicomObject, objectType);
                }
                return roid;
            }
            set { roid = value; }
        }
        #endregion

        #region IDataContainment

        #region IHierarchicalDataObject

        /// <summary>
        /// Gets Children list.
        /// </summary>
        public IList Children
        {
            get
            {
                // No cache is kept: each access queries the device store again and builds new
                // wrappers.
                IList<IndexDicomObject> listOfIndexes;

                HighPerformanceTimer timer = new HighPerformanceTimer();

                if (objectType == "ROOT")
                {
                    timer.Start();
                    listOfIndexes = daistarRep.GetPatient(null);
                    timer.Stop();
                }
                else
                {
                    timer.Start();
                    listOfIndexes = daistarRep.GetChildren(IndexURI);
                    timer.Stop();
                }
                Log.LogDebug(LogEvent.performanceTimers, " PerLog:: Time taken to getChidren of ROID " + ROID + " from deviceAccess is " + timer.RunningMilli + " ms");
                timer.Reset();

                timer.Start();
                IList children = new List<IDataObject>();
                foreach (IndexDicomObject index in listOfIndexes)
                {
                    IDataObject childObject = null;
                    DicomObject resultTemp = index.Result;
                    // Index entries without a loaded DICOM result are skipped, so the count can be
                    // below the number of indexes returned.
                    if (resultTemp != null)
                    {
                        childObject = new DicomObjectToPDO(resultTemp, daistarRep, index.Type, index.IndexURI);
                        children.Add(childObject);
                    }
                }
                timer.Stop();
                Log.LogDebug(LogEvent.performanceTimers, " PerLog:: Time taken to wrap IndexedDicomObjects to IDataObject is" + timer.RunningMilli + " ms");
                return children;
            }
        }

        /// <summary>
        /// Gets the children of type.
        /// </summary>
        /// <param name="dataObjectType">The data object type.</param>
        /// <returns>An IList of children of the specified type</returns>
        public IList GetChildrenOfType(string dataObjectType)
        {
            // The type filter is ignored; all children are returned whatever type is requested.
            return Children;

        }

        /// <summary>
        /// Gets the number of children of type.
        /// </summary>
        /// <param name="dataObjectType">The data object type.</param>
        /// <returns>Count of children</returns>
        public int GetNumberOfChildrenOfType(string dataObjectType)
        {
            IList list = GetChildrenOfType(dataObjectType);
            int count = 0;
            if (list != null)
            {
                count = list.Count;
            }

            return count;

        }

        /// <summary>
        /// Gets Number of children.
        /// </summary>
        public int NumberOfChildren
        {
            // Each access re-queries the device store through Children.
            get { return Children.Count; }
        }
        #endregion

        #region IDataContainment
        /// <summary>
        /// Gets Parent DataObject.
        /// </summary>
        public IHierarchicalDataObject Parent
        {
            get
            {
                IDataObject parent =null;
                // This comparison is case-sensitive, unlike the Type getter, so lowercase
                // "patient" falls through to a store lookup.
                switch (objectType)
                {
                    case "ROOT":
                        parent = null;
                        break;
                    case "PATIENT": //first level
                        parent = new RootDataObjectOnDicomObject(daistarRep);
                        break;
                    default:
                        HighPerformanceTimer timer = new HighPerformanceTimer();
                        timer.Start();
                        // Stored in a field, but it is refreshed on every access instead of being
                        // reused.
                        parentDicomObject = daistarRep.GetParent(IndexURI);
                        timer.Stop();
                        Log.LogDebug(LogEvent.performanceTimers, "PerLog::Time taken to Get Patient From DeviceAccess forROID :" + ROID + " is:" + timer.RunningMilli + " ms");
                        timer.Reset();
                        timer.Start();
                        parent = new DicomObjectToPDO(parentDicomObject.Result, daistarRep, parentDicomObject.Type, parentDicomObject.IndexURI);
                        timer.Stop();
                        Log.LogDebug(LogEvent.performanceTimers, "PerLog::Time taken to wrap IndexedDicomObject to IDataObjectROID :" + ROID + " is:" + timer.RunningMilli + " ms");
                        break;
                }

                return parent as IHierarchicalDataObject;
            }
        }
        #endregion
        #endregion
        #endregion

        /// <summary>The parent of a stored object is the device's; it cannot be set.</summary>
        IHierarchicalDataObject IHierarchicalDataObject.Parent
        {
            get { return Parent; }
            set { throw new NotSupportedException("The parent of a stored object is given by its device"); }
        }

        #region IDataObject Members
        /// <summary>
        /// Returns the bulk data for the specified tag from the dicom object.
        /// </summary>
        /// <param name="tag">Tags of the bulk data</param>
        /// <returns>Bulk data</returns>
        public override IBulkData[] GetBulkData(uint tag)
        {
            HighPerformanceTimer timer = new HighPerformanceTimer();
            timer.Start();
            IBulkData[] bulk = null;
            if (tagToIbulkData != null)
            {
                tagToIbulkData.TryGetValue(tag, out bulk);
            }
            // A null from the cache falls through to a fresh load, so a stored null array is
            // treated the same as a missing entry.
            if (bulk == null)
            {
                // Without a composite URI the bytes come straight from the in-memory object. With
                // one, pixel data is streamed through a device loader.
                if (CompositeURI == null)
                {
                    byte[] dcmByteArray = null;
                    HighPerformanceTimer timerpod = new HighPerformanceTimer();
                    timerpod.Start();
                    dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(tag), ref dcmByteArray);
                    timerpod.Stop();
                    Log.LogDebug(LogEvent.performanceTimers, "PerfLog:: Time taken to retrieve bulk from DICOM OBJECT is " + timerpod.RunningMilli + " ms");
                    timerpod.Reset();
                    timerpod.Start();
                    bulk = new IBulkData[] { DataItemsFactoryUtil.CreateIBulkData(dcmByteArray, null) };
                    timerpod.Stop();
                    Log.LogDebug(LogEvent.performanceTimers, "PerfLog:: Time taken to wrap byteArray to IBulkData " + timerpod.RunningMilli + " ms");
                }
                else
                {
                    /* multiframe usecase*/
                    int numberOfFrames = 1;
                    dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(0x280008), ref numberOfFrames);

                    /*
                     *  if the instance does not contain multiple frames, then value should be one.
                     * still, the dicom object return zzero, which means DICOM object has to return one instead of zero
                     */
                    if (numberOfFrames == 0)
                    {
                        numberOfFrames++;
                    }


                    // Total size covers all frames. For example, 10 frames of 262144 bytes gives
                    // 2621440 bytes.
                    int frameSize = numberOfFrames * MultiFrameUtils.GetFrameSize(this);

                    HighPerformanceTimer timerpod = new HighPerformanceTimer();
                    IDeviceAccessFactory factory = Factory.DeviceAccessFactory;
                    timerpod.Start();
                    ILoader loader = factory.CreateLoader(CompositeURI);
                    timerpod.Stop();
                    Log.LogDebug(LogEvent.performanceTimers, " PerfLog:: Timer taken to create loader for compositeURI " + CompositeURI + " is "+ timerpod.RunningMilli +" ms");
                    if (loader != null)
                    {
                       
                        timerpod.Reset();
                        timerpod.Start();
                        ILoadableDicomObject loadableDicomObject = loader.GetComposite(CompositeURI);
                        timerpod.Stop();
                        Log.LogDebug(LogEvent.performanceTimers, " PerfLog:: Time taken to get LoadableDicomObject for CompositeURI " + CompositeURI + " is "+ timerpod.RunningMilli +" ms");
                        
                        timerpod.Reset();
                        timerpod.Start();
                        IBulkData bulkDataWrapper = new BulkDataWrapper(loadableDicomObject, frameSize);
                        bulk = new IBulkData[] { bulkDataWrapper };
                        timerpod.Stop();
                        Log.LogDebug(LogEvent.performanceTimers, " PerLog:: Time takent to wrap loadableDicomObject to IBulkData is" + timerpod.RunningMilli + " ms");

                    }
                    else
                    {
                        string error = "Error while created a Loader for uri:" + CompositeURI;
                        // Patient details are removed from the logged message; the exception still
                        // carries the full text.
                        Log.LogFailed(LogEvent.dicomObjectToPDO, PatientAnonymization.AnonymizePatientInfoForDeployment(error));
                        throw new FailException(error);
                    }
                }
            }
            timer.Stop();
            Log.LogDebug(LogEvent.performanceTimers, "PerLog::Time taken to getBulk data is " + timer.RunningMilli + " ms");
            return bulk;
        }

        /// <summary>
        /// Sets the bulk data for the specified tag.
        /// </summary>
        /// <param name="tag">Tags of the bulk data</param>
        /// <param name="dorlelioRepresentation">The dorlelio representation of the bulk data (DORLELIO defined)</param>
        /// <param name="dicomRepresentation">The dicom representation of the bulk data (as in the related DICOM standard)</param>
        /// <param name="values">The bulk data values</param>
        public override void SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[] values)
        {
            if (tagToIbulkData == null)
            {
                tagToIbulkData = new Dictionary<uint, IBulkData[]>();
            }
            // Dictionary.Add throws if the same tag is set twice.
            tagToIbulkData.Add(tag, values);
        }
        #endregion


        #region IRefObjectRoid members

        #region units
        public string RefObjectROID
        {
            get { return IndexURI; }
        }
        #endregion
        #endregion


        #region IPersistentDataObjectInit members

        #region IDataStorage
        /// <summary>
        /// Initializes the specified data object type.
        /// </summary>
        /// <param name="dataObjectType">Type of data object type.</param>
        /// <param name="dataDictionary">The data dictionary.</param>
        /// <param name="roid">The ROD of the Dicom Object</param>
        public void Init(string dataObjectType, IDataDictionary dataDictionary, string roid)
        {
            objectType = dataObjectType;
            this.roid = roid;
        }

        /// <summary>
        /// Initializes the specified data object type.
        /// </summary>
        /// <param name="dataObjectType">Type of data object type.</param>
        /// <param name="roid">The ROD of the Dicom Object</param>
        public void Init(string dataObjectType, string roid)
        {
            objectType = dataObjectType;
            this.roid = roid;
        }

        /// <summary>
        /// Ensures the capacity equal to the specified minimum. If the current capacity is less than the specified minimum, the capacity will be increased to at least the specified minimum. 
        /// </summary>
        /// <param name="minNumberOfAttributes">The minimum number of attributes.</param>
        public void EnsureCapacity(int minNumberOfAttributes)
        {
            // DO nothing for native
            Log.LogDebug(LogEvent.dicomObjectToPDO, "Skipping Ensure Capacity");
        }

        #region IDataObjectDictionaryConnector
        /// <summary>
        /// Initializes the specified data object type.
        /// </summary>
        /// <param name="dataObjectType">Type of data object type.</param>
        /// <param name="dataDictionary">The data dictionary.</param>
        public void Init(string dataObjectType, IDataDictionary dataDictionary)
        {
            objectType = dataObjectType;
        }
        #endregion

        #endregion
        #endregion

        #region IDataObject

        /// <summary>
        /// Gets or sets Type of the object.
        /// </summary>
        /// <value>object type</value>
        public string Type
        {
            get
            {
                // Throws if objectType is still unset; see the second constructor.
                return objectType.ToUpper();

            }
            set
            {
                objectType = value;
            }
        }
        #endregion

        #region IPkgDataObject Members

        /// <summary>
        /// Gets or sets the URI corresponding to the data object that holds the composite attribute.
        /// </summary>
        /// <value>composite URI</value>
        public string CompositeURI { get; set; }


        public string IndexURI { get; set; }
        #endregion
        #region helper methods

        /// <summary>
        /// 0x7FE00010 is the Pixel Data tag. Here it is exposed only when pixel data is loadable
        /// through CompositeURI.
        /// </summary>
        private const uint tagRoid = 0x7FE00010;

        /// <summary>
        /// Returns the dicom attribute tags for Dicom Objects in addition to RoId attribute tags.
        /// </summary>
        public override uint[] AttributeTags
        {
            get
            {
                IList<uint> attributeTags = new List<uint>(base.AttributeTags);

                // FOREIGN types are skipped before the dictionary lookup; their definitions are
                // not looked up in this dictionary.
                if ((CompositeURI != null) && !string.IsNullOrEmpty(objectType) && (!objectType.Equals("FOREIGN", StringComparison.InvariantCultureIgnoreCase)))
                {

                    IDataObjectTypeDefinition dataObject = piimDicomDictionary.GetObjectTypeDefinition(objectType);
                    if (dataObject.HasAttributeDefinition(tagRoid) && MultiFrameUtils.GetFrameSize(this) > 0)
                    {
                        attributeTags.Add(tagRoid);
                    }
                }

                return attributeTags.ToArray();
            }
        }

        /// <summary>
        /// returns whether attribute exists or not based on the tag passed.
        /// </summary>
        /// <param name="tag">the tag.</param>
        /// <returns>true if attribute is availble for the given tag</returns>
        public override bool HasAttribute(uint tag)
        {
            bool hasAttribute = false;
            if (tag == tagRoid)
            {
                if ((CompositeURI != null) && !string.IsNullOrEmpty(objectType) && (!objectType.Equals("FOREIGN", StringComparison.InvariantCultureIgnoreCase)))
                {

                    IDataObjectTypeDefinition dataObject = piimDicomDictionary.GetObjectTypeDefinition(objectType);
                    if (dataObject.HasAttributeDefinition(tagRoid) && MultiFrameUtils.GetFrameSize(this) > 0)
                    {
                        hasAttribute = true;
                    }
                }
            }
            else
            {
                hasAttribute = base.HasAttribute(tag);
            }
            return hasAttribute;
        }

        /// <summary>
        /// To get attributewraper value based on the tag.
        /// </summary>
        /// <param name="tag">the tag.</param>
        /// <returns>the attribute wrapper</returns>
        public override IDataAttribute GetAttribute(uint tag)
        {
            if (tag == tagRoid)
            {
                IDictTag uspTag = DicomObjectConversionUtils.GetUspDictionaryTag(tag);
                IDataAttribute attribute = null;
                // With no composite URI, null is returned for pixel data rather than the base
                // attribute.
                if (CompositeURI != null)
                {
                    // Starts at 0, not 1 as in GetBulkData; the zero check below makes both paths
                    // yield at least one frame.
                    int numberOfFrames = 0;

                    dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(0x280008), ref numberOfFrames);
                    /*
                     *  if the instance does not contain multiple frames, then value should be one.
                     * still, the dicom object return zzero, which means DICOM object has to return one instead of zero
                     */
                    if (numberOfFrames == 0)
                    {
                        numberOfFrames++;
                    }

                    IDeviceAccessFactory factory = Factory.DeviceAccessFactory;
                    // Unlike GetBulkData, a null loader is not checked here.
                    ILoader loader = factory.CreateLoader(CompositeURI);
                    int frameSize = numberOfFrames * MultiFrameUtils.GetFrameSize(this);

                    IBulkData bulkData = new BulkDataWrapper(loader.GetComposite(CompositeURI), frameSize);
                    attribute = new DataAttributeWrapper(dicomObject, uspTag, tag, bulkData, frameSize);
                }
                return attribute;
            }
            return base.GetAttribute(tag);
        }

        #endregion
    }
}
