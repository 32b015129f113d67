/*
 * Connects the data-access layer to one storage device, chosen by a repository id read from the
 * configuration object, and turns the device's DICOM objects into persistent data objects. The
 * constructor creates the device through the shared device-access factory and records the
 * capabilities it reports; store and delete check those flags and throw FailException when the
 * device lacks them. AccessObject resolves a ROID in one of two ways: a ROID starting with "<"
 * goes to the device's patient, study, series or leaf index, and any other ROID is fetched as a
 * composite URI and read through a lazily created loader. Either way the result is wrapped in
 * DicomObjectToPDO. CloseRepositoryConnection disposes the device and drops the loader, so it must
 * be the last call on a connection. The transaction-UID methods map between a ROID's last level
 * and a UID by reusing AccessObject and the device's index queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Types.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.MiveLio.DicomFactory;
using Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Utilities.Base.Native;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic.Wrappers;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic
{
    public class DAIStarRepositoryConnection : IDataRepositoryConnection, IDataAccess, IDataStore, IDataDelete, IDICOMDataRepositoryConnection, IConfiguration, IGetDataDictionary, IDataObjectFactory, IDataTransactionUIDToROID
    {
        /// <summary>
        /// Set from the constructor argument and replaceable through ConfigurationData; replacing
        /// it does not recreate the device, which was chosen from the original configuration.
        /// </summary>
        IDataObject configurationData;
        /// <summary>
        /// Stays null when the factory was null at construction, and is set to null by
        /// CloseRepositoryConnection.
        /// </summary>
        IDeviceAccess deviceAccess;
        protected bool aborted;
        /// <summary>
        /// The loader
        /// </summary>
        private ILoader loader;
        /// <summary>
        /// Cached by the Root getter on first use; AccessObject builds its own root object for
        /// root-type ROIDs instead of returning this one.
        /// </summary>
        private IPersistentDataObject root;
        /// <summary>
        /// Both flags are set only by CaptureDeviceCapabilities, so they stay false when no device
        /// was created and store and delete then throw.
        /// </summary>
        private bool storeCapable;
        private bool deleteCapable;
        /// <summary>
        /// Also cast to ISopTypeMapping in AccessObject to turn a SOP class UID into a data object
        /// type.
        /// </summary>
        private IDataDictionary dataDictionary;
        #region Constructor
        public DAIStarRepositoryConnection(IDataObject config)
        {
            configurationData = config;

            dataDictionary = DAIDictionaryUtil.DICOMDictionary;

            // The repository id is read from the configuration under a fixed tag; an empty or
            // missing id throws before any device is created.
            string repId = DAIUtil.GetStringValue(config, 0x30011059u);
            if (String.IsNullOrEmpty(repId))
                throw new FailException("Error while initializing the connection as RepositoryId is invalid");
            try
            {
                IDeviceAccessFactory factory = Factory.DeviceAccessFactory;
                // With no factory, no device is created and nothing is thrown; deviceAccess stays
                // null and both capability flags stay false.
                if (factory != null)
                {
                    LogEvent.daiStarRepositoryConnection.LogDebug("Creating Storage Device RepID:" + repId);
                    deviceAccess = factory.CreateStorageDevice(repId);
                    // Throws when the device reports no capability at all; that and any other
                    // failure in this block is rethrown as a FailException naming the repository
                    // id, with the original as inner exception.
                    CaptureDeviceCapabilities();
                }
            }
            catch (Exception ex)
            {
                string excMsg = "Error while Initializing the Connection for Repository:" + repId;
                LogEvent.daiStarRepositoryConnection.LogFailed(excMsg);
                throw new FailException(excMsg, ex);
            }
        }
        #endregion

        #region IDataRepositoryConnection Members

        /// <summary>
        /// Wraps a new empty DICOM object bound to the current device; no index URI is given, so
        /// the object is not yet tied to anything stored.
        /// </summary>
        public virtual IDataObject CreateDataObject(string type)
        {
           LogEvent.daiStarRepositoryConnection.LogDebug("CreateDataObject called for type :" + type);
           IDataObject dataObject = null;
           // A null type goes to the constructor overload without a type argument rather than
           // passing null as the type.
           if (type != null)
           {
                dataObject = new DicomObjectToPDO(DicomObjectFactory.CreateDicomObject(), deviceAccess, type, null);
            }
            else
            {
               dataObject = new DicomObjectToPDO(DicomObjectFactory.CreateDicomObject(), deviceAccess, null);
            }
            return dataObject;
        }

        /// <summary>
        /// The reason byte is ignored; this behaves exactly like Abort().
        /// </summary>
        public virtual void Abort(byte abortReason)
        {
            Abort();
        }

        public virtual void Abort()
        {
            aborted = true;
        }

        public virtual void Cancel()
        {
        }

        /// <summary>
        /// Always returns null, so callers must handle a missing peer configuration.
        /// </summary>
        public virtual IDataObject DICOMPeerConfigurationData
        {
            get { return null; }
        }

        public virtual IHierarchicalDataObject Root
        {
            get
            {
                if (root == null)
                {
                    root = new RootDataObjectOnDicomObject(deviceAccess);
                }
                return root;
            }
        }

        /// <summary>
        /// Closes repository connection.
        /// </summary>
        public virtual void CloseRepositoryConnection()
        {
            // The device is disposed only if it implements IDisposable; both references are
            // cleared either way, while the cached root keeps whatever device it was built with.
            if (deviceAccess != null)
            {
                if (deviceAccess is IDisposable)
                {
                    ((IDisposable)deviceAccess).Dispose();
                }
            }
            deviceAccess = null;
            loader = null;
        }


        public virtual IDataObject ConfigurationData
        {
            get
            {
                return configurationData;
            }
            set
            {
                configurationData = value;
            }
        }

        /// <summary>
        /// A ROID starting with "&lt;" is resolved through the device index, anything else through
        /// Fetch and the loader; an empty ROID throws a FailException carrying both status codes.
        /// </summary>
        public virtual IPersistentDataObject AccessObject(string roid)
        {
            LogEvent.daiStarRepositoryConnection.LogDebug("AccessObject triggered for ROID:" + roid);
            if (String.IsNullOrEmpty(roid))
            {
                FailException fe = new FailException("Cannot access object when roid = null.");
                fe.ErrorCode = (int)DataAccessStatusCode.DataAccessFailure;
                fe.SubErrorCode = (int)DataAccessStatusCode.RoidIsNull;
                throw fe;
            }

            IDeviceAccessFactory factory = Factory.DeviceAccessFactory;
            // Defaults to Foreign; GetFilter may overwrite it through its ref parameter with the
            // type the ROID names.
            string type = DataObjectType.Foreign.InternalValue;
            string indexedURI = null;
            string compositURI= null;
            DicomObject dicomObject = null;

            // Every failure inside is logged and rethrown unchanged by the catch below.
            try
            {
                // Interpret the roid.
                // Depending on the Type of ROID , evaluate the DataObject type and get the DicomObject.
                if (roid.StartsWith("<"))
                {
                    // It is an indexed dicom object. Check the type of indexed dicom.
                    DicomObject filter = DicomObjectConversionUtils.GetFilter(roid, ref type);

                    IList<IndexDicomObject> indexedList;

                    HighPerformanceTimer hpTimer = new HighPerformanceTimer();
                    // A root ROID returns at once without querying the device, and the result
                    // carries no index or composite URI.
                    if (type == DataObjectType.RootType.InternalValue)
                    {
                        return new RootDataObjectOnDicomObject(deviceAccess);
                    }

                   else if (type == DataObjectType.Patient.InternalValue)
                    {
                        hpTimer.Start();
                        indexedList = deviceAccess.GetPatient(filter);
                        hpTimer.Stop();
                        LogEvent.performanceTimers.LogDebug("Per Log :: Time taken to Get Patient From DeviceAccess for" + "ROID:: " + roid + " is ::" + hpTimer.RunningMilli + " ms");
                       
                    }
                 
                   else if (type == DataObjectType.Study.InternalValue)
                    {
                        hpTimer.Start();
                        indexedList = deviceAccess.GetStudy(filter);
                        hpTimer.Stop();
                        LogEvent.performanceTimers.LogDebug("Per Log :: Time taken to Get Study From DeviceAccess " + "forROID:: " + roid + " is ::" + hpTimer.RunningMilli + " ms");
                    }
                   else if (type == DataObjectType.Series.InternalValue)
                    {
                        hpTimer.Start();
                        indexedList = deviceAccess.GetSeries(filter);
                        hpTimer.Stop();
                        LogEvent.performanceTimers.LogDebug("Per Log :: Timen taken to Get Series From DeviceAccess " + "forROID:: " + roid + " is ::" + hpTimer.RunningMilli +" ms");
                    }
                    else
                    {
                        // Any other type, including Foreign if GetFilter left it unchanged, is
                        // looked up at leaf level.
                        hpTimer.Start();
                        indexedList = deviceAccess.GetLeaf(filter);
                        hpTimer.Stop();
                        LogEvent.performanceTimers.LogDebug("Per Log :: Timen taken to Get leaf From DeviceAccess for " + "ROID:: " + roid + " is ::" + hpTimer.RunningMilli +" ms");
                    }
                   
                    // filter created above is a preoject dicom object with as much good info we had but
                    // we dont want to read it from the Deviceaccess. Instead we want to read full dicom
                    // object from it. We are interested in the IndexURI which we add to the populate
                    // object after we have one.
                    if (indexedList != null && indexedList.Count > 0)
                    {
                        // Only the first match is used; any further matches are ignored.
                        dicomObject = indexedList[0].Result;
                        indexedURI = indexedList[0].IndexURI;
                    }
                    else
                    {
                        // The ROID is anonymized before it goes into the message, because it may
                        // carry patient details.
                        throw new NotPresentException("No such object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' in data repository.");
                    }
                }
                else
                {
                    // lets assume the roid itself is what we want to access 
                    HighPerformanceTimer fetchTimer = new HighPerformanceTimer();
                    // On this path the ROID itself serves as the index URI that is fetched and
                    // later stored on the wrapper.
                    indexedURI = roid;
                    fetchTimer.Start();
                    compositURI = deviceAccess.Fetch(roid, null);
                    fetchTimer.Stop();
                    LogEvent.performanceTimers.LogDebug("PerLog:: Time taken to Fetch Indexed URI ::" + indexedURI+ " From DeviceAccess is " + fetchTimer.RunningMilli + " ms");

                    // The loader is created once, from the first composite URI seen, and reused
                    // for every later fetch until the connection is closed.
                    if (loader == null)
                    {
                        if (factory != null)
                        {
                            fetchTimer.Reset();
                            fetchTimer.Start();
                            loader = factory.CreateLoader(compositURI);
                            fetchTimer.Stop();
                            LogEvent.performanceTimers.LogDebug("PerLog:: Time taken to Create Loder from " + "DeviceAccess Factory is " + fetchTimer.RunningMilli + " ms");
                        }
                        else
                        {
                            string failureMessage = "Creation of DeviceAccessFactory failed";
                            LogEvent.daiStarRepository.LogFailed(failureMessage);
                            throw new FailException(failureMessage);
                        }
                    }
                    ILoadableDicomObject dcmObj;
                    fetchTimer.Reset();
                    fetchTimer.Start();
                    dcmObj = loader.GetComposite(compositURI);
                    fetchTimer.Stop();
                    LogEvent.performanceTimers.LogDebug("PerLog:: Time taken to get Loadable DICOM Object " + "from Loader for CompositeURI " + compositURI + " is " + fetchTimer.RunningMilli+" ms");
                    fetchTimer.Reset();
                    fetchTimer.Start();
                    // Only the header of the loadable object is kept.
                    dicomObject = dcmObj.Header;
                    fetchTimer.Stop();
                    LogEvent.performanceTimers.LogDebug("PerLog:: Time taken to get DICOM header Object from" + "lodable dicomObject  for CompositeURI " + compositURI + " is " + fetchTimer.RunningMilli + " ms");

                    // The SOP class UID picks the data object type, since this path has no type
                    // encoded in the ROID.
                    string sopClassUID = (string)dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag((uint) ConnectivityDicomUSPTag.SOPClassUID));
                    if (sopClassUID != null && dataDictionary != null)
                    {
                        type = ((ISopTypeMapping)dataDictionary).SopClassUIDToDataObjectType(sopClassUID);
                    }
                    // For example, if the dictionary maps the SOP class to null or an empty
                    // string, the type falls back to Foreign and a warning is logged; with no SOP
                    // class at all the initial Foreign is kept without a warning.
                    if (String.IsNullOrEmpty(type))
                    {
                        type = DataObjectType.Foreign.InternalValue;
                        LogEvent.daiStarRepositoryConnection.LogWarning("Type cannot be evaluated for SOPClass: " + sopClassUID);
                    }
                }
            }
            catch (Exception failEx)
            {
                LogEvent.daiStarRepository.LogFailed(failEx.Message);
                // A bare rethrow keeps the original exception type and stack trace for the caller.
                throw;
            }


            // The indexed path passes the index URI from the query result, while the fetch path
            // passes the ROID.
            DicomObjectToPDO dicomObjectToPdo = new DicomObjectToPDO(dicomObject, deviceAccess, type, indexedURI);
            // Only the fetch path sets a composite URI, so indexed objects keep the wrapper's own
            // value.
            if (!String.IsNullOrEmpty(compositURI))
                dicomObjectToPdo.CompositeURI = compositURI;
            return dicomObjectToPdo;
        }

        /// <summary>
        /// Every element must be a string or the foreach cast throws; the first ROID that fails
        /// aborts the whole call, and nothing is returned for the ones already read.
        /// </summary>
        public virtual IList AccessObjects(IList roidCltn)
        {
            IList objects = new List<IDataObject>(roidCltn.Count);
            IPersistentDataObject dObj;
            foreach (string roid in roidCltn)
            {
                dObj = AccessObject(roid);
                if (dObj != null)
                    objects.Add(dObj);
            }
            return objects;
        }

        /// <summary>
        /// The data object is converted to a DICOM object and stored; the returned composite URI is
        /// used only in the failure message.
        /// </summary>
        public virtual void StoreObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            LogEvent.daiStarRepositoryConnection.LogDebug("DataObject being stored");
            if (storeCapable)
            {
                persistentDataObject = null;
                DicomObject dcmObj = DicomObjectFromDataObject.GetDicomObject(dataObject);
                string compositeURI;

                HighPerformanceTimer hpTimer = new HighPerformanceTimer();
                hpTimer.Start();
                string retVal = deviceAccess.Store(dcmObj, out compositeURI);
                hpTimer.Stop();
                LogEvent.performanceTimers.LogDebug("PerLog:: Time taken to store data object on DeviceAccess is " + hpTimer.RunningMilli + " ms");
                // The device signals failure by returning null, which is turned into a
                // FailException here.
                if (retVal == null)
                {
                    LogEvent.daiStarRepositoryConnection.LogFatalError("Failed to store object on DeviceAccess: " + compositeURI);
                    throw new FailException("Failed to store object on DeviceAccess:" + compositeURI);
                }
                // The caller gets the same object back, or null when it does not implement
                // IPersistentDataObject.
                persistentDataObject = dataObject as IPersistentDataObject;
            }
            else
            {
                throw new FailException("Store Failed :Device does not support Store");
            }
        }

        /// <summary>
        /// Objects are stored one at a time; if one fails, those stored before it stay on the
        /// device and the caller gets no collection.
        /// </summary>
        public virtual void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
        {
          
            if(storeCapable)
            {
                objectCltn = new List<IDataObject>();
                IPersistentDataObject pObj;
                foreach (IDataObject dObj in dataObjectCltn)
                {
                    StoreObject(dObj, parent, out pObj);
                    objectCltn.Add(pObj);
                }
            }
            else
            {
                throw new FailException("Store Failed :Device does not support Store");
            }
        }

        /// <summary>
        /// Only objects wrapped as DicomObjectToPDO can be deleted, since the device deletes by the
        /// wrapper's index URI; for objects read through Fetch that URI is the ROID.
        /// </summary>
        public virtual void DeleteObject(IPersistentDataObject dataObject)
        {
            if (deleteCapable)
            {
                if (dataObject is DicomObjectToPDO)
                {
                    string idxURI = ((DicomObjectToPDO)dataObject).IndexURI;
                    deviceAccess.Delete(idxURI);
                }
                else
                {
                    throw new FailException("Queried dataObject is Invalid");
                }
            }
            else
            {
                throw new FailException("Delete Failed :Device does not support Delete");
            }
        }

	    /// <summary>
	    /// Always throws: NotSupportedException when the device can delete, FailException when it
	    /// cannot.
	    /// </summary>
	    public virtual void DeleteObjects(IList dataObjectCltn, out IList deletedRoidObjectCltn)
	    {
            if (deleteCapable)
            {
                throw new NotSupportedException("Deleting multiple objects is not supported");
            }
            else
            {
                throw new FailException("Device does not support Delete");
            }
        }

        /// <summary>
        /// This and the two properties below return null and log a debug message when no dictionary
        /// is set.
        /// </summary>
        public virtual string DataDictionaryIdIssuer
        {
            get 
            {
                string issuer=null;
                if (dataDictionary != null)
                {
                    issuer = dataDictionary.DataDictionaryIdIssuer;
                }
                else
                {
                    LogEvent.daiStarRepositoryConnection.LogDebug("Data Dictionary not available");
                }
                return issuer;
            }
        }

        public virtual string DataDictionaryIdModality
        {
            get
            {
                string IdModality=null;
                if (dataDictionary != null)
                {
                    IdModality = dataDictionary.DataDictionaryIdModality;
                }
                else
                {
                    LogEvent.daiStarRepositoryConnection.LogDebug("Data Dictionary not available");
                }
                return IdModality;
            }
        }

        public virtual string DataDictionaryIdVersion
        {
            
            get
            {
                string IdVersion = null;
                if (dataDictionary != null)
                {
                    IdVersion = dataDictionary.DataDictionaryIdVersion;
                }
                else
                {
                    LogEvent.daiStarRepositoryConnection.LogDebug("Data Dictionary not available");
                }
                return IdVersion;
            }
        }

        public virtual IDataDictionary Dictionary
        {
            get{ return dataDictionary;}
        }

        #endregion

        #region IDataTransactionUIDToROID Members

        /// <summary>
        /// The storage-commit transaction of a study, series or image is named by that object's own
        /// UID (the last level of its ROID), so the device's index finds the object again from it.
        /// A missing object throws NotPresentException; a patient has no UID to name it by.
        /// </summary>
        public virtual string ComputeTransactionUidFromROID(string roid)
        {
            // Drops any prefix before the first "<"; for example "abc<STUDY>1.2.3" becomes
            // "<STUDY>1.2.3", and a string with no "<" is kept whole because Math.Max turns -1
            // into 0.
            string objectRoid = roid.Substring(Math.Max(roid.IndexOf('<'), 0));
            // Called only to confirm that the object exists; the result is discarded, and a
            // missing object throws from inside AccessObject.
            AccessObject(objectRoid);
            // The text after the last ">" is the UID; for "<STUDY>1.2.3" the index is 6 and
            // Substring(7) gives "1.2.3".
            int level = objectRoid.LastIndexOf('>');
            // Because && binds tighter than ||, this rejects ROIDs with no ">" and ROIDs holding
            // only a patient level such as "<PATIENT>x"; "<PATIENT>x<STUDY>y" passes and yields
            // "y".
            if (level < 0 || objectRoid.StartsWith("<PATIENT>", StringComparison.OrdinalIgnoreCase) && objectRoid.IndexOf('<', 1) < 0)
                throw new FailException("No transaction UID for the object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "'");
            return objectRoid.Substring(level + 1);
        }

        /// <summary>
        /// The ROID of the study, series or image whose UID is the transaction UID; NotPresentException
        /// when the device holds none.
        /// </summary>
        public virtual string ComputeROIDFromTransactionUid(string transactionUid)
        {
            // Levels are searched in the order series, study, image, and the first that finds
            // anything wins; type ends up as set by the last GetFilter call that ran, which is the
            // level that matched.
            string type = null;
            DicomObject filter = DicomObjectConversionUtils.GetFilter("<SERIES>" + transactionUid, ref type);
            IList<IndexDicomObject> found = deviceAccess.GetSeries(filter);
            if (found == null || found.Count == 0)
                found = deviceAccess.GetStudy(DicomObjectConversionUtils.GetFilter("<STUDY>" + transactionUid, ref type));
            if (found == null || found.Count == 0)
                found = deviceAccess.GetLeaf(DicomObjectConversionUtils.GetFilter("<IMAGE>" + transactionUid, ref type));
            if (found != null && found.Count > 0)
                return new DicomObjectToPDO(found[0].Result, deviceAccess, type, found[0].IndexURI).ROID;
            throw new NotPresentException("No object of transaction UID '" + transactionUid + "' in data repository.");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Access and Query are only logged; Delete and Store also set the flags that DeleteObject
        /// and StoreObject check.
        /// </summary>
        private void CaptureDeviceCapabilities()
        {
            string capabilityString = string.Empty;
            //Get the Device Access Capabilities
            if (deviceAccess.Capabilities.SupportsAccess)
            {
                capabilityString += "Access, ";
            }
            if (deviceAccess.Capabilities.SupportsDelete)
            {
                capabilityString += "Delete, ";
                deleteCapable = true;
            }
            if (deviceAccess.Capabilities.SupportsQuery)
            {
                capabilityString += "Query, ";
            }
            if (deviceAccess.Capabilities.SupportsStore)
            {
                capabilityString += "Store, ";
                storeCapable = true;
            }

            // A device reporting none of the four capabilities makes the constructor fail.
            if (String.IsNullOrEmpty(capabilityString))
            {
                LogEvent.daiStarRepositoryConnection.LogInfo("Device does not have any  capabilities");
                throw new FailException("Device does not have any  capabilities");
            }
            else
            {
                // For a store-only device the message becomes "Store,  are supported."
                capabilityString += " are supported.";
                LogEvent.daiStarRepositoryConnection.LogInfo(capabilityString);
            }
        }
        #endregion
    }
}
