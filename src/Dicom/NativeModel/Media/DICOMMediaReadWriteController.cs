using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    /// <summary> The controller of the access to data in the AMM.  </summary>
    /// <remarks>
    /// This class and its subclasses do not follow the structure of the CAB.
    /// However, for now it is too much work to change the structure now.
    /// </remarks>
    public class DICOMMediaReadWriteController : IDICOMController, IDataAccess, IDataStore, IPkgDataDelete,
        IDICOMStreamInput, IDICOMStreamOutput, IStreamURLOutput, IConfiguration, IDICOMROIDToFileName,
        IThrottleConnection
    {
       private static readonly bool writeToAccessLevel =
           Wall.RootGetBoolean("DICOMMediaReadWriteController", "writeToAccessLevel", true);
       private static readonly bool explBufferToReadDICOMDIR =
           Wall.RootGetBoolean("DICOMMediaReadWriteController", "explBufferToReadDICOMDIR", false);
       private static readonly int maxDICOMDIRDeleteRetries =
           Wall.RootGetInt("DICOMMediaReadWriteController", "maxDICOMDIRDeleteRetries", 10);

       /// <summary>
       /// The setting is in seconds and is converted to milliseconds for Thread.Sleep. The default
       /// of 3 gives 3000.
       /// </summary>
       private static readonly int deleteDICOMDIRRetryInterval =
           Wall.RootGetInt("DICOMMediaReadWriteController", "deleteDICOMDIRRetryInterval", 3) * 1000;

       private static readonly bool checkForFileMetaInfoVersion =
          Wall.RootGetBoolean("DICOMMediaReadWriteController", "checkForFileMetaInfoVersion", false);

        private const long DICOMDIR_BUFFER_LENGTH = 4096;

        /// <summary>LogBroker role for this class.</summary>
        private Broker contextBroker;

        /// <summary>PropertyBundle to store necessary info.</summary>
        private PropertyBundle properties;

        /// <summary>The new configData as it has been passed to setConfigurationData.</summary>
        private IDataObject configurationData;

        /// <summary>Does the DICOMDIR file have to be rewritten after a 'GetObject'?</summary>
        /// <remarks>This is only the flag, the updating is done in the administration class.</remarks>
        private bool rewriteDicomDirOnFileSetChange;

        /// <summary>The connection to the DataRepository and subsequent devices.</summary>
        private IDataRepository dataRepository;

        /// <summary>The Connection to the Access level.</summary>
        private IDICOMConnection dicomConnection;

        /// <summary>Whether the DICOMDIR file has been written since the last change.</summary>
        private bool dicomDirFileWritten;

        /// <summary>The DICOM Administration.</summary>
        protected IDICOMMediaAdministration dicomAdministration;

        /// <summary>Our handle to the DataDictionary.</summary>
        private IDataDictionary dataDictionary;

        /// <summary>The default transfer syntax.</summary>
        private string defaultTransferSyntax;

        /// <summary>value of attribute 'Media File-Set ID'.</summary>
        // will be filled later
        private string dicomDirName = "DICOMDIR"; 

        /// <summary>The access-level byte input stream on the DICOMDIR file.</summary>
        private IRandomAccessByteInputStream dicomDirByteStream;

        private IDataAttribute attrFileMetaInformationVersion;

        private IDataAttribute attrImplementationClassUID;
        private IDataAttribute attrImplementationVersionName;

        private IDataAttribute attrSourceApplicationEntityTitle;

        private IDataAttribute attrPrivateInformationCreatorUID;
        private IDataAttribute attrPrivateInformation;

        bool metaHdrAttributesLoaded;

        /// <summary>Indicates whether read access is allowed.</summary>
        private bool readAllowed = true;

        /// <summary>Indicates whether write access is allowed.</summary>
        private bool writeAllowed = true;

        /// <summary>Maps SOP class UIDs to the transfer syntax to store them with. </summary>
        private Dictionary<string, string> sopToTransferSyntax = new Dictionary<string, string>(100, StringComparer.Ordinal);

        /// <summary>Used when the DICOMDIR path hasn't been checked yet. </summary>
        private bool checkDicomDirectoryPath = true;

        /// <summary>  The number of DICOMDIR objects written to the wall </summary>
        private int nrDicomDirsWritten = 0;

        /// <summary> Whether other processes have to be informed about a written DICOMDIR. </summary>
        private bool needsToRaiseEvent;
        private object readWriteLock;
        private NativeMutex dicomDirMutex;
        /// <summary> Event indicating that DicomDir has changed </summary>
        private NativeEventHandler dicomDirEventHandler;
        // type of event from within our control
        private bool dicomDirEventFired;
        // set when the own monitor has been pulsed after a write of this process
        private bool dicomDirMonitorPulsed;
        private int dicomDirWriteEventIndex = -1;
        private int releaseResourceEventIndex = -1;
        private bool resourcesReleased;
        private bool dicomdirMonitorStopped;
        private bool dicomDirReloading;
        private Thread dicomDirMonitorThread;

        /// <summary> Transfer for Writing/Storing </summary>
        private TransferSettings storeTransferSettings;
        /// <summary> Transfer for Reading/Accesssing </summary>
        private TransferSettings accessTransferSettings;
        /// <summary>
        /// Cache the converter plugins,
        /// key is converter class id, value is the converter plugin.
        /// </summary>
        private Hashtable cachedConverterPlugins = new Hashtable(3);

        private Object storeLock = new Object(); 

        /// <summary>
        /// Initialize the DICOMMediaReadWriteController object.
        /// </summary>
        /// <param name="readWriteLockObject"> Access control lock shared by repository, readwrite and 
        /// administration classes </param>
        public DICOMMediaReadWriteController(Object readWriteLockObject)
        {
            // A null lock is rejected because the repository, this controller and the
            // administration must all synchronise on the same object.
            if (readWriteLockObject == null)
            {
                throw new ArgumentException("Invalid readWriteLock for DICOMMediaReadWriteController");
            }
            contextBroker = Broker.GetBroker("DICOM_MEDIA");
            readWriteLock = readWriteLockObject;
        }

        /// <summary> Given the configuration
        /// information and ..., create and configure 
        /// a parameter administration, i.e. configure.
        /// </summary>
        /// <param name="propertyBundle"> </param>
        /// <param name="configReadAllowed">Whether reading is allowed according to the configuration.</param>
        /// <param name="configWriteAllowed">Whether writing is allowed according to the configuration.</param>
        /// <param name="repository">The repository object.</param>
        /// <param name="administration">The administration object to use.</param>
        public virtual void Init(PropertyBundle propertyBundle,
                         bool configReadAllowed,
                         bool configWriteAllowed,
                         IDataRepository repository,
                         IDICOMMediaAdministration administration)
        {
            properties = propertyBundle;
            readAllowed = configReadAllowed;
            writeAllowed = configWriteAllowed;
            dataRepository = repository;
            dicomAdministration = administration;

            // The initial file state follows the administration, so a freshly initialised
            // controller counts as up to date only when the administration does.
            dicomDirFileWritten = dicomAdministration.DicomDirObjectIsUptoDate;
            if (properties["dicomDirName"] != null)
                dicomDirName = (String)properties["dicomDirName"];
            if (properties["rewriteDicomDirOnFileSetChange"] != null)
                rewriteDicomDirOnFileSetChange = (Boolean)properties["rewriteDicomDirOnFileSetChange"];

            // The repository's configured root name identifies the file set. It is used to build
            // machine-wide mutex and event names that every process on the same repository shares.
            // If the first attribute is absent, the second is used.
            string dicomDirRootName = DAIUtil.GetStringValue(((IConfiguration)dataRepository).ConfigurationData, 0x30011024u);
            if (dicomDirRootName == null)
            {
                dicomDirRootName = DAIUtil.GetStringValue(((IConfiguration)dataRepository).ConfigurationData, 0x30011059u);
            }
            // In a kernel object name, a backslash after the "Global\" prefix would be read as a
            // namespace separator, so backslashes are replaced. Example: a root of "D:\media"
            // gives the mutex "Global\DICOMMediaReadWriteControllerMutex_D:_media".
            dicomDirRootName = dicomDirRootName.Replace('\\', '_');

            // every repository has its own mutex
            String mmutexName = "Global\\DICOMMediaReadWriteControllerMutex_" + dicomDirRootName;
            // This named mutex serialises DICOMDIR reads and writes across processes.
            // readWriteLock does the same within this process.
            dicomDirMutex = new NativeMutex(false, mmutexName);

            // every repository has its own eventhandler and its own monitor thread
            dicomDirEventHandler = new NativeEventHandler();
            String name = "Global\\DICOMMediaReadWriteControllerEvent_" + dicomDirRootName;
            // This is a named, manual-reset event, initially not signalled. Other processes pulse
            // it after writing the DICOMDIR.
            dicomDirWriteEventIndex = dicomDirEventHandler.CreateEvent(name, true, false);
            // This is an unnamed event, local to this instance, that ReleaseResources sets to wake
            // the monitor so that it can exit.
            releaseResourceEventIndex = dicomDirEventHandler.CreateEvent(null, true, false);
            DICOMDIRMonitor dicomMonitor = new DICOMDIRMonitor(this);
            // The thread is created here but only started by StartMonitor. It is a background
            // thread, so it never keeps the process alive.
            dicomDirMonitorThread = ThreadUtil.CreateThread(new ThreadStart(dicomMonitor.Run));
            dicomDirMonitorThread.Name = name;
            dicomDirMonitorThread.IsBackground = true;

            // do we override the default value, we override if the repo has a 'DicomDirName' attribute
            // this means the type DICOMDIR can be in the root of the media structure with any given name
            Boolean isAvailable = false; // is this attribute available, it is optional
            // An explicit DICOMDIR name from the repository configuration is honoured only if that
            // file already exists, either as given or under the home directory. The
            // ConfigurationData setter below takes the name without this check.
            String dicomDirNameAttrValue = DAIUtil.GetStringValue(((IConfiguration)dataRepository).ConfigurationData, 0x300114AEu, out isAvailable);
            if (isAvailable == true)
            {
                // If the attribute is present but empty, that is a configuration error. It is not
                // treated as an absent attribute.
                if (String.IsNullOrEmpty(dicomDirNameAttrValue))
                {
                    throw new FailException("DicomDir filename attribute specified but empty, do not know which DicomDir to use");
                }

                // DICOMDIR attribute found, file exists
                if (File.Exists(dicomDirNameAttrValue) || File.Exists(((IDICOMHomeDir)dataRepository).DICOMHomeDir + "\\" + dicomDirNameAttrValue))
                {
                    dicomDirName = dicomDirNameAttrValue;
                }
            }
        }

        /// <summary>
        /// Gets and sets the DICOMConnection object.
        /// </summary>
        public virtual IDICOMConnection Connection
        {
            get
            {
                return dicomConnection;
            }
            set
            {
                dicomConnection = value;
            }
        }

        /// <summary>
        /// Gets and sets the dataDictionary object.
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            get
            {
                return dataDictionary;
            }
            set
            {
                dataDictionary = value;
            }
        }

        /// <summary>
        /// Access an object.
        /// </summary>
        /// <param name="roid"> the Uid of the object to search for.</param>
        /// <returns>The requested object </returns>
        public virtual IPersistentDataObject AccessObject(String roid)
        {
            if (!readAllowed)
            {
                AccessViolation("access");
            }
            if (roid == null)
            {
                FailException exc = new FailException("Cannot access object when roid = null.");
                exc.ErrorCode = 5;
                exc.SubErrorCode = 4100;
                throw exc;
            }
            IPersistentDataObject obj = null;
            // A roid starting with "<" is a logical address into the DICOMDIR hierarchy and is
            // served by the administration. Any other roid is read as a file path.
            if (roid.StartsWith("<")) // logical access to the dicomdir
            {
                obj = ((IDataAccess)dicomAdministration).AccessObject(roid);
            }
            else
            {
                try
                {
                    obj = ReadFile(roid);
                    string sopClasUid = DAIUtil.GetStringValue((IDataObject)obj, 0x00080016u);
                    String type = null;
                    if (sopClasUid != null && dataDictionary != null)
                    {
                        type = ((ISopTypeMapping)dataDictionary).SopClassUIDToDataObjectType(sopClasUid);
                    }
                    // Objects whose SOP class has no mapping, or that lack a SOP Class UID, are
                    // typed "FOREIGN".
                    if (type == null)
                    {
                        type = "FOREIGN";
                    }
                    ((IPkgDataObject)obj).Type = type;
                }
                catch (FileNotFoundException exc)
                {
                    throw new NotPresentException("File '" +
                                                   PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                                   "' not found: ", exc);
                }
                catch (IOException exc)
                {
                    throw new FailException("Problem accessing file '" +
                                             PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ", exc,
                                             4);
                }
                catch (Exception exc)
                {
                    throw new FailException("Exception caught while accesing the file: " +
                                             PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                             ": Reason: ", exc, 1);
                }
                                
            }
            return obj;
        }

        /// <summary>
        /// Access a list of objects.
        /// </summary>
        /// <param name="roidCltn"> The roids of objects to search for.</param>
        /// <returns>A IList with all the accessed objects.</returns>
        public virtual IList AccessObjects(IList roidCltn)
        {
            if (!readAllowed)
            {
                AccessViolation("access");
            }
            int size = roidCltn.Count;
            OrderedCollection objectCollection = new OrderedCollection(size); // will contain objects
            for (int i = 0; i < size; i++)
            {
                // Could be extended to also work when the roid does not refer to a leaf.
                IPersistentDataObject obj = AccessObject((String) roidCltn[i]);
                objectCollection.Add(obj);
            }
            return objectCollection;
        }

        /// <summary>
        /// Store a single data object.
        /// </summary>
        /// <param name="dataObject">The data to store (including a 'type' attribute).</param>
        /// <param name="parent">The roid of the object in which to store the new object.</param>
        /// <param name="obj">Returns the newly stored DataObject on which additional operations stored/updated the storeObject call.</param>
        public virtual void StoreObject(IDataObject dataObject, IPersistentDataObject parent,
                                        out IPersistentDataObject obj)
        {
            obj = null; // to prevent compilation error, it is later set correctly
            if (!writeAllowed)
            {
                AccessViolation("store");
            }
            try
            {
                StoreOneObject(dataObject);
                
                obj = dataObject as IPersistentDataObject;

                if (rewriteDicomDirOnFileSetChange)
                {
                    WriteDicomDir();
                }
            }
            catch (OutAlreadyPresentException)
            {
                if (obj != null )
                {
                    obj = (IPersistentDataObject)dataObject;
                }
                // and rethrow
                throw;
            }
        }

        /// <summary> Store the collection of objects.</summary>
        /// <param name="dataObjectCltn">The collection of objects.</param>
        /// <param name="parent">The roid of the object in which to store the new object.</param>
        /// <param name="objectCltn">Returns the collection of newly stored data object.</param>
        public virtual void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
        {
            int size = dataObjectCltn.Count;
            OrderedCollection orderedObjectCltn = new OrderedCollection(size); // will contain objects
            // of the added IPersistentDataObject..
            objectCltn = orderedObjectCltn;

            if (!writeAllowed)
            {
                AccessViolation("store");
            }
            int nrOfStoredObjects = 0; // Just for logging
            try
            {
                StringBuilder nrErrorsBuilder = null;
                for (int i = 0; i < size; i++)
                {
                    IDataObject dataObject = (IDataObject) dataObjectCltn[i];
                    try
                    {
                        StoreOneObject(dataObject);
                        orderedObjectCltn.Add(dataObject);
                        nrOfStoredObjects++;

                    }
                    catch (OutAlreadyPresentException e1)
                    {
                        // will already be added after the call was succesfull
                        orderedObjectCltn.Add(dataObject);
                        nrOfStoredObjects++;
                        if (nrErrorsBuilder == null)
                        {
                            nrErrorsBuilder = new StringBuilder("Exception: " + e1.GetType().FullName);
                        }
                        else
                        {
                            nrErrorsBuilder.Append(SystemConstants.eol + e1.GetType().FullName);
                        }
                    }
                }
                if (nrErrorsBuilder != null)
                {
                    throw new OutAlreadyPresentException(nrErrorsBuilder.ToString());
                }
            }
            finally
            {
                // The DICOMDIR is rewritten even when the batch failed part-way, so the stores
                // that succeeded are reflected.
                if (nrOfStoredObjects != size)
                {
                    Log.LogUserRecoverableError(LogEvent.dicomMedia,
                        "Only " + nrOfStoredObjects + " of " + size + " objects have been stored.");
                }
 
                if (rewriteDicomDirOnFileSetChange)
                {
                    WriteDicomDir();
                }
            }
        }

        protected virtual String StoreOneObject(IDataObject dataObject)
        {
            bool isExtensibleRep = false;
            String roid = null;

            // storeLock serialises meta header construction, the administration add and the file
            // write. Concurrent stores therefore cannot interleave the roid registration with
            // another object's write.
            lock (storeLock)
            {
                IDICOMExtensible extensible = dicomConnection as IDICOMExtensible;
                if (extensible != null)
                    isExtensibleRep = extensible.IsExtensibleRep;

                IDataObject metaHeader = ConstructMetaHeader(dataObject);

                // The object is registered in the administration before the file is written. On an
                // IOException, a DICOMException or a generic exception, DeleteObjectAfterException
                // removes the registration and the file again. A DICOMException is then rethrown as
                // a FailException.
                roid = dicomAdministration.AddObject(metaHeader, dataObject); // can throw AlreadyPresentException

                try
                {
                    if (checkDicomDirectoryPath)
                    {
                        CreateDirectory();
                    }

                    // When writing to the access level is configured off, only the administration
                    // entry is made and no file is written.
                    if (writeToAccessLevel)
                    {
                        if (storeTransferSettings != null)
                        {
                            // transcode 
                            String sopUID = DAIUtil.GetStringValue(dataObject, 0x00080016u);
                            string newTransferSyntaxUID = storeTransferSettings.GetStringValue(dataObject.Type, sopUID,
                                                                                                 0x300114F1u);

                            bool createPluginOncePerc = storeTransferSettings.GetBooleanValue
                                    (dataObject.Type, sopUID, 0x30011489u);

                            // Transcode object payload (connected objects, metaheader is unaffected)
                            if (newTransferSyntaxUID != null)
                            {
                                // Only the payload is converted. The meta header was built from
                                // the unconverted object and keeps its transfer syntax.
                                dataObject = Convert(dataObject, newTransferSyntaxUID, createPluginOncePerc);
                            }

                            if (dataObject == null)
                            {
                                string warningMessage = "The convertor returned a null after conversion";
                                Log.LogWarning(LogEvent.dicomMedia, warningMessage);
                                throw new AbsorbedException(warningMessage);
                            }
                        }

                        ((IDataObjectURLOutput) dicomConnection).WriteDataObject(roid, metaHeader, dataObject);

                        // if extensible update 
                        if (isExtensibleRep)
                        {
                            // For an extensible repository, the connection picks the final file
                            // name itself, so the roid in the administration is updated to that
                            // name after the write.
                            string wallFilename = extensible.FileName;
                            if (wallFilename != null)
                            {
                                dicomAdministration.UpdateROID(metaHeader, dataObject, roid, wallFilename);
                            }
                            else
                            {
                                Log.LogFailed(LogEvent.dicomMedia, "Error while writing to file on server");
                                throw new FailException("Error while writing to file on server");
                            }
                        }
                    }

                    // Any successful store makes the DICOMDIR file stale until the next
                    // WriteDicomDir.
                    dicomDirFileWritten = false;
                }
                catch (DICOMException exc)
                {
                    DeleteObjectAfterException(roid, "Cannot write ", "storeOneObject", exc);
                    if (exc.ErrorCode == 1)
                    {
                        // not present
                        throw new FailException("Cannot write '" +
                                                 PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ",
                                                 exc, 4097);
                    }
                    throw new FailException("Cannot write '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ", exc);
                }
                catch (IOException exc)
                {
                    DeleteObjectAfterException(roid, "Cannot write ", "storeOneObject", exc);
                    int errorCode = AnalyseException(exc.Message);
                    throw new FailException("Cannot write ", exc, errorCode);
                }
                catch (Exception exc)
                {
                    DeleteObjectAfterException(roid,
                                                "Cannot write '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': " + exc.Message,
                                                "storeOneObject", exc);

                    throw;
                }

                if (LogEvent.dicomMedia.isOn)
                {
                    Log.LogInfo(LogEvent.dicomMedia,
                                     "Object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                     "' has been created.");
                }
            }
            return roid;
        }

        // Called after an exception while writing the the dicom connection.
        private int AnalyseException(String exception)
        {
            if (exception != null)
            {
                // Errors are classified by substrings of the lower-cased message. Example: "Not
                // enough SPACE on disk" gives 4101. A message that matches nothing, or a null
                // message, gives 3.
                exception = exception.Trim().ToLower(CultureInfo.InvariantCulture);
                if (exception.LastIndexOf("space") != -1)
                {
                    return 4101;
                }
                else if (exception.LastIndexOf("protected") != -1)
                {
                    return 4100;
                }
                else if (exception.LastIndexOf("notpresent") != -1)
                {
                    return 7;
                }
                return 3;
            }
            return 3;
        }



        private void DeleteObjectAfterException(String roid, String problem, String context, Exception cause)
        {
            Log.LogUserRecoverableError(LogEvent.dicomMedia, problem + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + " Context = " + context,
                                    cause);
            try
            {
                dicomAdministration.DeleteObject(roid);
                ((IFileSystem)dicomConnection).Rm(roid);
            }
            catch (MediaNotPresentException exc)
            {
                Log.LogNonRecoverableError(LogEvent.dicomMedia,
                                        "Could not remove the patient " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                            " (when handling exception in '" + context +
                                            "').", exc);
                // A missing medium is rethrown so that the caller sees it. Any other cleanup
                // failure is only logged, and the original error is thrown by the caller.
                throw;
            }
            catch (Exception exc)
            {
                Log.LogNonRecoverableError(LogEvent.dicomMedia,
                                        "Could not remove the patient " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                            " (when handling exception in '" + context +
                                            "').", exc);
            }
        }

        /// <summary>
        /// Delete an object.
        /// </summary>
        /// <param name="roid"> the roid of the object to remove.</param>
        public virtual void DeleteObjectByRoid(String roid)
        {
            if (!writeAllowed)
            {
                AccessViolation("delete");
            }
            DeleteOneObject(roid);

            if (rewriteDicomDirOnFileSetChange)
            {
                WriteDicomDir();
            }
        }

        /// <summary>
        /// Delete a list of Objects.
        /// </summary>
        /// <param name="roidCltn"> the roids of the objects to remove.</param>
        /// <param name="deletedRoidCltn"> returns a colection of deleted objects.</param>
        public virtual void DeleteObjectsByRoid(IList roidCltn, out IList deletedRoidCltn)
        {
            deletedRoidCltn = new ArrayList(); // will be filled with roids of removed objects

            if (!writeAllowed)
            {
                AccessViolation("delete");
            }
            int nrOfObjectsToBeDeleted = roidCltn.Count;
            try
            {
                for (int i = 0; i < nrOfObjectsToBeDeleted; i++)
                {
                    DeleteOneObject((String)roidCltn[i]);
                    deletedRoidCltn.Add(roidCltn[i]);
                }
            }
            finally
            {
                // As with stores, the DICOMDIR is rewritten for the roids already deleted even if
                // a later delete throws.
                if (rewriteDicomDirOnFileSetChange)
                {
                    WriteDicomDir();
                }
            }
        }

        private void DeleteOneObject(String roid)
        {
            if (roid.StartsWith("<"))
            {
                ISet sopClasses = null;// will be init deeper down the callstack
                // Delete all composites in this sub-object
                if (roid.IndexOf("@@") != -1)
                {
                    int index1 = roid.IndexOf("@@");
                    int index2 = roid.LastIndexOf("@@");
                    string uid1 = roid.Substring(index2 + 2, roid.Length - index2 - 2);
                    roid = roid.Substring(0, index1);
                    // sopClasses contains SOP classes WITHOUT matching composites i.e. the last value is
                    // not in sopClasses
                    sopClasses = DICOMUtils.GetSOPClassForSeries(uid1);
                }
                IPersistentDataObject seriesObject = ((IDataAccess)dicomAdministration).AccessObject(roid);
                OrderedCollection leafRoids = new OrderedCollection();
                // will be filled with the Composites of the particular Series..
                CollectLeaves(seriesObject, leafRoids, sopClasses);
                int leafRoidSize = leafRoids.Count;
                for (int i = 0; i < leafRoidSize; i++)
                {
                    DeleteOneCompositeObject((String)leafRoids[i]);
                }

                return;
            }
            // Delete one composite
            DeleteOneCompositeObject(roid);
        }

        private void DeleteOneCompositeObject(String fileName)
        {
            // The administration entry is removed before the file. A file that is already gone
            // only gives a warning, but other IO or security errors surface as
            // InProtectedException after the entry is removed.
            dicomAdministration.DeleteObject(fileName);
            try
            {
                ((IFileSystem)dicomConnection).Rm(fileName);
                dicomDirFileWritten = false;
            }
            catch (FileNotFoundException exc)
            {
                Log.LogWarning(LogEvent.dicomMedia, "Could not find the DICOM composite file to delete. ", exc);
            }
            catch (IOException exc)
            {
                throw new InProtectedException("Problem deleting the DICOM composite", exc);
            }
            catch (System.Security.SecurityException exc)
            {
                throw new InProtectedException("Security problem in deleting the DICOM composite", exc);
            }
            if (LogEvent.dicomMedia.isOn)
            {
                Log.LogInfo(LogEvent.dicomMedia, "Object '" + fileName + "' has been deleted.");
            }
        }

        private void CollectLeaves(IHierarchicalDataObject treeObject, IList leafRoids, ISet sopClasses)
        {
            bool isLeaf = true;
            IList children = null;
            try
            {
                children = treeObject.Children;
            }
            catch (NotPresentException exc)
            {
                Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: ", exc);
                return;
                // Just ignore the children, because they are not needed during a delete
            }
            if (children != null)
            {
                int size = children.Count;
                if (size > 0)
                {
                    isLeaf = false;
                }
                for (int i = 0; i < size; i++)
                {
                    IHierarchicalDataObject childObject = (IHierarchicalDataObject) children[i];
                    CollectLeaves(childObject, leafRoids, sopClasses);
                }
            }
            if (isLeaf)
            {
                // check the sop type and call collect
                if (sopClasses != null && ((ICollection)sopClasses).Count > 0)
                {
                    string sopClassUid = DAIUtil.GetStringValue((IDataObject)treeObject, 0x00080016u);
                    // if the group of sops don't contain the type of this leaf, then the leaf is a type to
                    // search further in the hierarchy.
                    if (sopClasses.Contains(sopClassUid))
                    {
                        leafRoids.Add(((IRefObjectROID)treeObject).RefObjectROID);
                    }
                }
                else
                {
                    leafRoids.Add(((IRefObjectROID)treeObject).RefObjectROID);
                }
            }
        }

        /// <summary>
        /// Read the metaheader of a file.
        /// </summary>
        /// <param name="fileName">The name (absolute) of the file to read the stream from.</param>
        /// <param name="metaHeader">Data object in which the meta header data will be inserted. Can be null.</param>
        /// <returns>
        /// Return value indicates success.
        /// </returns>
        public virtual int ReadMetaHeader(string fileName, IDataObject metaHeader)
        {
            if (dicomConnection == null)
            {
                throw new FailException("Access Level Connection is not initialised");
            }
            return ((IDICOMStreamInput)dicomConnection).ReadMetaHeader(fileName, metaHeader);
        }

        /// <summary>
        /// Gets a byte input stream of aspecified file.
        /// </summary>
        /// <param name="fileName">The name of the file to which the stream should be connected.</param>
        /// <param name="offset">The offset (in bytes) to start the stream.</param>
        /// <returns>
        /// A IByteInputStream that will read from the specified file.
        /// </returns>
        public virtual IByteInputStream GetByteInputStream(String fileName, int offset)
        {
            if (dicomConnection == null)
            {
                throw new FailException("Access Level Connection is not initialised");
            }
            return ((IDICOMStreamInput)dicomConnection).GetByteInputStream(fileName, offset);
        }

        /// <summary>
        /// Gets a byte input stream of the full file that could be opened read-only.
        /// </summary>
        /// <param name="fileName">The name of the file to which the stream should be connected.</param>
        /// <param name="offset">The offset (in bytes) to start the stream.</param>
        /// <returns>
        /// A IByteInputStream that will read from the specified file.
        /// </returns>
        public virtual IByteInputStream GetByteInputStreamReadOnly(string fileName, int offset)
        {
            if (dicomConnection == null)
            {
                throw new FailException("Access Level Connection is not initialised");
            }

            IByteInputStream result = ((IDICOMStreamInput)dicomConnection).GetByteInputStreamReadOnly(fileName, offset);

            return (result);
        }

        /// <summary>
        /// Reads the metaheader of the specifies file and
        /// returns a inputstream for the rest of the file.
        /// </summary>
        /// <param name="fileName">The name (absolute) of the file to read the stream from.</param>
        /// <param name="metaHeader">Data object in which the meta header data will be inserted. Can be null.</param>
        /// <returns>A IByteInputStream that will read from the specified file after the metaheader.</returns>
        public virtual IByteInputStream ReadMetaHeaderAndStream(string fileName, IDataObject metaHeader)
        {
            if (dicomConnection == null)
            {
                throw new FailException("Access Level Connection is not initialised");
            }
            return ((IDICOMStreamInput)dicomConnection).ReadMetaHeaderAndStream(fileName, metaHeader);
        }

        /// <summary>
        /// Creates a metaheader based on the given parameters and a few magic constants.
        /// </summary>
        /// <param name="commandSet"> command as read from the PDU</param>
        /// <param name="transferSyntax"> the transfer syntax used by this association</param>
        /// <returns> metaheader for the current presentation context </returns>
        private IDataObject CreateFakeMetaHeader(IDataObject commandSet, string transferSyntax)
        {
            // CreateIDataObject.. META HEADERr
            IDataObject magicMetaheader = new Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject.
                                                      DICOMDataObject();
            ((IPkgDataObject)magicMetaheader).Init(null, DAIDictionaryUtil.DICOMDictionary);

            IDataObjectWriteAccess tmpWriteTrans = (IDataObjectWriteAccess)magicMetaheader;
            DataItemsFactoryUtil.SetIString(tmpWriteTrans, 0x00020010u, transferSyntax);

            // Media Storage SOP Class UID, taken from the Affected SOP Class UID when present
            uint attribToSearchTag = 0x00020002u;
            // The command set's Affected SOP Class UID is used when present. Otherwise the Media
            // Storage SOP Class UID already in the object is copied.
            if (commandSet.HasAttribute(0x00000002u))
            {
                attribToSearchTag = 0x00000002u;
            }
            string str1 = DAIUtil.GetStringValue(commandSet, attribToSearchTag);
            DataItemsFactoryUtil.SetIString(tmpWriteTrans, 0x00020002u, str1);

            // Media Storage SOP Instance UID, taken from the Affected SOP Instance UID when present
            attribToSearchTag = 0x00020003u;
            if (commandSet.HasAttribute(0x00001000u))
            {
                attribToSearchTag = 0x00001000u;
            }
            string str2 = DAIUtil.GetStringValue(commandSet, attribToSearchTag);
            DataItemsFactoryUtil.SetIString(tmpWriteTrans, 0x00020003u, str2);

            return magicMetaheader;
        }

        /// <summary>
        /// Store the object from the sourceStream with the specified fileName.
        /// </summary>
        /// <param name="fileName"> the filename to which to store the object.</param>
        /// <param name="byteStream"> the stream from which to read.</param>
        public virtual void WriteStream(string fileName, IByteInputStream byteStream)
        {
            WriteStream(fileName, null, byteStream);
        }

        /// <summary>
        /// Store the object from the sourceStream with the specified fileName.
        /// </summary>
        /// <param name="fileName">The file name to which to store the object.</param>
        /// <param name="metaHeader">Specify a dataobject (meta-header) to use. Null indicates and empty data object.</param>
        /// <param name="byteStream">The stream from which to read.</param>
        public virtual void WriteStream(string fileName, IDataObject metaHeader, IByteInputStream byteStream)
        {
            try
            {
                ((IStreamURLOutput)dicomConnection).WriteStream(fileName, metaHeader, byteStream);
                if (LogEvent.dicomMedia.isOn)
                {
                    Log.LogInfo(LogEvent.dicomMedia,
                                     "Object '" + fileName + "' has been created.");
                }
            }
            catch (IOException exc)
            {
                // this is not fatal for this association, it just does not create a stored object
                string problem = "Cannot write '" + fileName + "': ";
                Log.LogUserRecoverableError(LogEvent.dicomMedia, problem, exc);
            }
        }

        /// <summary>Store the object from the byte input stream on the specified file.
        /// </summary>
        /// <param name="byteStream">The stream from which to read.</param>
        /// <param name="commandObject">The command set that comes with the object to be stored,
        /// the command object for C-STORE or the N-CREATE object for N-CREATE.</param>
        /// <param name="transferSyntaxUID">The tranfer syntax UID to store the object with.</param>
        /// <param name="connectionID"></param>
        /// <returns>Indicates success or failure of the store operation.</returns>
        public virtual int WriteStream(IByteInputStream byteStream, IDataObject commandObject, string transferSyntaxUID, string connectionID)
        {
            // The SOP class UID is taken from the Affected SOP Class UID of the command object
            // when present, otherwise from the Media Storage SOP Class UID.
            string sopClassUid = DAIUtil.GetStringValue(commandObject, commandObject.HasAttribute(0x00000002u) ? 0x00000002u : 0x00020002u);
            // The roid is generated before the write, so the file name exists even if the DICOMDIR
            // registration fails later.
            string roid = dicomAdministration.GenerateROID(sopClassUid);

            // make metaheader
            IDataObject metaHeader;

            try
            {
                if (checkDicomDirectoryPath)
                {
                    CreateDirectory();
                }

                metaHeader = CreateFakeMetaHeader(commandObject, transferSyntaxUID);

                ((IStreamURLOutput)dicomConnection).WriteStream(roid, metaHeader, byteStream);

                if (LogEvent.dicomMedia.isOn)
                {
                    Log.LogInfo(LogEvent.dicomMedia,
                                 "Object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' has been created.");
                }
            }
            catch (IOException exc)
            {
                // this is not fatal for this association, it just does not create a stored object
                string problem = "Cannot write '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ";
                Log.LogUserRecoverableError(LogEvent.dicomMedia, problem, exc);
                // 0xC000 is returned only when the file itself cannot be written. Failures while
                // registering in the DICOMDIR are logged, and 0 is still returned.
                return 0xC000;
            }

            // add the object to DICOMDIR

            IDataObjectTypeDefinition DOType = dataDictionary.GetObjectTypeDefinition("IMAGE");
            bool doContainsPixelData = DOType.HasAttributeDefinition(0x00880200u);

            IDataObject fileMetaHeader = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            ((IPkgDataObject)fileMetaHeader).Init(null, dataDictionary);
            IDataObject fileDataSet = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            ((IPkgDataObject)fileDataSet).Init(null, dataDictionary);

            IByteInputStream byteInputStream = null;

            try
            {
                // Objects whose "IMAGE" type defines pixel data are read in full, and the returned
                // stream must be closed. Others are read as header data only.
                if (doContainsPixelData)
                {
                    byteInputStream = ((IDataObjectURLInput)dicomConnection).ReadDataObject(roid, (IDataObjectModify)fileMetaHeader, (IDataObjectModify)fileDataSet);
                }
                else // read file without pixel data, keep file open
                {
                    ((IDataObjectURLInput)dicomConnection).ReadHeaderData(roid, (IDataObjectModify)fileMetaHeader, (IDataObjectModify)fileDataSet);
                }

                try
                {
                    dicomAdministration.AddObject(fileMetaHeader, fileDataSet, roid);
                }
                catch (OutAlreadyPresentException e1)
                {
                    if (LogEvent.dicomdir.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomdir,
                                      "Object in file '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) +
                                      "' not Added (already present). Removing the duplicate",
                                      e1);
                    }
                    // close file
                    try
                    {
                        if (byteInputStream is IIOControl)
                        {
                            ((IIOControl)byteInputStream).Close();
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                    ((IFileSystem)dicomConnection).Rm(roid);
                }
                catch (Exception e1)
                {
                    Log.LogWarning(LogEvent.dicomdir, "Data repository refuses '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ", e1);
                    // fall through to finally
                }
                finally
                {
                    // close file
                    try
                    {
                        if (byteInputStream is IIOControl)
                        {
                            ((IIOControl)byteInputStream).Close();
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogWarning(LogEvent.dicomdir, "Exception reading '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "': ", exc);
                // in the worst case, the composite is added to the DB but not the dicomdir, this will be only when
                // the media protector got destroyed
                // fall through to finally
            }
            return 0;
        }

        /// <summary>
        /// Gets or sets the configuration. Immediately used to configure new media with specified
        /// characteristics.
        /// </summary>
        public virtual IDataObject ConfigurationData
        {
            get
            {
                return configurationData;
            }
            set
            {
                configurationData = value; // store it 

                if (configurationData != null)
                {
                    // init the store mechanism

                    // its optional so non-null is ok
                    IDataObject storeTransferConfigSettings =
                        (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData,
                        0x30011078u, false);

                    if (storeTransferConfigSettings != null)
                    {
                        storeTransferSettings = new TransferSettings(storeTransferConfigSettings);
                    }

                    // its optional so non-null is ok
                    IDataObject accessTransferConfigSettings =
                        (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData,
                        0x30011079u,
                                                                        false);
                    if (accessTransferConfigSettings != null)
                    {
                        accessTransferSettings = new TransferSettings(accessTransferConfigSettings);
                    }

                    // do we override the default value, we override if the repo has a 'DicomDirName' attribute
                    // this means the type DICOMDIR can be in the root of the media structure with any given name
                    bool isAvailable = false; // is this attribute available, it is optional
                    String dicomDirNameAttrValue = DAIUtil.GetStringValue(value, 0x300114AEu, out isAvailable);
                    if (isAvailable == true)
                    {
                        if (String.IsNullOrEmpty(dicomDirNameAttrValue))
                        {
                            throw new FailException("DicomDir filename attribute specified but empty, do not know which DicomDir to use");
                        }

                        // DICOMDIR attribute found, all checks passed, 
                        dicomDirName = dicomDirNameAttrValue;
                    }
                }
            }
        }

        /// <summary>Convert the set of absolute rois into relative filenames.</summary>
        /// <param name="roids">The roids to convert.</param>
        public virtual IList ConvertROIDToFileName(String[] roids)
        {
            return dicomAdministration.GetRefObjectROIDs(roids);
        }

        /// <summary>
        /// Read and initialize the administration from the specified dicomDirName.
        /// </summary>
        public virtual void ReadDicomDir(String dicomDirName)
        {
            try
            {
                // The order is always mutex first, then readWriteLock. Keep this order so that it
                // cannot deadlock against the write path.
                if (dicomDirMutex.WaitOne())
                {
                    lock (readWriteLock)
                    {
                        ReadDicomDirLocked(dicomDirName);
                    }
                }
            }
            finally
            {
                dicomDirMutex.ReleaseMutex();
            }
        }

        private void ReadDicomDirLocked(String dicomDirName)
        {
            if (!readAllowed)
            {
                AccessViolation("read");
            }

            // Two data objects needed for reading (data object is the file representation): 1) data object 
            // that is filled with data from meta header 2: data object that is filled with data from file except
            // from data set at the end
            IDataObject fileMetaInformationDataObject = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            ((IPkgDataObject)fileMetaInformationDataObject).Init(null, dataDictionary);
            IDataObject fileDataObject = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            ((IPkgDataObject)fileDataObject).Init(null, dataDictionary);

            // Reading stops at the directory record sequence, so only the meta header and the
            // file-set attributes are loaded here. The stream is closed at once because the
            // records are read later through DICOMDIRStream.
            IByteInputStream byteInputStream = ((IDataObjectURLInput)dicomConnection).ReadDataObject(dicomDirName, (IDataObjectModify)fileMetaInformationDataObject, (IDataObjectModify)fileDataObject, 0x00041220u); // stop at the directory record sequence
            if (byteInputStream is IIOControl)
            {
                ((IIOControl)byteInputStream).Close();
            }
            try
            {
                /* begin "checks" */

                byte[] arr2 = DAIUtil.GetByteArrayValue(fileMetaInformationDataObject, 0x00020001u);
                if (checkForFileMetaInfoVersion)
                {
                    // The second byte of File Meta Information Version must be odd. The default
                    // {0, 1} written by this class passes. This check only runs when
                    // checkForFileMetaInfoVersion is configured.
                    if (arr2[1] % 2 == 0)
                    {
                        // Not the latest version, only version 1 defined:
                        string problem = "File Meta Information Version '" + arr2[1] + "." + arr2[0] + "' not supported.";
                        FailException exc2 = new FailException(problem);
                        exc2.ErrorCode = 4;
                        Log.LogNonRecoverableError(LogEvent.dicomdir, problem, exc2);
                        exc2.AlreadyLogged = true;
                        throw exc2;
                    }
                }

                string str2 = DAIUtil.GetStringValue(fileMetaInformationDataObject, 0x00020002u);
                if (str2 == null)
                {
                    throw new NotPresentException("DicomMediaStorageSopClassUID is not present");
                }
                // Only a file whose Media Storage SOP Class UID is the Media Storage Directory
                // Storage class is accepted as a DICOMDIR.
                if (str2.Equals("1.2.840.10008.1.3.10") == false)
                {
                    string problem = "Not a Media Storage Directory Storage SOP Class UID: " + str2;
                    FailException exc2 = new FailException(problem);
                    exc2.ErrorCode = 4097;
                    exc2.SubErrorCode = 4099;
                    Log.LogNonRecoverableError(LogEvent.dicomdir, problem, exc2);
                    exc2.AlreadyLogged = true;
                    throw exc2;
                }
                /* END "checks" */
            }
            catch (NotPresentException exc)
            {
                string problem = "Missing mandatory attribute in meta header: " + exc.Message;
                FailException exc2 = new FailException(problem);
                exc2.ErrorCode = 4;
                Log.LogNonRecoverableError(LogEvent.dicomdir, problem, exc2);
                exc2.AlreadyLogged = true;
                throw exc2;
            }

            dicomAdministration.InitAdminWithDicomDir(fileMetaInformationDataObject, fileDataObject, this);
            // The file flag is resynchronised with the administration after every read, so a fresh
            // read is treated as up to date only if the administration says so.
            dicomDirFileWritten = dicomAdministration.DicomDirObjectIsUptoDate;
        }

        /// <summary> Add file meta information, recreate DICOMDIR and write to file. </summary>
        public virtual void WriteDicomDir()
        {
            try
            {
                if (dicomDirMutex.WaitOne())
                {
                    lock (readWriteLock)
                    {
                        WriteDicomDirLocked();
                    }
                }
            }
            finally
            {
                dicomDirMutex.ReleaseMutex();
            }
        }

        /// <summary> Inform other processes about this process' change to the DICOMDIR </summary>
        public virtual void PulseDICOMDirMonitorThreads()
        {
            // The named event is shared between processes, so pulsing it wakes the monitor threads
            // of all controllers on the same repository. dicomDirEventFired is set first so that
            // this process's own monitor recognises the wake-up as its own write and skips the
            // reload.
            if (needsToRaiseEvent)
            {
                dicomDirEventFired = true;
                dicomDirEventHandler.PulseEvent(dicomDirWriteEventIndex);
                needsToRaiseEvent = false;
                // set to false in case we process two different cases, only the threads running in this
                // controller should be informed about this
                lock (dicomDirEventHandler)
                {
                    dicomDirMonitorPulsed = true;
                    Monitor.PulseAll(dicomDirEventHandler);
                }
            }
        }

        #region IDICOMController Members

        /// <summary>
        /// Start any auxilary threads required by the instance, for instance a dicomDir
        /// monitoring thread makes only sense when it can be called durign the lifetime
        /// of the instance; the instance is not anymore usable after it has been released.
        /// </summary>
        public virtual void StartMonitor()
        {
            // StartMonitor must be called after Init, because the thread exists only from Init
            // onward.
            if (dicomDirMonitorThread != null)
            {
                dicomDirMonitorThread.Start();
            }
        }

        /// <summary>
        /// Stop any auxilary threads started to support the controller.
        /// </summary>
        public virtual void StopMonitor()
        {
            if (dicomDirMonitorThread != null)
            {
                // This only sets a flag. The monitor exits after its next wake-up.
                dicomdirMonitorStopped = true;
            }
        }

        /// <summary>
        /// <para>
        /// Is true while the dicomdir is being reread.
        /// </para>
        /// </summary>
        public virtual bool DicomDirReloading
        {
            get { return dicomDirReloading; }
        }

        /// <summary>
        /// ReadWrite Write the dicomdir.
        /// </summary>
        private void WriteDicomDirLocked()
        {
            if (!writeAllowed)
            {
                AccessViolation("write");
            }

            // Create and Update the administration. Because the dicom director is not stable while the
            // multiple update operations are done, the UpdateObject of the administration will not automatically
            // open and write the dicomdir. Therefore we have to do an explicit call to RecreateDicomDir, i.e.
            IDataObject fileSetDataObject = dicomAdministration.RecreateDicomDir();
            IDataObject metaHeader = dicomAdministration.MetaHeader;
            // A DICOMDIR without a stored meta header gets an empty one. UpdateDicomDirMetaHeader
            // then fills it with the directory SOP class, a new instance UID and explicit
            // little-endian transfer syntax.
            if (metaHeader == null)
            {
                metaHeader = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
                ((IPkgDataObject)metaHeader).Init(null, dataDictionary);
            }
            UpdateDicomDirMetaHeader(metaHeader);
            nrDicomDirsWritten++;
            // The counter only makes the temporary file name unique, so it wraps from 999 back to
            // 1 and the suffix is always between 1 and 999.
            if (nrDicomDirsWritten > 999) // ok, we lied, the number is only used for file extention information
            {
                nrDicomDirsWritten = 1;
            }
            // The new DICOMDIR is first written under a numbered temporary name and then moved
            // over the real one. Readers therefore never see a half-written file. Example: with
            // dicomDirName "DICOMDIR" and the counter at 7, the file is "DICOMDIR.7".
            string tempFileName = dicomDirName + "." + nrDicomDirsWritten;
            try
            {
                if (LogEvent.dicomdir.isOn)
                {
                    Log.LogInfo(LogEvent.dicomdir,
                                     "Writing New DICOMDIR to: " + tempFileName);
                }

                if (checkDicomDirectoryPath)
                {
                    CreateDirectory();
                }

                ((IDataObjectURLOutput)dicomConnection).WriteDataObject(tempFileName, metaHeader, fileSetDataObject);

                if (LogEvent.dicomdir.isOn)
                {
                    Log.LogInfo(LogEvent.dicomdir,
                                     "New DICOMDIR written to: " + tempFileName);
                }
            }
            catch (Exception exc)
            {
                // SystemExceptions are only logged and then rethrown unchanged. Every other
                // exception is wrapped in a FailException with a derived error code. In both cases
                // the temporary file is removed first.
                int errorCode = 0;
                string message = "";

                if (exc is SystemException)
                {
                    // let it fall through - only logging will be performed
                    Log.LogNonRecoverableError(LogEvent.dicomdir, "writeDicomDir", exc);
                }
                else
                {

                    if (exc is DICOMException)
                    {
                        errorCode = 4097;
                    }
                    else
                    {
                        errorCode = AnalyseException(exc.Message);
                    }

                    message = "Cannot write " + dicomDirName + " : ";
                    Log.LogNonRecoverableError(LogEvent.dicomdir, message, exc);
                }
                try
                {
                    ((IFileSystem)dicomConnection).Rm(tempFileName); // clean the temp directory dir, stop on errors
                }
                catch (IOException) { /* do nothing */ }
                if (!message.Equals(""))
                {
                    throw new FailException(message, exc, errorCode);
                }
                throw;
            }

            // Close the connection to the output stream / or more correctly to the file.
            try
            {
                // The cached read stream on the old DICOMDIR must be closed before that file is
                // deleted and replaced. An open handle would make the delete or the move fail.
                CloseDICOMDIRStream();
            }
            catch (IOException exc)
            {
                if (LogEvent.dicomdir.isOn)
                {
                    Log.LogWarning(LogEvent.dicomdir, "Exception while closing the DICOMDIRStream",
                                    exc);
                }
                throw new FailException(dicomDirName, exc, 4);
            }

            Exception moveException = null;
            int errorCode2 = 0;

            // If a dicomdir file aleady exists, then delete it since it not automatically overwritten
            string rootDir = ((IDICOMHomeDir)dicomConnection).DICOMHomeDir;
            string fullPathToDICOMDIR = string.Empty;
            if (!Path.IsPathRooted(dicomDirName))
            {
                fullPathToDICOMDIR = rootDir + "\\" + dicomDirName;
            }
            else
            {
                fullPathToDICOMDIR = dicomDirName;
            }
            // The existing DICOMDIR is removed before the move because the move does not
            // overwrite. A delete that fails here aborts the whole write and leaves the temporary
            // file in place.
            if (File.Exists(fullPathToDICOMDIR))
            {
                // if not existing this would generate an exception, delete one file just to see
                // if the directory tree is r/w
                try
                {
                    ((IFileSystem)dicomConnection).Rm(dicomDirName);
                }
                catch (FileNotWritableException exc)
                {
                    errorCode2 = 4100;
                    moveException = exc;
                }
                catch (Exception exc)
                {
                    errorCode2 = 4;
                    moveException = exc;
                }
                finally
                {
                    if (moveException != null)
                    {
                        FailException fe = new FailException(
                            "Delete failed for Directory file : " + PatientAnonymization.AnonymizePatientInfoForDeployment(dicomDirName),
                            moveException,
                            errorCode2);
                        Log.LogUserRecoverableError(LogEvent.dicomdir, fe.Message, fe);
                        fe.AlreadyLogged = true;
                        throw fe;
                    }
                } // end finally
            }

            // rename the new dicomdir file to the dicomdir name
            bool done = true;
            // Max number of retries.
            int retryOnErrorCountDeleteDICOMDIR = 0;
            // The flag named done is inverted: true means "try the move again". Only
            // UnauthorizedAccessException leaves it true, so only that error is retried. Any other
            // exception ends the loop and throws on the first failure. With the defaults of 10
            // retries and a 3000 ms interval, a persistently locked DICOMDIR holds the mutex and
            // readWriteLock for about 30 s before the FailException.
            while (done)
            {
                errorCode2 = 0;
                moveException = null;
                // the move will overwrite the current dicomdir, the admin restores the old one in case of a fail
                // The admin updating is the network Events HANDLER, note that this object does not know who is
                // the real performer of the moving (it can be an agent)

                try
                {
                    ((IFileSystem)dicomConnection).Move(tempFileName, dicomDirName);
                    dicomDirFileWritten = true;
                    done = false;
                }
                catch (UnauthorizedAccessException ue)
                {
                    done = true;
                    moveException = ue;
                    errorCode2 = 4;
                }
                catch (Exception exc)
                {
                    done = false;
                    errorCode2 = 4;
                    moveException = exc;
                }
                finally
                {
                    // moveException is cleared at the start of every attempt and set on every
                    // failed move, so it marks a failed attempt here.
                    if (moveException != null)
                    {
                        // Retries are counted before sleeping, so maxDICOMDIRDeleteRetries failed
                        // attempts give that many sleeps, and the next failure throws.
                        if (retryOnErrorCountDeleteDICOMDIR >= maxDICOMDIRDeleteRetries)
                        {
                            done = false;
                        }

                        if (!done)
                        {
                            FailException fexc = new FailException(
                                "Move failed for Directory file : " + PatientAnonymization.AnonymizePatientInfoForDeployment(dicomDirName), moveException, errorCode2);

                            Log.LogNonRecoverableError(LogEvent.dicomdir, fexc.Message,
                                                    fexc);
                            fexc.AlreadyLogged = true;
                            throw fexc;
                        }
                        else
                        {
                            Log.LogDebug(LogEvent.dicomdir,
                                                       "Move of DICOMDIR failed: Retry After (in ms): " + deleteDICOMDIRRetryInterval, moveException);
                            // retry after a given amount of time
                            retryOnErrorCountDeleteDICOMDIR++;

                            try
                            {
                                // sleep the configured amount of seconds before we try deleting again
                                System.Threading.Thread.Sleep(deleteDICOMDIRRetryInterval);
                            }
                            catch (ThreadInterruptedException)
                            {
                                // ok lets continue
                            }
                        }
                    } // end finally
                }
            }

            // Raise Event
            needsToRaiseEvent = true;
            if (LogEvent.dicomdir.isOn)
            {
                Log.LogInfo(LogEvent.dicomdir, "Object " + dicomDirName + " has been created.");
            }

        }

        /// <summary>
        /// Check if the dicom dir file is up to date.
        /// </summary>
        /// <returns>Whether the dicomdir file is up to date (with the administration).</returns>
        public virtual bool DicomDirFileIsUpToDate()
        {
            // The file is current only if the administration's DICOMDIR object is current and it
            // has been written since the last change.
            return dicomAdministration.DicomDirObjectIsUptoDate && dicomDirFileWritten;
        }

        private void CreateDirectory()
        {
            // The flag is cleared before any work, so the directory check runs at most once per
            // instance, even if MkDir throws.
            checkDicomDirectoryPath = false;

            IDICOMExtensible extensible = dicomConnection as IDICOMExtensible;
            bool isExtensibleRep = false;
            if (extensible != null)
                isExtensibleRep = extensible.IsExtensibleRep;

            String directoryPath = string.Empty;

            // for extensible rep; the directoryPath is set up during ReadDicomDir()/GetFromWall()
            if (!isExtensibleRep)
            {
                directoryPath = dicomAdministration.FileSetPathLeader;
                if (String.IsNullOrEmpty(directoryPath))
                {
                    directoryPath = String.Empty;
                }
            }

            String rootDir = ((IDICOMHomeDir)dicomConnection).DICOMHomeDir;
            // A relative leader is placed under the home directory. Example: a home of "D:\m" and
            // a leader of "P1" give "D:\m\P1".
            if (!directoryPath.StartsWith(rootDir))
            {
                directoryPath = rootDir + "\\" + directoryPath;
            }

            if (!Directory.Exists(directoryPath))
            {
                ((IFileSystem)dicomConnection).MkDir(directoryPath);
            }
        }

        /// <summary>
        /// converts the dicom image object to new object using the converter.
        /// <para>Uses the cache if the convert is configured with cache flag to true</para>
        /// </summary>
        /// <param name="dataObject">the dicom object to convert</param>
        /// <param name="convertorCOMCLSID">the convertor dll id (COM CLSID id)</param>
        /// <param name="createPluginOnce">the convert plugin can be cached and used if it the configurations to do so</param>
        /// <returns>new converted object</returns>
        private IDataObject Convert(IDataObject dataObject, string convertorCOMCLSID, bool createPluginOnce)
        {
            IConversion converter = null;

            // Converter plugins are cached only when the configuration says so, keyed by CLSID.
            // Otherwise a new instance is created for every conversion.
            if (createPluginOnce)
            {
                converter = (IConversion) cachedConverterPlugins[convertorCOMCLSID];
                if (LogEvent.dicomMedia.isOn && converter != null)
                {
                    Log.LogInfo(LogEvent.dicomMedia, "Using cached Converter for: " + convertorCOMCLSID);
                }
            }

            if (converter == null)
            {
                converter = (IConversion)Factory.CreateInstance(convertorCOMCLSID);
                if (createPluginOnce)
                {
                    cachedConverterPlugins[convertorCOMCLSID] = converter;
                }
            }

            if (converter == null)
            {
                string warningMessage = "DICOM Converter is incorrectly configured";
                Log.LogNonRecoverableError(LogEvent.dicomMedia, warningMessage);
                throw new FailException(warningMessage);
            }

            if (LogEvent.dicomMedia.isOn)
            {
                Log.LogInfo(LogEvent.dicomMedia, "Start Converting Composite object using convertor : " + convertorCOMCLSID);
            }

            try
            {
                // the input is not changed....
                dataObject = converter.Convert(dataObject);
            }
            catch (InConstraintException exc)
            {
                dataObject = null;
                Log.LogNonRecoverableError(LogEvent.dicomMedia, "DICOM conversion failed", exc);
                throw;
            }
            catch (FailException exc)
            {
                dataObject = null;
                Log.LogNonRecoverableError(LogEvent.dicomMedia, "DICOM Conversion failed", exc);
                throw;
            }

            // the converter returned nothing
            if (dataObject == null)
            {
                 StringBuilder message = new StringBuilder();
                    
                 message.Append("DICOM Converter: ");
                 message.Append(converter);
                 message.Append(" returned null value");

                throw new AbsorbedException(message.ToString());
            }

            return dataObject;
        }


        /// <summary> Reads single file and constructs a IPersistentDataObject from it.</summary>
        /// <param name="filePath">the path to single file to read</param>
        /// <returns>the constructed IPersistentDataObject from file </returns>
        private IPersistentDataObject ReadFile(String filePath)
        {
            // Two data objects needed for reading (data object is the file representation): 1) data object 
            // that is filled with data from meta header 2: data object that is filled with data from file except
            // from data set at the end
            IPkgDataObject mhObject = (IPkgDataObject)DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            mhObject.Init(null, dataDictionary);
            IPersistentDataObject fileDataObject = DataItemsFactoryUtil.CreateIPersistentDataObject(contextBroker);
            ((DICOMMediaPersistentDataObject)fileDataObject).Init(null, dataDictionary, dataRepository, filePath);

            // Read the file
            ((IDataObjectURLInput)dicomConnection).ReadDataObject(filePath, (IDataObjectModify)mhObject, (IDataObjectModify)fileDataObject);

            // Convert
            if (accessTransferSettings != null)
            {
                // the input object has SOPClassUID element always
                string sopClassUid = DAIUtil.GetStringValue((IDataObject)fileDataObject, 0x00080016u);

                string convertorCOMCLSID = accessTransferSettings.GetStringValue
                        (((IDataObject)fileDataObject).Type, sopClassUid,
                          0x300114F1u);

                //default FALSE
                bool createPluginOncePerc = accessTransferSettings.GetBooleanValue
                        (((IDataObject)fileDataObject).Type, sopClassUid,
                          0x30011489u);

                if (convertorCOMCLSID != null)
                {
                    // converting needed
                    IDataObject transcodedObject = Convert(fileDataObject, convertorCOMCLSID, createPluginOncePerc);

                    // update the fileDataObject incase the converter created a new DO
                    fileDataObject = transcodedObject as IPersistentDataObject;
                    // If the converter returns an object that is not persistent, its attributes
                    // are moved into a fresh persistent object bound to the same file path.
                    if (transcodedObject != null && fileDataObject == null)
                    {
                        fileDataObject = DataItemsFactoryUtil.CreateIPersistentDataObject(contextBroker);
                        ((DICOMMediaPersistentDataObject)fileDataObject).Init(null, dataDictionary, dataRepository, filePath);
                        DAIUpdateUtil.MoveAllAttributes(transcodedObject, (IDataObject)fileDataObject, false);
                    }
                }

                if (fileDataObject is IContextAccess)
                {
                    bool isExtensibleRep = false;
                    IDICOMExtensible extensible = dicomConnection as IDICOMExtensible;
                    if (extensible != null)
                        isExtensibleRep = extensible.IsExtensibleRep;

                    // update the FileRepresentation flag based on the dicomConnection type being used.
                    ((IContextAccess)fileDataObject).set_ContextObject(0x300114CBu, !isExtensibleRep);
                }
            }

            return fileDataObject;
        }

        /// <summary>
        /// Check whether the information needed to construct the metaheader object is available.
        /// If typically the information is -as expected- no difficulty occurs, otherwise a
        /// initialization fail occurs.
        /// </summary>
        protected IDataObject ConstructMetaHeader(IDataObject dataSet)
        {
            PrepareMetaHeaderAttributes();

            //Any primary device converts to Explicit Little Endian
            IDataObject metaHeader = DataItemsFactoryUtil.CreateIDataObject(contextBroker);
            ((IPkgDataObject)metaHeader).Init(null, dataDictionary);
            ((IDataObjectModify)metaHeader).AddAttribute(attrFileMetaInformationVersion);
            string[] sopClassUid = ((IDataObjectReadAccess)dataSet).GetString(0x00080016u);
            string[] sopInstanceUid = ((IDataObjectReadAccess)dataSet).GetString(0x00080018u);
            // Both UIDs are required to build a header. Without them, the store fails with error
            // code 2 before anything is registered.
            if (sopClassUid == null || sopInstanceUid == null)
            {
                FailException exc = new FailException(
                    "Data Set does not contain SOP Class/Instance UID."
                    );
                exc.ErrorCode = 2;
                throw exc;
            }
            ((IDataObjectWriteAccess)metaHeader).SetString(0x00020002u, 15, 21, sopClassUid);
            ((IDataObjectWriteAccess)metaHeader).SetString(0x00020003u, 15, 21, sopInstanceUid);
            ((IDataObjectWriteAccess)metaHeader).SetString(0x00020010u, 15, 21,
                                                           new string[] { GetTransferSyntaxfor(sopClassUid[0]) });
            // move implementation version name to config attribute for Polestar
            ((IDataObjectModify)metaHeader).AddAttribute(attrImplementationClassUID);

            if(attrImplementationVersionName != null)
                ((IDataObjectModify)metaHeader).AddAttribute(attrImplementationVersionName);

            if(attrSourceApplicationEntityTitle != null)
                ((IDataObjectModify)metaHeader).AddAttribute(attrSourceApplicationEntityTitle);

            if(attrPrivateInformationCreatorUID != null)
            {
                ((IDataObjectModify)metaHeader).AddAttribute(attrPrivateInformationCreatorUID);
                ((IDataObjectModify)metaHeader).AddAttribute(attrPrivateInformation);
            }

            return metaHeader;
        }

        private void UpdateDicomDirMetaHeader(IDataObject metaHeader)
        {
            PrepareMetaHeaderAttributes();

            //Any primary device converts to Explicit Little Endian
            if (metaHeader.NumberOfAttributes == 0)
            {
                ((IDataObjectModify)metaHeader).AddAttribute(attrFileMetaInformationVersion);
                IDataAttribute tmpAttribute = NewStringAttribute(0x00020002u, "1.2.840.10008.1.3.10");
                ((IDataObjectModify)metaHeader).AddAttribute(tmpAttribute);
                tmpAttribute = NewStringAttribute(0x00020003u, DicomUIDGenerator.DicomUID);
                ((IDataObjectModify)metaHeader).AddAttribute(tmpAttribute);
                tmpAttribute = NewStringAttribute(0x00020010u, "1.2.840.10008.1.2.1");
                ((IDataObjectModify)metaHeader).AddAttribute(tmpAttribute);
            }
            // move implementation version name to config attribute for Polestar
            ((IDataObjectModify)metaHeader).AddAttribute(attrImplementationClassUID);

            if(attrImplementationVersionName != null)
                ((IDataObjectModify)metaHeader).AddAttribute(attrImplementationVersionName);

            if(attrSourceApplicationEntityTitle != null)
                ((IDataObjectModify)metaHeader).AddAttribute(attrSourceApplicationEntityTitle);

            if(attrPrivateInformationCreatorUID != null)
            {
                ((IDataObjectModify)metaHeader).AddAttribute(attrPrivateInformationCreatorUID);
                ((IDataObjectModify)metaHeader).AddAttribute(attrPrivateInformation);
            }
        }

        /// <summary>
        /// Create a new string valued attribute, from the String array.
        /// </summary>
        private IDataAttribute NewStringAttribute(uint tag, string val)
        {
            IDataAttribute tmpAttribute = DataItemsFactoryUtil.CreateIDataAttribute(contextBroker);
            ((IPkgDataAttribute)tmpAttribute).Init(tag, dataDictionary);
            ((IDataAttributeWriteAccess)tmpAttribute).String = new string[] {val};
            return tmpAttribute;
        }

        /// <summary>
        /// Create a new byte[] valued attribute, from the byte array.
        /// </summary>
        private IDataAttribute NewByteArrayAttribute(uint tag, byte[] val)
        {
            IDataAttribute tmpAttribute = DataItemsFactoryUtil.CreateIDataAttribute(contextBroker);
            ((IPkgDataAttribute)tmpAttribute).Init(tag, dataDictionary);
            ((IDataAttributeWriteAccess)tmpAttribute).Byte = val;
            return tmpAttribute;
        }

        /// <summary>
        /// Loads the meta header attributes from the configuration and the property bundle,
        /// only the first time it is called.
        /// </summary>
        private void PrepareMetaHeaderAttributes()
        {
            // Attributes are loaded once per instance. The flag is set only after success, so a
            // failed load is attempted again on the next store.
            if (metaHdrAttributesLoaded)
            {
                return;
            }
            try
            {
                // Values from the configuration take precedence over the property bundle for
                // implementation UID and version name.
                string implementationClassUID = ConfigUtil.GetStringValueInParent(configurationData, "System", 0x00020012u, false);
                if (implementationClassUID == null)
                {
                    implementationClassUID = (string)properties["implementationClassUID"];
                }
                attrImplementationClassUID = NewStringAttribute(0x00020012u, implementationClassUID);

                object propertyValue = properties["fileMetaInformationVersion"];
                if (propertyValue == null)
                {
                    // When no version is configured, {0, 1} is used.
                    propertyValue = new byte[] { 0, 1 };
                }
                attrFileMetaInformationVersion = NewByteArrayAttribute(0x00020001u, (byte[])propertyValue);

                string implementationVersionName = ConfigUtil.GetStringValueInParent(configurationData, "System", 0x00020013u, false);
                if (implementationVersionName == null)
                {
                    implementationVersionName = (string)properties["implementationVersionName"];
                }
                if (implementationVersionName != null)
                {
                    attrImplementationVersionName = NewStringAttribute(0x00020013u, implementationVersionName);
                }

                propertyValue = properties["sourceApplicationEntityTitle"];
                if (propertyValue != null)
                {
                    attrSourceApplicationEntityTitle = NewStringAttribute(0x00020016u, (string)propertyValue);
                }

                propertyValue = properties["privateInformationCreatorUID"];
                if (propertyValue != null)
                {
                    attrPrivateInformationCreatorUID = NewStringAttribute(0x00020100u, (string)propertyValue);
                    propertyValue = properties["privateInformation"];
                    // Private information is required whenever a creator UID is configured. A
                    // missing value makes the cast or the attribute creation throw.
                    attrPrivateInformation = NewByteArrayAttribute(0x00020102u, (byte[])propertyValue);
                }

                SetupSopToTransferSyntax();
            }
            catch (Exception exc)
            {
                string problem = "Illegal or incomplete configuration or propertyBundle:";
                Log.LogNonRecoverableError(LogEvent.dicomMedia, problem, exc);
                FailException fexc = new FailException(problem, exc, 4);
                fexc.AlreadyLogged = true;
                throw fexc;
            }
            metaHdrAttributesLoaded = true;
        }

        /// <summary>
        /// Moves values from IDataObject to transfer syntax, sop class table
        /// This method also does consistency checks on the above attributes.
        /// The consistency tests include:
        ///   - duplicate
        ///   - empty
        ///   - null attribute presence (meaning i) the default will be applied to all,
        ///     ii) default transfersyntax will be applied to all if the attribute
        ///     itself is missing (since only transfersyntax is optional)
        /// </summary>
        private void SetupSopToTransferSyntax()
        {
            // default
            defaultTransferSyntax =
                (string)properties["transferSyntax"] ?? "1.2.840.10008.1.2.1";

            // tables
            IDataObject[] tables = DAIUtil.GetDataObjectArrayValue(configurationData, 0x300110BAu);
            int tablesLength = ((tables != null) ? tables.Length : 0);

            // initialize the table for each combination
            for (int i = 0; i < tablesLength; i++)
            {
                // per row
                IDataObject table = tables[i];
                string[] keys = DAIUtil.GetStringArrayValue(table, 0x3001100Eu);

                // apply default to remaining ones
                // if this particular transfer syntax is missing in config then apply default
                // this can happen since it is optional to specify it at the table level
                string transferSyntax = DAIUtil.GetStringValue(table, 0x30011088u) ??
                                        defaultTransferSyntax;

                int keyLength = ((keys != null) ? keys.Length : 0);

                // A row without SOP keys sets the default transfer syntax for all unlisted
                // classes, and later rows inherit it.
                if (keys == null)
                {
                    // if none specified, then apply it to the complete table i.e default
                    defaultTransferSyntax = transferSyntax;
                }

                // always create an entry for the current sop class uid
                // since we need it when not specified in the command object (when processing request)
                for (int j = 0; j < keyLength; j++)
                {
                    // per sopclassuid
                    string key = keys[j];
                    if (!string.IsNullOrEmpty(key))
                    {
                        // The first row that names a SOP class wins. Later duplicates are ignored.
                        if (!sopToTransferSyntax.ContainsKey(key))
                        {
                            sopToTransferSyntax[key] = transferSyntax;
                        }
                    }
                }
            }

            // Please note : This is done here to maintain backward compatiblity
            //               with the configurations that we have out in the field. But
            //               ideally we should have the new config data model implemented
            //               and reject older model at the time of init.
            //
            // new config model:
            // sopclasslistwithtransfersyntax 
            //        dv 
            //           soplist
            //             ..,.
            //           transfersyntax
            //              1.2.xxx             <-- this is optional
            // 
            // old config model:
            //
            // transfersyntax (optional)
            // sopclasslist                     
            //            ..,..          <-- this array will get defaulted both cases (present / not present)

            // transform sopclasslist (including default to rest of any transfer syntax)
            string[] sopList = DAIUtil.GetStringArrayValue(configurationData, 0x3001100Eu);
            string transferSyntaxFromConfig = DAIUtil.GetStringValue(configurationData, 0x30011088u);

            if (tables != null)
            {
                // config format in its wrong with both styles,
                // we expect either newstyle or oldstyle
                // we should not mix them
                if (sopList != null || transferSyntaxFromConfig != null)
                {
                    throw new FailException("Illegal mix oldstyle and newstyle sop/transferSyntax config");
                }
            }

            if (transferSyntaxFromConfig != null)
            {
                defaultTransferSyntax = transferSyntaxFromConfig;
            }

            if (sopList != null)
            {
                int sopListLength = ((sopList != null) ? sopList.Length : 0);

                // if this entry is not found in the earlier sclwst table then apply default from
                // old style configuration since its non-null
                for (int i = 0; i < sopListLength; i++)
                {
                    string sop = sopList[i];
                    // Old-style SOP classes get the default transfer syntax only if they are not
                    // already mapped.
                    if (!sopToTransferSyntax.ContainsKey(sop))
                    {
                        sopToTransferSyntax[sop] = defaultTransferSyntax;
                    }
                }
            }
        }

        private string GetTransferSyntaxfor(string sop)
        {
            string transferSyntax = null;
            // TryGetValue leaves transferSyntax null when the key is absent, and the default is
            // then used.
            sopToTransferSyntax.TryGetValue(sop, out transferSyntax);
            if (transferSyntax == null)
            {
                transferSyntax = defaultTransferSyntax;
            }

            return transferSyntax;
        }

        /// <summary>
        /// Throw exception when object is write protected
        /// </summary>
        private void AccessViolation(string operation)
        {
            string theReason = "Cannot " + operation + ": repository configuration and/or media protection set to ReadAllowed=" + readAllowed + " and WriteAllowed=" + writeAllowed + ".";
            Log.LogUserRecoverableError(LogEvent.dicomMedia, theReason);
            FailException exc = new FailException(theReason);
            exc.ErrorCode = 4100;
            exc.AlreadyLogged = true;
            throw exc;
        }
        #endregion

        /// <summary>
        /// Gets a stream for accessing the DICOMDIR file, listeners are resposible 
        /// for closing it.
        /// </summary>
        public virtual IByteInputStream DICOMDIRStream
        {
            get
            {
                // If the current thread is different from the monitor thread we have to wait while dicomdir is 
                // reread.
                if (!Thread.CurrentThread.Equals(dicomDirMonitorThread))
                {
                    lock (readWriteLock)
                    {
                        // Only one Monitor.Wait is done, with no loop, so a thread continues after
                        // the first pulse on readWriteLock.
                        if (dicomDirReloading)
                        {
                            try
                            {
                                Monitor.Wait(readWriteLock);
                            }
                            catch (ThreadInterruptedException)
                            {
                                // Do Nothing
                            }
                        }
                    }
                }
                // The stream is opened lazily and kept open between calls. Callers share this one
                // instance until CloseDICOMDIRStream clears it.
                if (dicomDirByteStream == null)
                {
                    Statistics.CountDicomdirFileOpen();
                    // When the configuration asks for it, the read-only stream is wrapped in a
                    // buffer of DICOMDIR_BUFFER_LENGTH (4096) bytes.
                    if (explBufferToReadDICOMDIR)
                    {
                        dicomDirByteStream = new RandomAccessBufferedByteInputStream((IRandomAccessByteInputStream)((IDICOMStreamInput)dicomConnection).GetByteInputStreamReadOnly(dicomDirName, 0), DICOMDIR_BUFFER_LENGTH);
                    }
                    else
                    {
                        dicomDirByteStream = (IRandomAccessByteInputStream)((IDICOMStreamInput)dicomConnection).GetByteInputStreamReadOnly(dicomDirName, 0);
                    }
                }
                return dicomDirByteStream;
            }
        }

        /// <summary>
        /// Closes the Dicomdir stream.
        /// </summary>
        public virtual void CloseDICOMDIRStream()
        {
            if (dicomDirByteStream != null)
            {
                Log.LogDebug(LogEvent.dicomMedia, "DicomDir being Closed");
                ((IIOControl)dicomDirByteStream).Close();
                dicomDirByteStream = null;
            }
        }

        /// <summary>
        /// Release all the system resources held by this object. This method should be called
        /// when the object is no-longer required to be unreferenced. After a call to this method
        /// has been performed the result of calling any other methods on the instance is undefined.
        /// </summary>
        public virtual void ReleaseResources()
        {
            try
            {
                // Close DICOMDIR
                CloseDICOMDIRStream();
            }
            finally
            {
                // The administration is dropped even if closing the stream throws. After this, no
                // other member is usable.
                dicomAdministration = null;

                // inform the monitor thread that this instance has died/gone
                // we wont release any resources a second time
                if (dicomDirEventHandler != null)
                {
                    // Release runs only once. The handler is pulsed and the release event is set
                    // before disposal, so the monitor wakes and sees resourcesReleased.
                    if (resourcesReleased == false)
                    {
                        resourcesReleased = true;
                        lock (dicomDirEventHandler)
                        {
                            Monitor.PulseAll(dicomDirEventHandler);
                            dicomDirEventHandler.SetEvent(releaseResourceEventIndex);
                            dicomDirEventHandler.Dispose();
                            dicomDirEventHandler = null;
                        }
                    }
                }

                dicomDirMonitorThread = null;
            }
        }

        /// <summary>
        /// Close the instance.
        /// </summary>
        ~DICOMMediaReadWriteController()
        {
            try
            {
                // The finalizer catches only IOExceptions. Other exceptions from ReleaseResources
                // escape the finalizer.
                ReleaseResources();
            }
            catch (IOException exc)
            {
                Log.LogNonRecoverableError(LogEvent.dicomMedia, "DICOMMediaReadWriteController: Problem releasing resources, IOException occured", exc);
            }
        }

        #region IThrottleConnection Members

        /// <summary>
        /// Toggles throttling on or off.
        /// </summary>
        /// <param name="theThrottleType">Read Or Write.</param>
        /// <param name="theThrottleRateInKbps">Throttle rate in Kbps.</param>
        public void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
            ((IThrottleConnection)dicomConnection).Throttle(theThrottleType, theThrottleRateInKbps);
        }

        /// <summary>
        /// Toggles throttling off (default).
        /// </summary>
        public void Unthrottle()
        {
            ((IThrottleConnection)dicomConnection).Unthrottle();
        }

        #endregion

        /// <summary> Rereads the DICOMDIR, whenever another process has updated it. </summary>
        private class DICOMDIRMonitor
        {
            private DICOMMediaReadWriteController readWriteController;
            public DICOMDIRMonitor(DICOMMediaReadWriteController controller)
            {
                readWriteController = controller;
            }
            public virtual void Run()
            {
                // The loop ends once resources are released or StopMonitor has been called. Either
                // condition is only seen after WaitAny returns, so the release event is what wakes
                // a blocked thread.
                while (readWriteController.resourcesReleased == false && readWriteController.dicomdirMonitorStopped == false)
                {
                    //  the stream has to be reopened by the thread that has the lock (this one)
                    // since we releaseresource when the mutex handle is 0 but some filestreams are busy doing the
                    // read. The stream is closed when the dicomdir has been read or if there was an exception
                    // while rereading. Since this is a critical section where all 'read' threads will wait upon, we
                    // close the dicom stream in finally as well.

                    // wait until other process has changed the wall.
                    readWriteController.dicomDirEventHandler.WaitAny();
                    if (readWriteController.resourcesReleased == false && readWriteController.dicomdirMonitorStopped == false)
                    {
                        // another process has changed the dicomdir, lets reaquire it
                        if (readWriteController.dicomDirEventFired == false)
                        {
                            // While this flag is true, the DICOMDIRStream getter on other threads
                            // waits on readWriteLock until the PulseAll below.
                            readWriteController.dicomDirReloading = true;
                            if (LogEvent.dicomdir.isOn)
                            {
                                Log.LogInfo(LogEvent.dicomdir, "Reloading DICOMDIR as it is changed by another process.");
                            }
                            try
                            {
                                readWriteController.ReadDicomDir(readWriteController.dicomDirName);
                                lock (readWriteController.readWriteLock)
                                {
                                    // This releases the threads that are blocked in the
                                    // DICOMDIRStream getter waiting for the reload to finish.
                                    Monitor.PulseAll(readWriteController.readWriteLock);
                                }
                            }
                            catch (Exception exc)
                            {
                                if (LogEvent.dicomdir.isOn)
                                {
                                    Log.LogInfo(LogEvent.dicomdir,
                                                 "Exception in re-read of DICOMDIR!",
                                                 exc);
                                }
                                // maybe should do something, perform rollback
                                // the waiting connections are released in finally

                                if (readWriteController.dicomdirMonitorStopped)
                                {
                                    // stop the monitor thread
                                    readWriteController.dicomDirEventHandler.Dispose();
                                    readWriteController.dicomDirEventHandler = null;
                                    // A failed reread ends the monitor thread only when it was
                                    // stopped. Otherwise changes made by other processes are
                                    // still picked up.
                                    break;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            finally
                            {
                                lock (readWriteController.readWriteLock)
                                {
                                    readWriteController.dicomDirReloading = false;
                                    Monitor.PulseAll(readWriteController.readWriteLock);
                                }
                            }
                        }
                        else
                        {
                            // some other reason to wakeup this thread....
                            lock (readWriteController.dicomDirEventHandler)
                            {
                                try
                                {
                                    readWriteController.dicomDirEventFired = false; // lets make it false since this could be release
                                    if (readWriteController.resourcesReleased == false && readWriteController.dicomDirMonitorPulsed == false)
                                    {
                                        Monitor.Wait(readWriteController.dicomDirEventHandler);
                                    }
                                    readWriteController.dicomDirMonitorPulsed = false;
                                }
                                catch (ThreadInterruptedException) { }
                            }
                        }
                    }
                }
            }
        }
    }
}
