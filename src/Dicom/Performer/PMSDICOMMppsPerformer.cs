/*
 * Runs one DICOM Modality Performed Procedure Step (MPPS) job. It reads a status and either a
 * ready MPPS object or an examination reference from the job's input parameters, then sends the
 * MPPS to a RIS repository with N-CREATE or N-SET. InitializeSteps checks the input and calls
 * InitializeRepositories. That method always opens the RIS connection, and opens a file-based MPPS
 * cache and the modality repository unless an MPPS object was passed in directly. ExecuteStep
 * builds the MPPS from the modality's examination tree, chooses create or set from the internal
 * status, and keeps the cache in step: it writes an entry after a successful create and removes it
 * after a successful final set. ReleaseResources flushes session messages and closes the
 * connections once the single step has run or the job has stopped.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.InformationModels.Performer;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    /// <summary>
    /// PMSDICOMMppsPerformer class
    /// </summary>
    public sealed class PMSDICOMMppsPerformer : Private.Base.Job.Performer.Performer
    {
        /// <summary>
        /// Internal status meaning the RIS has no MPPS yet, so ExecuteStep sends N-CREATE. It is
        /// never accepted as input; only ExecuteStep and PrepareMppsObject assign it to mppsStatus.
        /// </summary>
        const string initial = "INITIAL";
        /// <summary>
        /// Starts at the persistency path. InitializeSteps replaces it with the configured value
        /// when configuration data exists and holds that attribute.
        /// </summary>
        string mppsCacheDir = SystemConstants.persistencyPath;

        /// <summary>
        /// Opened only when dicomOnly is false. It must implement IMppsUpdate, because ExecuteStep
        /// calls Update and Remove through that interface.
        /// </summary>
        IDataRepositoryConnection mppsCacheConnection;
        /// <summary>
        /// Destination of the N-CREATE and N-SET requests. It is opened in both modes and must
        /// implement IDICOMNCreate and IDICOMNSet.
        /// </summary>
        IDataRepositoryConnection risConnection; 
        IDataRepositoryConnection modalityConnection;
        /// <summary>
        /// The single examination ROID from the input. It is used to load the examination and as
        /// the key passed to the extractor.
        /// </summary>
        string examRoid;
        IPersistentDataObject examination;  // examination Object loaded from Modality

        // control flags and header values for MPPS cacheing
        string mppsRoid;
        /// <summary>
        /// Starts as the input status and may be rewritten to initial. Its final value picks
        /// N-CREATE or N-SET, and it decides whether the N-SET is final.
        /// </summary>
        string mppsStatus;
        string modalityRepId;
        /// <summary>
        /// Read from configuration only while still null. A value that is already set skips the
        /// configuration read in InitializeSteps.
        /// </summary>
        string modality;
        string risRepId;
        /// <summary>
        /// True when the input carries the 0x30012100 object array. In that case the cache and
        /// modality repository are never used.
        /// </summary>
        bool dicomOnly;

        IDataObject mppsObject;          // complete Object as received for DICOM 
        IPersistentDataObject mppsSourceObject;  // MPPS or Examination Object used for Mpps definition
        /// <summary>
        /// Session table created in InitializeSteps and given to the RIS repository. Messages
        /// collected under it are logged in ReleaseResources.
        /// </summary>
        string sessionStoreID;
        /// <summary>
        /// Set by CreateSessionTable. ReleaseResources removes the table only when this is true, so
        /// a table this performer does not own outlives it.
        /// </summary>
        bool isSessionIdOwner = true;

        /// <summary>
        /// PMSDICOMMppsPerformer constructor
        /// </summary>
        public PMSDICOMMppsPerformer()
            : base()
        {
            name = "PMSDICOMMppsPerformer";
            // A completion of 1 matches the single ExecuteStep. ReleaseResources compares Progress
            // against it before it closes the connections.
            SetCompletion(1);
        }

        /// <summary>
        /// InitializeSteps
        /// </summary>
        protected override void InitializeSteps()
        {
            // Created first, so sessionStoreID is ready when InitializeRepositories assigns it to
            // the RIS repository.
            SessionStoreUtils.CreateSessionTable(this, InParameters, out sessionStoreID, out isSessionIdOwner);

            if (null == modality)
            {
                if (null != configData)
                {
                    IDataObject dicomConfig = ConfigurationAccessLayer.Instance.LocalSystem;
                    // Falls back to the current value, the persistency path, when the attribute is
                    // absent.
                    mppsCacheDir = DAIUtil.GetStringValue(dicomConfig, 0x3001101Fu, mppsCacheDir);
                    if (LogEvent.mppsPerformer.isOn)
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Mpps Cache directory set to " + mppsCacheDir);
                    //  modality id
                    modality = DAIUtil.GetStringValue(dicomConfig, 0x00080060u);
                }
                // Reached both when configData is null and when the configuration lacks the
                // modality. The job fails because new MPPS objects get this modality written into
                // them.
                if (null == modality)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                        "Modality " + Tag.ToString(0x00080060u) + " missing in configuration repository");
                    FailExecution(2);
                    return;
                }
            }

            IDataObject inParameters = InParameters;
            // Each required parameter goes through ValidateInputParameter. That method has already
            // failed the job when it returns false, so the caller only returns.
            risRepId = DAIUtil.GetStringValue(inParameters, 0x30012001u);
            if (!ValidateInputParameter(risRepId, "Target Rep ID"))
                return;

            mppsStatus = DAIUtil.GetStringValue(inParameters, 0x00400252u);
            if (!ValidateInputParameter(mppsStatus, "Mpps Status"))
                return;
            // Only these three statuses are accepted, and the comparison is case-sensitive, so
            // "completed" is rejected with code 2.
            if (!mppsStatus.Equals("IN PROGRESS") && !mppsStatus.Equals("DISCONTINUED") && !mppsStatus.Equals("COMPLETED"))
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    "Invalid value for MPPS Status " + Tag.ToString(0x00400252u) + ": " + mppsStatus);
                FailExecution(2);
                return;
            }

            // This attribute selects dicomOnly mode: the caller supplies the complete MPPS, and
            // nothing is read from the modality or the cache.
            if (inParameters.HasAttribute(0x30012100u))
            {
                dicomOnly = true;
                IDataObject[] objArray = DAIUtil.GetDataObjectArrayValue(inParameters, 0x30012100u);
                if (!ValidateInputParameter(objArray, "Cookie"))
                    return;
                // Only the first array element is sent; any further elements are ignored.
                mppsObject = objArray[0];

                // The prefix check ignores case, so a type such as "Mpps" passes.
                if (!mppsObject.Type.StartsWith("MPPS", StringComparison.OrdinalIgnoreCase))
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                        "Unexpected Object Type for MPPS Composite Object: " + mppsObject.Type + " instead of MPPS");
                    FailExecution(0x1002);
                    return;
                }

                if (LogEvent.mppsPerformer.isOn)
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Directly passing MPPS object");
            }
            else
            {
                dicomOnly = false;
                try
                {
                    string[] examRoids = DAIUtil.GetDataROIDArrayValue(inParameters, 0x30012004u);
                    // A null array counts as 0. For example, two ROIDs give nRoids = 2, which is
                    // logged and fails the job.
                    int nRoids = ((examRoids != null) ? examRoids.Length : 0);
                    if (nRoids != 1)
                    {
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                            "Invalid input parameters: exactly 1 examRoid   must be present, not " + nRoids);
                        FailExecution(2);
                        return;
                    }
                    examRoid = examRoids[0];

                    modalityRepId = DAIUtil.GetStringValue(inParameters, 0x30012005u);
                    if (!ValidateInputParameter(modalityRepId, "Source Rep. ID"))
                        return;
                }
                catch (NotPresentException nnpe)
                {
                    // The parameter getters signal an absent attribute with NotPresentException,
                    // so this is reported as a missing input parameter.
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                        "Invalid input parameters: a examRoid, local repository id and source repository id must be present", nnpe);
                    FailExecution(2);
                    return;
                }
            }

            // Reached only when every check passed, because each failing branch returns before
            // this call.
            InitializeRepositories();
        }

        /// <summary>
        /// Logs the failure and fails the job with code 2 when the value is null, then returns
        /// false. Any non-null value passes, including an empty string.
        /// </summary>
        bool ValidateInputParameter(Object objectValue, string type)
        {
            if (objectValue == null)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    type + " == null");
                FailExecution(2);
            }
            return objectValue != null;
        }

        void InitializeRepositories()
        {
            // This brokered factory is used only for the modality repository. The RIS repository
            // below comes from a separately constructed factory.
            IDataRepositoryFactory repFactory = Private.Base.Utilities.Brokering.Factory.DataRepositoryFactory;

            // DICOM-only: no cache nor modality
            StringBuilder logString = new StringBuilder();
            // In dicomOnly mode the RIS is the only connection opened.
            if (dicomOnly)
            {
                logString.Append("Not connecting to MPPS Repository");
                logString.Append(" nor to Modality Repository");
            }
            else
            {
                // Mpps Cache setup
                IDataRepository mppsCacheRepository = MppsFileRepository.SetupCacheRepository(mppsCacheDir);
                mppsCacheConnection = mppsCacheRepository.ConnectToRepository();
                // If the cache connection lacks IMppsUpdate, the job fails and returns here,
                // before the RIS connection is opened.
                if (!(mppsCacheConnection is IMppsUpdate))
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                        "mppsCacheConnection " + LogFormat.ClassName(mppsCacheConnection) + " does not implement IMppsUpdate");
                    FailExecution(0x1000);
                    return;
                }

                // In the non-dicomOnly path InitializeSteps has already rejected a null
                // modalityRepId, so this branch always runs there. ExecuteStep needs the
                // connection to load the examination.
                if (modalityRepId != null)
                {
                    // connect to modality repository
                    IDataRepository remoteDataRepository = repFactory.CreateDataRepository(modalityRepId);
                    modalityConnection = remoteDataRepository.ConnectToRepository();
                    logString.Append("Connected to Modality Repository ").Append(modalityRepId);
                }
            }

            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, logString.ToString());

            // RIS repository (destination of MPPS)
            repFactory = new Zentevik.EvvaVex.Private.Base.DataAccess.Repository.DataRepositoryFactory();

            // The repository is cast to ISessionID and given the session table ID before
            // ConnectToRepository is called.
            IDataRepository risRepository = repFactory.CreateDataRepository(risRepId);
            ((Private.Connectivity.Interfaces.Utilities.ISessionID)risRepository).SessionID = sessionStoreID;

            risConnection = risRepository.ConnectToRepository();
            // ExecuteStep later casts this connection to both interfaces, depending on the
            // internal status.
            if (!(risConnection is IDICOMNCreate) || !(risConnection is IDICOMNSet))
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    "Target Repository (" + risRepId + ") connection " + LogFormat.ClassName(risConnection) +
                    " does not implement both IDICOMNCreate and IDICOMNSet");
                FailExecution(0x1000);
            }

            //check whether MppsSopClassUId is configured as "association.AssociatedSOPs" or not
            if (null != risConnection)
            {
                IList associatedSOPs = null;
                associatedSOPs = ((IGetAcceptedAssociation)risConnection).AssociatedSOPs;
                // The check runs only when the connection reports a non-empty list of associated
                // SOP classes; a null or empty list skips it. Per the comment above, the UID is
                // the MPPS SOP class.
                if (null != associatedSOPs && associatedSOPs.Count > 0 && !associatedSOPs.Contains("1.2.840.10008.3.1.2.3.3"))
                {
                    //get Application enetity titles of local AE and Remote AE
                    ConfigurationAccessLayer configurationAccess = Private.Base.Utilities.Brokering.Factory.ConfigurationAccessLayer;
                    IDataObject localAE = configurationAccess.LocalDICOMNetworkRepository;
                    string localAEtitle = DAIUtil.GetStringValue(localAE, 0x30011028u);

                    IDataObject destinationAE = configurationAccess.GetRepositoryDefinition(risRepId);
                    string remoteAEtitle = DAIUtil.GetStringValue(destinationAE, 0x30011028u);

                    string[] remoteAE = new string[] { remoteAEtitle };
                    string[] messageParameters = new string[] { localAEtitle, remoteAEtitle };                   

                    // The message is keyed by the remote AE title, with the local and remote
                    // titles as its parameters. It is logged to the service in ReleaseResources.
                    SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.mppsSopNotConfigured, remoteAE, messageParameters, 101);

                    //send failure response
                    FailExecution(6, 0x1005);
               }
            }
        }

        /// <summary>
        /// ExecuteStep
        /// </summary>
        protected override void ExecuteStep()
        {
            IDataObject inputMppsData;
            // Stays null in dicomOnly mode, which also keeps the cache removal after a final N-SET
            // from running.
            IPersistentDataObject composedMppsObject = null;

            if (LogEvent.mppsPerformer.isOn)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "executeStep(), MPPS status = " + mppsStatus);
            }

            if (!dicomOnly)
            {
                // Loaded on every execution, because SetMPPSSouceData and PrepareMppsObject both
                // read this examination's tree.
                examination = modalityConnection.AccessObject(examRoid);

                SetMPPSSouceData();
                composedMppsObject = PrepareMppsObject();
                // Null means PrepareMppsObject has already failed the job, so nothing is sent.
                if (null == composedMppsObject)
                {
                    return;
                }

                inputMppsData = composedMppsObject;
            }
            else  // controlled from outside
            {
                inputMppsData = mppsObject;
                // An externally supplied IN PROGRESS object that contains 0x00400270 is created
                // rather than set. Without that attribute it is sent as a non-final N-SET.
                if (mppsStatus.Equals("IN PROGRESS") && inputMppsData.HasAttribute(0x00400270u))
                    mppsStatus = initial;
            }
            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Mpps output Object" + SystemConstants.eol + inputMppsData);

            IDataObject returnedData = null;
            ushort returnedStatus = 0;

            // initial leads to N-CREATE; every other status leads to N-SET.
            if (mppsStatus.Equals(initial))
            {
                IDICOMNCreate n_create = (IDICOMNCreate)risConnection;
                n_create.Create(inputMppsData);

                returnedData = n_create.NCreateResponseData;
                returnedStatus = n_create.NCreateResponseStatus;

                // After a successful create, the composed object is stored in the cache under
                // mppsRoid. A later IN PROGRESS job for the same examination then finds it and
                // sends N-SET, and a COMPLETED or DISCONTINUED job requires it.
                if (!dicomOnly && returnedStatus == 0)
                {
                    // store in mpps cache with "status" = "in progress"
                    Broker broker = Broker.GetBroker("MPPS_FILE");
                    // The new object is initialised with the MppsSetInProgress type and the
                    // cache's dictionary, then filled from composedMppsObject.
                    IPersistentDataObject data = (IPersistentDataObject)broker.CreateInstance("IPersistentDataObject");
                    ((IPkgDataObject)data).Init("MppsSetInProgress", ((IGetDataDictionary)mppsCacheConnection).Dictionary);
                    DataObjectUtil.FilterObject(data, composedMppsObject, true, 0, broker);
                    ((IPersistentDataObjectInit)data).ROID = mppsRoid;

                    ((IMppsUpdate)mppsCacheConnection).Update(data);
                }
            }
            else // not "INITIAL"
            {
                // COMPLETED or DISCONTINUED here makes the N-SET final; IN PROGRESS sends an
                // intermediate update.
                bool final = !mppsStatus.Equals("IN PROGRESS");
                IDICOMNSet n_set = (IDICOMNSet)risConnection;
                n_set.Set(inputMppsData, final);

                returnedData = n_set.NSetResponseData;
                returnedStatus = n_set.NSetResponseStatus;
                // The cache entry is removed only after a successful final set in non-dicomOnly
                // mode. A failed set leaves the entry, so a retry still finds it.
                if (!dicomOnly && final && composedMppsObject != null && returnedStatus == 0)
                {
                    // delete from mpps cache
                    try
                    {
                        ((IMppsUpdate)mppsCacheConnection).Remove(composedMppsObject);
                        // Writes the final status onto the modality source object, which is either
                        // the chosen MPPS child or the examination.
                        UpdatePPSStatus(mppsSourceObject, mppsStatus);
                    }
                    catch (NotEnoughResourcesException neree)
                    {
                        // Resource exhaustion gets a failure code different from other errors.
                        // Both paths return before the response status check below.
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                            "Caught " + neree + " while trying to remove Mpps object from Cache", neree);
                        FailExecution(0x1005);
                        return;
                    }
                    catch (Exception e)
                    {
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                            "Caught " + e + " while trying to remove Mpps object from Cache", e);
                        FailExecution(4);
                        return;
                    }
                }
            }

            // A non-zero response status becomes the failure code directly; for example, a
            // returned 0x0110 fails the job with 272.
            if (returnedStatus != 0)
            {
                if (LogEvent.mppsPerformer.isOn)
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Response status and data: " + returnedStatus + " " + returnedData);
                FailExecution((int)returnedStatus);
            }
            else if (!dicomOnly && LogEvent.mppsPerformer.isOn)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Response status and data: " + returnedStatus + " " + returnedData);
                // Re-reads the examination's status after the exchange, for logging only.
                String status = DAIUtil.GetStringValue(examination, 0x00400252u);
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Resultant Examination Status: " + status);
            }
        }

        /// <summary>
        /// Builds the outgoing MPPS. It derives the SOP Instance UID, looks up the cache, extracts
        /// from modality data where needed, adds series references, the SOP class and instance
        /// UIDs, and the status. It returns null after failing the job.
        /// </summary>
        IPersistentDataObject PrepareMppsObject()
        {
            IPersistentDataObject workingMppsObject = null;
            try
            {
                // Depends on SetMPPSSouceData having set mppsSourceObject, because the UID is read
                // from it.
                mppsRoid = GetSopInstanceUid(examRoid);
                if (!ValidateInputParameter(mppsRoid, "SOP Instance Uid"))
                    return null;
                if (LogEvent.mppsPerformer.isOn)
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer,
                        "executeStep(), SOP Instance UID = " + mppsRoid);

                // load from Mpps cache (from "IN PROGRESS" session)
                try
                {
                    // The cache lookup picks the path. If the status is IN PROGRESS and an entry
                    // exists, the cached object itself is updated and sent as an N-SET.
                    workingMppsObject = mppsCacheConnection.AccessObject(mppsRoid);
                }
                catch (NotPresentException nnce)
                {
                    // if "IN PROGRESS": MPPS not found is acceptable
                    if (mppsStatus.Equals("IN PROGRESS"))
                    {
                        // IN PROGRESS without a cache entry becomes a first-time creation.
                        mppsStatus = initial;
                        if (LogEvent.mppsPerformer.isOn)
                            Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Internal MPPS status set to " + mppsStatus);
                    }
                    else
                    {
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                            "Attempt to finalize non-existent MPPS");
                        FailExecution(2);
                        return null;
                    }
                }
                catch (NoConnectionException noce)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                        "Cannot access Mpps Cache", noce);
                    FailExecution(4);
                    return null;
                }


                IMppsExtract extractor = null;
                // The extractor is needed only when the object is built from modality data. The
                // cached IN PROGRESS path does not use it.
                if (mppsStatus.Equals(initial) || mppsStatus.Equals("COMPLETED") || mppsStatus.Equals("DISCONTINUED"))
                {
                    extractor = (IMppsExtract)Broker.GetBroker("MPPS_FILE").CreateInstance("IMppsExtract");
                    extractor.Init(modalityConnection, mppsCacheConnection);
                }

                if (mppsStatus.Equals(initial))
                {
                    workingMppsObject = extractor.ExtractInitial(examRoid, mppsSourceObject);
                    DataItemsFactoryUtil.SetIString(workingMppsObject, 0x00080060u, modality);
                    ((IPersistentDataObjectInit)workingMppsObject).ROID = mppsRoid;
                }
                else if (mppsStatus.Equals("COMPLETED") || mppsStatus.Equals("DISCONTINUED"))
                {
                    // The cached object is kept so that its series data can be merged into the
                    // newly extracted final object.
                    IPersistentDataObject cachedMppsObject = workingMppsObject;
                    workingMppsObject = extractor.ExtractFinal(examRoid, mppsSourceObject);
                    ((IPersistentDataObjectInit)workingMppsObject).ROID = mppsRoid;
                    MergeCacheData(workingMppsObject, cachedMppsObject);
                }

                // Case-insensitive. The internal initial status matches neither value, so objects
                // being created, like DISCONTINUED ones, do not get the sequence copied from the
                // examination's parent.
                if (string.Compare(mppsStatus, "IN PROGRESS", true, CultureInfo.InvariantCulture) == 0 ||
                    string.Compare(mppsStatus, "COMPLETED", true, CultureInfo.InvariantCulture) == 0)
                {
                    IDataObjectReadAccess parent = (IDataObjectReadAccess)examination.Parent;
                    IDataObject[] copyReferencePpsSeriesSequence = DAIUtil.GetDataObjectArrayValue(parent, 0x00081032u);
                    if (copyReferencePpsSeriesSequence != null)
                        workingMppsObject.SetDataObject(0x00081032u, 20, 17, copyReferencePpsSeriesSequence);
                }

                // Copies the source's SOP class and instance UIDs. The instance UID comes from the
                // same first item as mppsRoid, so it matches the ROID used as the cache key.
                CopySopCommonModule(mppsSourceObject, workingMppsObject);

                // sets the PPS status
                UpdateMppsStatus(workingMppsObject, mppsStatus);
            }
            catch (NotPresentException e)
            {
                // Any NotPresentException from the steps above, including those from the
                // extractor, ends up here. The examination ROID is anonymized before it is logged.
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    SystemConstants.eol + e + " (examRoid = " + PatientAnonymization.AnonymizePatientInfoForDeployment(examRoid) + ")", e);
                FailExecution(2);
                return null;
            }

            return workingMppsObject;
        }

        /// <summary>
        /// The roid argument is used only in the error log; the UID is read from mppsSourceObject.
        /// </summary>
        string GetSopInstanceUid(string roid)   /*MPPS Sop Instance Uid*/
        {
            string mppsSopInstanceUid = null;
            try
            {
                IDataObject[] performedSeriesSequence = DAIUtil.GetDataObjectArrayValue(mppsSourceObject, 0x00081111u);
                // Only the first item is used. Without an item no UID is found, and the caller
                // fails the job.
                if ((null != performedSeriesSequence) && (performedSeriesSequence.Length > 0))
                {
                    IDataObject performedSeries = performedSeriesSequence[0];
                    mppsSopInstanceUid = DAIUtil.GetStringValue(performedSeries, 0x00080018u);
                }
            }
            catch (NotPresentException npe)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    "Cannot determine SOP Instance UID " + Tag.ToString(0x00080018u) + " of Exam with ROID " +
                    PatientAnonymization.AnonymizePatientInfoForDeployment(roid), npe);
                FailExecution(2);
            }

            return mppsSopInstanceUid;
        }

        void CopyStringAttribute(IDataObject source, IDataObject destination, uint tag)
        {
            string s = DAIUtil.GetStringValue(source, tag);
            DataItemsFactoryUtil.SetIString(destination, tag, s);
        }

        void CopySopCommonModule(IDataObject sourceDataobject, IDataObject mppsData)
        {
            // By this point GetSopInstanceUid has found a UID in this sequence's first item, so
            // the sequence has at least one item.
            IDataObject[] performedSeriesSequence = DAIUtil.GetDataObjectArrayValue(sourceDataobject, 0x00081111u);
            IDataObject performedSeries = performedSeriesSequence[0];
            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, performedSeries.ToString());

            // Both UIDs are copied as strings onto the MPPS object.
            CopyStringAttribute(performedSeries, mppsData, 0x00080016u);
            CopyStringAttribute(performedSeries, mppsData, 0x00080018u);

            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, mppsData.ToString());
        }

        void UpdatePPSStatus(IDataObject mppsObject, String status)
        {
            // Used both for the outgoing MPPS and, after a final set, for the modality source
            // object.
            DataItemsFactoryUtil.SetIString(mppsObject, 0x00400252u, status);
            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer,
                    "Updated PERFORMED_PROCEDURE_STEP_STATUS to " + status);
        }

        void UpdateMppsStatus(IDataObject mpps, String mppsStatus)
        {
            uint mppsStatusTag = 0x00400252u;

            // check that the module attribute is present
            IDataDictionary dictionary = ((IGetDataDictionary)mpps).Dictionary;
            // The dictionary lookup's result is not used.
            dictionary.get_AttributeDefinition(mppsStatusTag);

            // Mpps must have at least a PPS_Status, which may not be present in incoming CREATE data.
            if (mppsStatus.Equals(initial))
                mppsStatus = "IN PROGRESS";
            // The parameter shadows the field. The object carries IN PROGRESS while the field
            // stays initial, so ExecuteStep still chooses N-CREATE.
            UpdatePPSStatus(mpps, mppsStatus);
        }

        void MergeCacheData(IDataObject mppsData, IDataObject mppsCacheData)
        {
            uint mppsSeriesTag = 0x00400340u;

            // Replaces the extracted object's sequence with the one stored in the cache, so the
            // final report carries the series recorded during the IN PROGRESS phase.
            DAIUtil.SetDataObjectArrayValue(mppsData, mppsSeriesTag, DAIUtil.GetDataObjectArrayValue(mppsCacheData, mppsSeriesTag));
            if (LogEvent.mppsPerformer.isOn)
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Added PERFORMED_SERIES_SEQUENCE");
        }

        void SetMPPSSouceData()
        {
            // Only the first PPSSeries child is examined. With no PPSSeries, the examination
            // itself becomes the source.
            IList ppsSeriesList = examination.GetChildrenOfType("PPSSeries");
            if (ppsSeriesList != null && ppsSeriesList.Count > 0)
            {
                // get first PPSSeries
                IList mppsList = ((IPersistentDataObject)ppsSeriesList[0]).GetChildrenOfType("MPPS");

                IPersistentDataObject mppsCandidate;
                String mppsCandidateMppsStatus;
                // Picks the first MPPS child that is not finished. For example, children with
                // statuses COMPLETED and IN PROGRESS yield the second. If every child is finished,
                // none is assigned.
                foreach (IPersistentDataObject item in mppsList)
                {
                    mppsCandidate = item;
                    mppsCandidateMppsStatus = DAIUtil.GetStringValue(mppsCandidate, 0x00400252u);
                    if (String.Compare(mppsCandidateMppsStatus, "COMPLETED", true, CultureInfo.InvariantCulture) != 0 &&
                        String.Compare(mppsCandidateMppsStatus, "DISCONTINUED", true, CultureInfo.InvariantCulture) != 0)
                    {
                        mppsSourceObject = mppsCandidate;
                        break;
                    }
                }
            }
            else
            {
                // start MPPS from "examination" object
                mppsSourceObject = examination;
            }
            // Fails the job with code 5 when no unfinished MPPS child was found.
            if (null == mppsSourceObject)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.mppsPerformer,
                    "Source data containing MPPS attributes is not present");
                FailExecution(5);
            }
        }

        /// <summary>
        /// releases the session resources; the repository connections are released
        /// once the performer has completed or stopped
        /// </summary>
        protected override void ReleaseResources(int status)
        {
            // session store logging
            if (sessionStoreID != null)
            {
                // Messages are logged before an owned table is removed, so they are not lost.
                SessionStoreUtils.LogAllMessagesInSessionTableToService(sessionStoreID, status);
                if (isSessionIdOwner)
                {
                    Private.Connectivity.Utilities.SessionStore.Instance.RemoveSessionTable(sessionStoreID);
                    sessionStoreID = null;
                }
            }
            if (LogEvent.mppsPerformer.isOn)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer, "Releasing resources");
            }
            // The base release runs before the connections are considered for closing.
            base.ReleaseResources(status);

            int myCompletion = this.Completion;
            // With Completion 1, a COMPLETED performer whose Progress is at least 1 closes the
            // connections, and a COMPLETED one with Progress 0 keeps them open. A STOPPED
            // performer always closes them.
            if ((Status == Public.Interfaces.Job.Performer.PerformerStatus.COMPLETED && myCompletion > 0 && Progress >= myCompletion)
                || Status == Public.Interfaces.Job.Performer.PerformerStatus.STOPPED)
            {
                if (LogEvent.mppsPerformer.isOn)
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.mppsPerformer,
                        "Releasing MppsPerformer-specific resources, status: " + DORLELIOPerformerConstants.performerStatusStrings[(int)Status]);

                if (null != mppsCacheConnection)
                {
                    mppsCacheConnection.CloseRepositoryConnection();
                    // Nulling each field makes a repeated call skip connections that are already
                    // closed.
                    mppsCacheConnection = null;
                }
                if (null != risConnection)
                {
                    risConnection.CloseRepositoryConnection();
                    risConnection = null;
                }
                if (null != modalityConnection)
                {
                    modalityConnection.CloseRepositoryConnection();
                    modalityConnection = null;
                }
            }
        }
    }
}
