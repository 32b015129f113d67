/*
 * Resolves prefixed ROIDs against a native DICOM media repository connection, wraps the stored
 * objects in persistent decorators, and later gives those decorators full access by fetching the
 * referenced composite and normalizing it through the PMSDICOMCodec. Init must run first: it
 * builds the codec, assigns the configuration (which parses the attribute overruling definitions),
 * and decides whether preloading is possible. Two preload paths share the preloadtasks table of
 * PreloadTask entries. Preload queues whole-file FastFileLoader reads that PreloadCallback
 * decodes. PreloadHeaders only queues composite ROIDs in pendingPreLoadHeaderPoints, and
 * FullAccessObject processes them later in windows, either by opening several streams on an
 * extensible access level or by an asynchronous device fetch followed by loader events. Threads
 * that need a result block on the task's taskLock until a worker marks it completed and pulses;
 * each task is consumed once and then removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Piim;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Base.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Zentevik.EvvaVex.Public.Services.Foundation;
using Zentevik.EvvaVex.Public.Services.MemoryManager;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Types.DataAccess;
using Zentevik.EvvaVex.Public.Utilities.Base.Native;
using Zentevik.MiveLio.DicomFactory;
using BootstrapWall = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {

#region PMSDICOMReadImportController
/// <summary>
/// Acceses Original DICOM Files belonging to PACS Media. 
/// </summary>
/// <remarks>
/// Enabling Machine info  Composite object part of Research Data For DisplayWorkspaces
/// </remarks>
public class PMSDICOMReadImportController : IDICOMPMSController, ISetConnectionUsageContext, IConfiguration, IDataAccess, IPreLoad {
    #region statichelp
    
    /// <summary>
    /// Dictionary handed to DataItemsFactoryUtil.SetAttribute when cheap-level attribute values are
    /// copied onto a composite in OverruleAttributesOnComposite.
    /// </summary>
    private static IDataDictionary piimDicomDictionary = DAIDictionaryUtil.PIIMDICOMDictionary;
    /// <summary>
    /// When true, every frame-style ROID reaching AccessObject is logged and rejected with
    /// FailException instead of being resolved to a child of its image.
    /// </summary>
    private static bool frameAccessByROIDFatal = BootstrapWall.RootGetBoolean("PMSDICOM", "frameAccessByROIDFatal", false);
    /// <summary>
    /// When true, CanPreloadHeaders returns false whatever the broker context or access level is.
    /// </summary>
    private static bool suppressPreLoadingHeaders = BootstrapWall.RootGetBoolean("DICOMMediaDataRepository", "suppressPreLoadingHeaders", false);
    /// <summary>
    /// Width of the window of pending ROIDs processed together by PreloadDAIStar and PreloadEx;
    /// with 10 the window starts 5 entries before the requested ROID where possible.
    /// </summary>
    private static int preloadHeadersBatchSize = BootstrapWall.RootGetInt("DICOMMediaDataRepository", "preloadHeadersBatchSize", 10);
    /// <summary>
    /// Conversion batch size for the blocking loader path in OnFetchProgressChanged; with 5 and 12
    /// loaded composites, ProcessPreLoadTask is started three times with 5, 5 and 2 tasks.
    /// </summary>
    private static int preloadHeadersConvertBatchSize = BootstrapWall.RootGetInt("DICOMMediaDataRepository", "preloadHeadersConvertBatchSize", 5);
    /// <summary>
    /// Read chunk sizes in kilobytes; PreloadHeaders multiplies them by 1024, so 10 becomes 10240
    /// bytes, and decorators of type "CTImage" use the CT value of the next line.
    /// </summary>
    private static int preloadHeadersChunkSize = BootstrapWall.RootGetInt("DICOMMediaDataRepository", "preloadHeadersChunkSize", 10);
    private static int preloadHeadersCTChunkSize = BootstrapWall.RootGetInt("DICOMMediaDataRepository", "preloadHeadersCTChunkSize", 20);
    /// <summary>
    /// Selects between PreloadAsync with per-object progress events and the blocking PreLoad
    /// followed by delegate-driven conversion batches in OnFetchProgressChanged.
    /// </summary>
    private static bool useAsynPreLoad = BootstrapWall.RootGetBoolean("DICOMMediaDataRepository", "useAsyncPreLoad", false);
    /// <summary>
    /// Seconds; FullAccessObject multiplies the value by 1000 for Monitor.Wait, and once it has
    /// elapsed without completion the composite is accessed and normalized synchronously instead.
    /// </summary>
    private static int timeOutForPreLoadHeader = BootstrapWall.RootGetInt("DICOMMediaDataRepository", "TimeOutForPreLoadHeader", 10);
    #endregion statichelp

    #region fastloadersettingsDefinitions
    /// <summary>
    /// Defaults below are overwritten from configuration in SetupPreload; this one selects ushort
    /// instead of byte element arrays for fast-file buffers.
    /// </summary>
    private bool preloadFileUsesUShort = true;
    /// <summary>
    /// Allows the fast-file buffer of a qualifying 512x512 single-frame image to be raised to 512
    /// KB plus alignment.
    /// </summary>
    private bool preloadCTCompressOversize = true;
    /// <summary>
    /// Shared across Preload calls and flipped whenever the second bulk tag is the one that holds
    /// data, so the next node first tries the tag that last succeeded.
    /// </summary>
    private bool bulkTagPollOrderImageFirst = true;
    #endregion

    #region PreloadTask
    /// <summary>
    /// Per-composite preload state shared between the requesting thread and worker threads or
    /// callbacks. taskStarted keeps a batch from being started twice, taskCompleted together with
    /// taskLock signals waiters, and pendingException carries a worker failure back to the consumer
    /// in FullAccessObject.
    /// </summary>
    private sealed class PreloadTask {
        public PreloadTask() {}
        /// <summary>
        /// On the fast-file path this is the home directory prefix plus the composite URI, used as
        /// a file path; on the header path it is the composite ROID itself and also the
        /// preloadtasks key.
        /// </summary>
        internal string refROID;

        /// <summary>
        /// Handle returned by fastloader.SetupRequest; FullAccessObject boosts its priority and
        /// blocks on its wait handle when a fast-file task is still running.
        /// </summary>
        internal IAsyncResult asyncTask;
        /// <summary>
        /// Normalized result list later handed to SetFullAccessVector; written by the worker before
        /// taskCompleted is set.
        /// </summary>
        internal IList normalizedObjects;
        internal Exception pendingException;
        /// <summary>
        /// Buffer allocated from memoryFactory for the file read; PreloadCallback releases its
        /// array after the stream has been decoded.
        /// </summary>
        internal IPrimitiveArray managedMemory;
        internal IPrimitiveArrayFactory memoryFactory;
        internal IDataObject leafNode;
        internal PreloadCallBack callback;
        internal bool callbackViaThreadPool;

        /// <summary>
        /// Byte count handed to OpenMultipleFilesForRead in PreloadEx; PreloadHeaders fills it from
        /// the kilobyte settings.
        /// </summary>
        internal int readChunkSize;
        /// <summary>
        /// PreloadHeaders always sets -1 here; DecodeDuringPreload passes it on to ReadDataObject.
        /// </summary>
        internal int pauseAtTag;
        /// <summary>
        /// Sequential number counted from the table size at creation time; it appears only in log
        /// output.
        /// </summary>
        internal int taskIndex;
        internal bool taskStarted;
        internal bool taskCompleted;
        /// <summary>
        /// Chooses the stream-opening PreloadEx path in FullAccessObject over the device-fetch
        /// path.
        /// </summary>
        internal bool isExtensible;
        /// <summary>
        /// Composite built by CreateCompositeDO from a loaded object's header; ConvertDuringPreLoad
        /// normalizes it.
        /// </summary>
        internal IDataObject compositeDataObject;

        /// <summary>
        /// Monitor used for Wait and PulseAll between FullAccessObject and the worker that
        /// completes or aborts the task.
        /// </summary>
        internal object taskLock = new object();
    }
    #endregion PreloadTask

    #region properties

    /// <summary>
    /// These strings are the keys SubscribeEvents and UnsubscribeEvents switch on, so they must
    /// equal the "Fetch" and "PreLoad" case labels.
    /// </summary>
    private const string fetchAlias = "Fetch";
    private const string preloadAlias = "PreLoad";

    /// <summary>
    /// Split mixed multi-frame series
    /// </summary>
    private bool splitSeriesForMixed;

    /// <summary>
    /// Held so the DeviceAccess getter can read the device home directory whenever it is called.
    /// </summary>
    private IDataObject configurationData;
    private IDataDictionary dorlelioDataDictionary;

    /// <summary>
    /// Native source of all stored objects; the preload code also casts it to
    /// IDICOMMediaDataRepositoryConnection and IDataObjectFactory.
    /// </summary>
    private IDataRepositoryConnection nativeReposConnection;

    /// <summary>
    /// The DataObject representation of native roots...
    /// </summary>
    protected internal IDataObject compositeDataObject;

    /// <summary>
    /// The actual codec
    /// </summary>
    private ICodec dorlelioDicomCodec;

    /// <summary>
    /// Abstract broker
    /// </summary>
    private Broker contextBroker;

    /// <summary>
    /// Some basic/usual settings.
    /// </summary>
    private bool limitedViewOnly;

    /// <summary>
    /// Are we operating in ACP import Context
    /// </summary>
    private bool importContext;

    /// <summary>
    /// Can fast load?
    /// </summary>
    private bool canPreload;

    /// <summary>
    /// Fast file loader used for preloading
    /// </summary>
    private FastFileLoader fastloader;

    /// <summary>
    /// Object allocation per fetch.
    /// </summary>
    private Hashtable preloadtasks;
    /// <summary>
    /// Home directory of the DICOM access level, ending in a backslash; prepended to composite URIs
    /// to form the file paths read by the fast loader, so "root" becomes "root\".
    /// </summary>
    private string preloadRefRoidPrefix;

    /// <summary>
    /// To hold the ROIDS of objects to be preloaded
    /// </summary>
    private ArrayList pendingPreLoadHeaderPoints;
    /// <summary>
    /// FetchID
    /// </summary>
    private int fetchID = 0;
    /// <summary>
    /// PreloadID
    /// </summary>
    private int preloadID = 0;
    /// <summary>
    /// Number of fetchEvent subscribers
    /// </summary>
    private int fetchEventSubscribedCount = 0;
    /// <summary>
    /// Number of Preload subscribers
    /// </summary>
    private int preLoadEventSubscribedCount = 0;
/// <summary>
/// Dicionary of CompositeURIs to Preload Tasks
/// </summary>
    private IDictionary<string, PreloadTask> compositeURIToPreLoadTask;

    /// <summary>
    /// DAIStar Loader Component for PreLoading of composites
    /// </summary>
    private ILoader loader;

    /// <summary>
    /// Created once on first use by the getter below and then reused for fetches, event
    /// subscriptions and composite wrapping.
    /// </summary>
    private IDeviceAccess deviceAccess;
    /// <summary>
    /// The home directory is read from ConfigurationData on every call, but a device is created
    /// only while the field is still null; a factory result of null is logged and raised as
    /// FailException.
    /// </summary>
    private IDeviceAccess DeviceAccess {
        get {
            string daiHomeDir = DAIUtil.GetStringValue(ConfigurationData, (uint) ConfigTag.deviceAccesHomeDir);
            if(deviceAccess == null
                ) {
                deviceAccess = DeviceAccessFactory.CreateStorageDevice(daiHomeDir);
                if(deviceAccess == null) {
                    string errorMessage = "Error while creating DAI Star Device";
                    FailException failexceptionObj = new FailException(errorMessage);
                    Log.LogFailed(LogEvent.unknown, errorMessage, failexceptionObj);
                    throw failexceptionObj;
                }
            }

            return deviceAccess;
        }
    }
    /// <summary>
    /// Never returns null: a missing factory ends in FailException, so callers that create devices
    /// or loaders need no null check on the factory.
    /// </summary>
    private IDeviceAccessFactory DeviceAccessFactory { 
        get {
            IDeviceAccessFactory deviceAccessFactoryObj = Factory.DeviceAccessFactory;
            if(deviceAccessFactoryObj == null) {
                string sErrMsg = "DeviceAccess Factory cannot be null";
                throw new FailException(sErrMsg);
            }
            return deviceAccessFactoryObj;
        } 
    }

    /// <summary>
    /// AsyncFetchIdentifier to Roids dictionary
    /// </summary>
    private IDictionary<int, IList<string>> fetchIDToRoids;

    /// <summary>
    /// Fallback/test mode
    /// </summary>
    private IPrimitiveArrayFactory testFallbackFastLoadMemoryFactory;

    /// <summary>
    /// Read from configuration in SetupPreload; lets frames be treated as preload leaves and
    /// multi-frame images be recursed into.
    /// </summary>
    private bool preloadSupportFrameLevel;

    /// <summary>
    /// Object types to the tags whose values are taken over from the cheap access level
    /// </summary>
    private IDictionary<string, IList<int>> objectTypeToOverrulingTags;
    #endregion PrivateMembers

    #region interfaces

    #region Init

    /// <summary>
    /// The codec is created before ConfigurationData is assigned because the setter forwards the
    /// configuration to the codec. The split flag is set only when the value is present and equal
    /// to "TRUE" ignoring case, and limitedViewOnly is true only for "true" ignoring case, so an
    /// absent value leaves it false.
    /// </summary>
    public virtual void Init(IDataRepository dorlelioLevel, IDataRepositoryConnection dorlelioConnection, IDataDictionary dataDictionary, IDataRepository nativeLevel, IDataRepositoryConnection nativeConnection, IDataObject config) {
        dorlelioDataDictionary = dataDictionary;
        nativeReposConnection = nativeConnection;

        // The cast requires dorlelioLevel to implement IBrokerContext; the broker's ContextName
        // later selects the DORLELIO_DAISTAR_MEDIA preload path.
        contextBroker = Broker.GetBroker(((IBrokerContext) dorlelioLevel).BrokerContext);

        // Stays null when the native connection cannot supply a dictionary, and the codec then
        // receives null.
        IDataDictionary macrodictionary = null;
        if(nativeConnection is IGetDataDictionary) {
            macrodictionary = ((IGetDataDictionary) nativeConnection).Dictionary;
        }

        if(config != null) {
            string sTmp = DAIUtil.GetStringValue(config, (uint) ConfigTag.splitMixedMFSeries);
            if(sTmp != null) {
                splitSeriesForMixed = 
                    String.Compare(sTmp, "TRUE", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
            }

            string limittedViewOnlyConfigString = DAIUtil.GetStringValue(config, (uint) ConfigTag.limitedViewOnly);
            limitedViewOnly = limittedViewOnlyConfigString != null && 
                String.Compare(limittedViewOnlyConfigString, "true", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
        }

        dorlelioDicomCodec = new PMSDICOMCodec(dorlelioDataDictionary, macrodictionary, nativeReposConnection);

        ConfigurationData = config;

        ((PMSDICOMCodec) dorlelioDicomCodec).VerifyComposites = true;

        // give the codec access to further off InParams
        if(dorlelioConnection is IInParamsConfiguration) {
            IDataObject inParamsData = ((IInParamsConfiguration) dorlelioConnection).InParamsData;
            if(inParamsData != null && dorlelioDicomCodec is IInParamsConfiguration) {
                ((IInParamsConfiguration) dorlelioDicomCodec).InParamsData = inParamsData;
            }
        }

        // Preloading needs full views and a media connection whose access level exposes a DICOM
        // home directory, since SetupPreload casts to IDICOMHomeDir to build file paths.
        canPreload = 
            !limitedViewOnly && nativeConnection is IDICOMMediaDataRepositoryConnection 
            && ((IDICOMMediaDataRepositoryConnection) nativeConnection).AccessLevel is IDICOMHomeDir;

    }

    #endregion Init

    #region ACP
    /// <summary>
    /// Besides forwarding to the codec, the flag set here is copied onto every decorator created
    /// afterwards and makes AccessObject work out mixed-series information for series access.
    /// </summary>
    public virtual void SetACPImportContext(IDataRepository targetDataRepository, IDataRepositoryConnection targetDataRepositoryConnection, IDataObject targetConfigData) {
        ((ISetConnectionUsageContext) dorlelioDicomCodec).SetACPImportContext(targetDataRepository, targetDataRepositoryConnection, targetConfigData);
        importContext = true;
    }

    /// <summary>
    /// Only the codec is informed; no local state changes for export.
    /// </summary>
    public virtual void SetACPExportContext(IDataRepository sourceDataRepository, IDataRepositoryConnection sourceDataRepositoryConnection, IDataObject sourceConfigData) {
        ((ISetConnectionUsageContext) dorlelioDicomCodec).SetACPExportContext(sourceDataRepository, sourceDataRepositoryConnection, sourceConfigData);
    }

    public virtual bool TransferInProgress {
        // Write-only and forwarded unchanged to the codec.
        set {
            ((ISetConnectionUsageContext) dorlelioDicomCodec).TransferInProgress = value;
        }
    }
    #endregion ACP
    #region IDICOMPMSController

    /// <summary>
    /// Set the config data of the corresponding repository...
    /// </summary>
    /// <exception cref="FailException"><c>FailException</c>.</exception>
    public virtual IDataObject ConfigurationData { 
        get {
            return configurationData;
        }
        set { 
            // Stores the value first, then forwards it to the codec, then parses the optional
            // overruling definitions into objectTypeToOverrulingTags.
            configurationData = value; 

            // propagate the config data to the underlying codec
            IConfiguration codecConfigurable = dorlelioDicomCodec as IConfiguration;
            if(codecConfigurable != null) {
                codecConfigurable.ConfigurationData = configurationData;
            }
            if(configurationData != null) {
                // When the overruling section is absent the existing map is kept as it is, so a
                // second assignment only adds or replaces entries.
                IDataObject attributeOverrulingConfigData = (IDataObject)ConfigUtil.GetConfigAttributeValue(configurationData, (uint) ConfigTag.attributeOverrulingConfigData, false);
                if (attributeOverrulingConfigData != null) {
                    //IndexArray configData should not be null or empty
                    IDataObjectArray attributeOverruledDefinitions = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(attributeOverrulingConfigData, (uint) ConfigTag.attributeOverrulingDefinitions, false);
                    // An absent or empty definitions array leaves the map untouched.
                    if (attributeOverruledDefinitions != null && attributeOverruledDefinitions.NrOfElements > 0) {
                        if (objectTypeToOverrulingTags == null) 
                            objectTypeToOverrulingTags = new Dictionary<string, IList<int>>();
                        
                        if (attributeOverruledDefinitions != null && attributeOverruledDefinitions.NrOfElements > 0) {
                            
                            for(int i=0; i< attributeOverruledDefinitions.NrOfElements; i++) {

                                // Null array elements are skipped without error.
                                IDataObject OverruleData = attributeOverruledDefinitions[i];
                                if(OverruleData != null) {
                                    string RepType = DAIUtil.GetStringValue(OverruleData, (uint) ConfigTag.RepositoryType);
                                    //RepType is mandatory
                                    if (string.IsNullOrEmpty(RepType)) {
                                        string sErrMsg = "Invalid Configuration: Missing mandatory attribute \"RepositoryType\" in AttributeOverrulingDefinition";
                                        Log.LogFailed(LogEvent.unknown, sErrMsg);
                                        throw new FailException(sErrMsg);
                                    }

                                    IList<int> attributesToBeOverruled = DAIUtil.GetInt32ArrayValue(OverruleData, (uint) ConfigTag.indexedAttributes);
                                     //TAGS list mandatory
                                    if (attributesToBeOverruled == null || attributesToBeOverruled.Count == 0) {
                                        string sErrMsg = "Invalid Configuration: Missing mandatoryattribute \"IndexedAttributes\"in AttributeOverrulingDefinition";
                                        Log.LogFailed(LogEvent.unknown, sErrMsg);
                                        throw new FailException(sErrMsg);
                                    }
                                    // Keys are upper-cased to match the lookup on the upper-cased
                                    // leaf type, so "CTImage" is stored as "CTIMAGE"; a repeated
                                    // type keeps the last definition.
                                    objectTypeToOverrulingTags[RepType.ToUpper()] = attributesToBeOverruled;
                                }
                            }
                        }
                        else {
                            string sErrMsg = "Invalid Configuration:Attribute Overruling Definitions must not be null or empty array";
                            Log.LogFailed(LogEvent.unknown, sErrMsg);
                            throw new FailException(sErrMsg);
                        }
                    }
                }
            }
        } 
    }

    /// <summary>
    /// Access by ROID...
    /// </summary>
    public virtual IPersistentDataObject AccessObject(string roid) {
        // Spectroscopy frame and voxel ROIDs are refused by a case-insensitive prefix test before
        // any lookup.
        if(roid != null && roid.ToUpper().StartsWith("SPECTROSCOPYFRAME") || roid.ToUpper().StartsWith("VOXEL")) {
            string sErrMsg = "SpectroscopyFrame or Voxel access by ROID not allowed";
            throw new FailException(sErrMsg);
        }

        // special frame handling. Allow roids like 'frame+1+image+1.2.3.4.0' - the image is accessed
        // and the requested frame is taken from its children
        if(roid != null && roid.ToUpper().StartsWith("FRAME")) {
            // A frame ROID carries the 1-based frame number between the first two '+' signs;
            // "FRAME+2+1.2.3" yields frame 2 and the image ROID "IMAGE+1.2.3".
            int frameStart = roid.IndexOf("+");
            if(frameStart >= 0) {
                roid = roid.Substring(frameStart + 1);
                frameStart = roid.IndexOf("+");
                if(frameStart >= 0) {
                    string numberOfFrame = roid.Substring(0, frameStart);
                    // A non-numeric frame part ends in a FormatException from Int32.Parse.
                    int framenumber = Int32.Parse(numberOfFrame, System.Globalization.CultureInfo.InvariantCulture);

                    if(LogEvent.frameAccess.isOn) {
                        Log.LogInfo(LogEvent.frameAccess, "Frame access by ROID on frame " + framenumber);
                    }

                    if(frameAccessByROIDFatal) {
                        string sErrMsg = "Frame access by ROID set to Fatal (testmode)";
                        Log.LogWarning(LogEvent.frameAccess, sErrMsg);
                        throw new FailException(sErrMsg);
                    }

                    // remove frame stuff and access the image
                    roid = roid.Substring(frameStart + 1);
                    roid = "IMAGE+" + roid;
                    // The recursive call resolves the image like any other ROID, and Load fills
                    // its children so the frames can be indexed.
                    IPersistentDataObject imageDO = AccessObject(roid);

                    // load the image memory if not yet done
                    imageDO.Load();

                    // HACK: Attention: this mechanism won't work for getFrame requests
                    // wether he image is part of a Multi-frame or not...
                    // so how do we access frame 17 in the case of getFrame???

                    // determine if the actually DO has the requested number of frames
                    IList frames = ((IHierarchicalDataObject) imageDO).Children;
                    int numberOfFrames = frames.Count;
                    // Frame 3 of a five-frame image returns Children[2]; a frame number above the
                    // child count fails with FailException.
                    if(numberOfFrames >= framenumber) {
                        IDataObject returnDO = (IDataObject) frames[framenumber - 1];
                        return (IPersistentDataObject) returnDO; // already filled
                    }
                    else {
                        throw new FailException("Cannot access frame:" + framenumber 
                            + " nrOfFrames:" + numberOfFrames);
                    }
                }
            }
        }

        // remove type info
        string nativeRoid = GetNativeRoid(roid);
        if(nativeRoid == null) {
            throw new NotPresentException("'" 
                + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) 
                + "' is not a valid roid.");
        }

        // Check if there is a series level access for the composite level access, if so then
        // remove the series level portion
        string prefix = GetDorlelioPrefix(roid);
        if(prefix != null && String.Compare(prefix, "Examination", true, System.Globalization.CultureInfo.InvariantCulture) == 0) {
            nativeRoid = GetActualNativeROID(nativeRoid);
        }

        string suggestedSOPInstanceID = null;
        bool seriesLevelAccess = false;
        // For series access, "1.2.3@@4.5.6" gives the suggested SOP instance UID "4.5.6" from
        // after the last "@@" and the native ROID "1.2.3" from before the first one.
        if(prefix != null && String.Compare(prefix, "Series", true, System.Globalization.CultureInfo.InvariantCulture) == 0) { 
            //mixed series case, see if the SOPInstanceID is present in the roid, if it is present, then take it 
            //out before using the roid to AccessCompositeObject.
            //The SOPInstanceID used as suggested UID for the next SOPInstance coming with ImplicitPMSUID
            if(nativeRoid.LastIndexOf("@@") != -1) {
                suggestedSOPInstanceID = nativeRoid.Substring(nativeRoid.LastIndexOf("@@") + "@@".Length);
            } 
            nativeRoid = GetActualNativeROID(nativeRoid);
            seriesLevelAccess = true;
        }

        PMSDICOMPersistentDataObjectDecorator answerDO = null;
        // The study UIDs follow the last '>' separated by backslashes; "x<STUDY>1.2\3.4" queries
        // "x<STUDY>1.2" and "x<STUDY>3.4". The first stored study is wrapped twice: once as the
        // Patient-typed parent and once as a child, and every study decorator is attached beneath
        // that parent.
        if(prefix != null && String.Compare(prefix, "Patient", true, System.Globalization.CultureInfo.InvariantCulture) == 0 && nativeRoid.IndexOf("<STUDY>") != -1) {
            // Special case for patient: Because of splitting, is not know 
            // where the studies of the patient are, 
            // so we need to extract the association-roid
            // and query with all possible studies. 
            // We should have only one valid choice within the media 

            string studiesUID = nativeRoid.Substring(nativeRoid.LastIndexOf('>') + 1);
            string studyRoid = nativeRoid.Substring(0, nativeRoid.LastIndexOf('>') + 1);

            string[] uids = studiesUID.Split(new char[] {'\\'});
            if(uids.Length >= 1) {
                for (int i = 0; i < uids.Length; i++) {
                    IPersistentDataObject storedDO = nativeReposConnection.AccessObject(studyRoid + uids[i]);
                    PMSDICOMPersistentDataObjectDecorator tmpDO = CreatePerDataObjectDecorator(storedDO);
                    if(answerDO == null) {
                        answerDO = CreatePerDataObjectDecorator(storedDO);
                        answerDO.Type = "Patient";
                    }
                    answerDO.AddChild(tmpDO);
                    tmpDO.Parent = answerDO;
                }
            }
        }
        else {
            // Every other prefix resolves to exactly one stored object.
            IPersistentDataObject storedDO = nativeReposConnection.AccessObject(nativeRoid);
            answerDO = CreatePerDataObjectDecorator(storedDO);
            if(seriesLevelAccess) {
                // The suggested UID goes onto the stored native object rather than the decorator,
                // so it is present when that object is read later.
                if(suggestedSOPInstanceID != null) {
                    DAIUtil.SetStringValue(storedDO, (uint) ImplicitDORLELIOAttribute.SuggestedSOPInstanceUID, suggestedSOPInstanceID);
                }
                // Mixed-series detection runs on the study that is the parent of the stored
                // series, and only in ACP import context.
                if(importContext) {
                    IHierarchicalDataObject storedDOStudy = ((IHierarchicalDataObject) storedDO).Parent;
                    answerDO.IsMixedSeries = 
                        DICOMUtils.HasMixedSeries(storedDOStudy, true, true);
                }
            }

            // For these leaf prefixes the stored object is expected to have a series parent and a
            // study grandparent, and the study's SOP class information is refreshed before the
            // decorator is returned.
            if(prefix != null 
                && (
                    String.Compare(prefix, "Image", true, System.Globalization.CultureInfo.InvariantCulture) == 0 
                    || String.Compare(prefix, "RawData", true, System.Globalization.CultureInfo.InvariantCulture) == 0 
                    || String.Compare(prefix, "EncapsulatedPdf", true, System.Globalization.CultureInfo.InvariantCulture) == 0 
                    || String.Compare(prefix, "EmbeddedDocument", true, System.Globalization.CultureInfo.InvariantCulture) == 0 
                    || String.Compare(prefix, "VolumeSet", true, System.Globalization.CultureInfo.InvariantCulture) == 0 || String.Compare(prefix, "SpatialRegistration", true, System.Globalization.CultureInfo.InvariantCulture) == 0)) {
                // Request by roid : background operation on sopClass information in Study
                IHierarchicalDataObject storedDOSeries = ((IHierarchicalDataObject) storedDO).Parent;   // this 'decorator' is created now, not
                // when character-by-character decorating the roid string above - this
                // is required to hold the 'DICOMUtils.UpdateSopClassesInStudy' to the
                // terminal (decorated) instances below. So decisions are based on
                // REAL data.
                IHierarchicalDataObject storedDOStudy = storedDOSeries.Parent;
                DICOMUtils.UpdateSopClassesInStudy(storedDOStudy);
            }
        }

        // Decorate as in PMSDICOMHierarchicalDataObjectDecorator
        // Return the Examination as type so that it works for
        // Proscriptions and Session material
        if(prefix != null && String.Compare(prefix, "Examination", true, System.Globalization.CultureInfo.InvariantCulture) == 0) {
            IList children = answerDO.GetChildren();
            if(children != null && children.Count > 0) {
                answerDO = ((PMSDICOMPersistentDataObjectDecorator) children[0]);
            }
            else {
                throw new FailException("No examination found for '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "'.");
            }
        }

        // Counted by the type of the returned decorator, which for Examination access is the
        // substituted child.
        Statistics.CountAccessByRoid(answerDO.Type);
        return answerDO;
    }

    public virtual IList AccessObjects(IList roidCltn) {
        // Resolved one after another in input order; each element is cast to string, and the first
        // failing ROID ends the whole call with its exception.
        int nrOfROID = roidCltn.Count;
        OrderedCollection idoCltn = new OrderedCollection(nrOfROID);
        for(int i = 0; i < nrOfROID; i++) {
            IPersistentDataObject tmp = AccessObject((string) roidCltn[i]);
            idoCltn.Add(tmp);
        }

        return idoCltn;
    }
    #endregion IDICOMPMSController

    #region IPreLoad

    public virtual void Preload(IDataObject preloadPoint, IPrimitiveArrayFactory memoryFactory) {
        // Forwards with no callback and inline callback mode.
        Preload(preloadPoint, memoryFactory, null, false);
    }

    public virtual void Preload(IDataObject preloadPoint, IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool) {
        // SetupPreload runs only once; it must come first because it creates fastloader and the
        // fallback memory factory used just below.
        SetupPreload();

        // The fallback stays null unless testFallbackFastLoadBulkBudgetID is configured; with a
        // null factory the private Preload registers requests without a preallocated buffer.
        if(memoryFactory == null) {
            // this cannot work productively since supplied buffers will be passed along to
            // decoder modules. At some point, ... they may need them pinned...
            memoryFactory = testFallbackFastLoadMemoryFactory;
        }

        // The 'as' cast turns anything that is not a hierarchical decorator into null, which the
        // private Preload ignores.
        Preload(preloadPoint as PMSDICOMHierarchicalDataObjectDecorator, memoryFactory, callback, callbackViaThreadPool);

        // Requests are only queued by the private Preload; this releases them to the loader once
        // all are registered.
        fastloader.RequestsGo();
    }

    public virtual void Preload(IList preloadPoints, IPrimitiveArrayFactory memoryFactory) {
        Preload(preloadPoints, memoryFactory, null, false);
    }

    public virtual void Preload(IList preloadPoints, IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool) {
        // Same set-up and fallback rules as the single-point overload; all points are queued
        // before a single RequestsGo.
        SetupPreload();

        if(memoryFactory == null) {
            memoryFactory = testFallbackFastLoadMemoryFactory;
        }

        foreach(object preloadPoint in preloadPoints) {
            Preload(preloadPoint as PMSDICOMHierarchicalDataObjectDecorator, memoryFactory, callback, callbackViaThreadPool);
        }

        fastloader.RequestsGo();
    }

    /// <summary>
    /// Only the cine and volume strategies change the loader; any other value just ensures
    /// SetupPreload has run.
    /// </summary>
    public virtual void SetPreloadStrategy(int strategy) {
        SetupPreload();

        Wall rootWall = BootstrapWall.RootGetWall("DICOMMediaDataRepository");
        if(strategy == PreloadStrategy.preloadstrategyCine) {
            Wall cineWall = null;
            // cineWall stays null when the root wall is missing and is still passed to Wall.GetInt
            // together with the default.
            if(rootWall != null) {
                cineWall = rootWall.GetWall("cineStrategy");
            }

            fastloader.CineStartup = true;
            fastloader.NrActiveLowWaterMark = Wall.GetInt(cineWall, "nrActiveLowWaterMark", 10);
            fastloader.NrActiveHighWaterMark = Wall.GetInt(cineWall, "nrActiveHighWaterMark", 20);
            // Megabyte settings become byte counts: 100 gives 104857600; the cast to long before
            // multiplying keeps values above 2047 MB from overflowing int.
            fastloader.SizeActiveLowWaterMark = (long) Wall.GetInt(cineWall, "sizeActiveLowWaterMarkMB", 100) * 1024 * 1024;
            fastloader.SizeActiveHighWaterMark = (long) Wall.GetInt(cineWall, "sizeActiveHighWaterMarkMB", 200) * 1024 * 1024;
        }
        else if(strategy == PreloadStrategy.preloadstrategyVolume) {
            Wall volume = null;
            if(rootWall != null) {
                volume = rootWall.GetWall("volumeStrategy");
            }

            // Volume loading uses far higher count watermarks than cine by default (100 and 400
            // against 10 and 20) and turns CineStartup off.
            fastloader.CineStartup = false;
            fastloader.NrActiveLowWaterMark = Wall.GetInt(volume, "nrActiveLowWaterMark", 100);
            fastloader.NrActiveHighWaterMark = Wall.GetInt(volume, "nrActiveHighWaterMark", 400);
            fastloader.SizeActiveLowWaterMark = (long) Wall.GetInt(volume, "sizeActiveLowWaterMarkMB", 100) * 1024 * 1024;
            fastloader.SizeActiveHighWaterMark = (long) Wall.GetInt(volume, "sizeActiveHighWaterMarkMB", 200) * 1024 * 1024;
        }
    }

    /// <summary>
    /// Fixed in Init from limitedViewOnly and the type of the native access level.
    /// </summary>
    public virtual bool CanPreload { get { return canPreload; } }
    #endregion IPreLoad
    #endregion interfaces

    #region IPreloadHeaders
        
    /// <summary>
    /// Registers header preload tasks but starts no I/O; FullAccessObject later starts the window
    /// around the composite it needs. Every non-null element is cast directly to a hierarchical
    /// decorator; elements with full access already, without IRefObjectROID, or whose composite
    /// ROID already has a task are skipped.
    /// </summary>
    public virtual void PreloadHeaders(IList preloadPoints) {
        
        if(preloadPoints != null && preloadPoints.Count > 0) {
            Log.LogDebug(LogEvent.preLoadHeader, "PreloadHeaders::PreloadHeaders being called --- Count:" + preloadPoints.Count);
            bool bExtensible = false;
            // Extensibility is determined once for the whole batch and stored on each task, where
            // it selects PreloadEx over PreloadDAIStar.
            IDICOMMediaDataRepositoryConnection repConnection = nativeReposConnection as IDICOMMediaDataRepositoryConnection;
            if(repConnection != null) {

                IDICOMExtensible extensibleRep = ((IDICOMMediaDataRepositoryConnection) nativeReposConnection).AccessLevel as IDICOMExtensible;
                bExtensible = extensibleRep != null && extensibleRep.IsExtensibleRep;
            }

            ArrayList refROIDs = new ArrayList();
            if(preloadtasks == null) {
                preloadtasks = new Hashtable(1000);
            }
            // New tasks are numbered on from the current table size; with 3 existing tasks the
            // next ones get 3, 4 and so on.
            int currentPreloadTaskIndex = preloadtasks.Count;
            for(int i=0;i<preloadPoints.Count;i++) {
                PMSDICOMHierarchicalDataObjectDecorator pointDecorator = (PMSDICOMHierarchicalDataObjectDecorator) preloadPoints[i];

                if(pointDecorator != null) {
                    if(!pointDecorator.FullAccessAlreadyAvailable) {
                        IRefObjectROID pointIRefObjectId = pointDecorator.Delegator as IRefObjectROID;
                        if(pointIRefObjectId != null) {
                            string refROID = pointIRefObjectId.RefObjectROID;
                            if(!preloadtasks.ContainsKey(refROID)) {
                                refROIDs.Add(refROID);

                                PreloadTask task = new PreloadTask();
                                task.refROID = refROID;
                                task.leafNode = (IDataObject)preloadPoints[i];
                                task.isExtensible = bExtensible;
                                task.taskIndex = currentPreloadTaskIndex;
                                task.pauseAtTag = -1;
                                // Exact, case-sensitive type match; with the default 20 the CT
                                // chunk is 20480 bytes, other types 10240.
                                if(pointDecorator.Type == "CTImage") {
                                    task.readChunkSize = preloadHeadersCTChunkSize * 1024;//preLoadHeadersCTChunkSizeInKB in KB;
                                }
                                else {
                                    task.readChunkSize = preloadHeadersChunkSize * 1024; // convert from KB 
                                }

                                // Locked because fetch and preload event handlers read the table
                                // from other threads under the same lock.
                                lock(preloadtasks) {
                                    preloadtasks[refROID] = task;
                                }
                                currentPreloadTaskIndex++;
                            }
                        }
                    }
                    else {
                        Log.LogDebug(LogEvent.preLoadHeader, "Preload requested on FullAccessObject Ignoring the ROID :" + ((IRefObjectROID) pointDecorator.Delegator).RefObjectROID);
                    }
                }
                
            }
            
            if(refROIDs.Count > 0) {
                
                // Only newly created tasks are appended, so each composite ROID appears at most
                // once per registration, in the caller's order, which the window calculation
                // relies on.
                if(pendingPreLoadHeaderPoints == null)
                    pendingPreLoadHeaderPoints = new ArrayList();
                
                // PreloadTasks need to be processed in the order passed by server.
                pendingPreLoadHeaderPoints.AddRange(refROIDs); 

                if(LogEvent.preLoadHeader.IsOn) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{" + System.Environment.NewLine);
                    foreach(string roid in refROIDs) {
                        sb.Append(roid  + System.Environment.NewLine +",");
                    }
                    sb.Append(System.Environment.NewLine + "}");
                    Log.LogInfo(LogEvent.preLoadHeader, " PreLoad Tasks added for RefROIDS " + sb.ToString()); 
                }
            }
        }
        else {
            Log.LogDebug(LogEvent.preLoadHeader, "PreloadHeaders::PreloadHeaders being called --- Count: 0");
        }
        // Logs the backlog of pending ROIDs after this call, whether or not anything was added.
        int count = 0;
        if(pendingPreLoadHeaderPoints != null && pendingPreLoadHeaderPoints.Count > 0)
        {
            count = pendingPreLoadHeaderPoints.Count;
        }
        Log.LogDebug(LogEvent.preLoadHeader, "PreLoadHeaders:: No. of pending preload tasks --- " +count );
    }

    public virtual bool CanPreloadHeaders {
        get {
            bool result = false;
            // Header preloading is reported as available when not suppressed and either the broker
            // context name matches exactly or the native access level is an IDICOMExtensible that
            // says it is extensible.
            if(!suppressPreLoadingHeaders) {
                Log.LogDebug(LogEvent.preLoadHeader, "Performing CanPreLoadHeaders check");
                IDICOMMediaDataRepositoryConnection repConnection = nativeReposConnection as IDICOMMediaDataRepositoryConnection;
            
                // Header preloading is offered for the DORLELIO_DAISTAR_MEDIA broker context, or
                // otherwise when the native access level reports itself as extensible.
                result = contextBroker.ContextName == "DORLELIO_DAISTAR_MEDIA";
            
                if(!result && repConnection != null) {
                    IDICOMExtensible extensibleRep = ((IDICOMMediaDataRepositoryConnection) nativeReposConnection).AccessLevel as IDICOMExtensible;
                    result = extensibleRep != null && extensibleRep.IsExtensibleRep;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Completes full access for a decorator by taking a normalized vector either from a preload
    /// task or from a synchronous composite access, then passing it to the terminal decorator of
    /// the LinkDown chain.
    /// </summary>
    public virtual void FullAccessObject(PMSDICOMHierarchicalDataObjectDecorator decorator) {
        HighPerformanceTimer fullAccessTimer = null; 
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            fullAccessTimer = new HighPerformanceTimer();
            fullAccessTimer.Start();
        }

        string logroid = ((IPersistentDataObject) decorator.Delegator).ROID;
        PMSDICOMHierarchicalDataObjectDecorator leaf;
        PMSDICOMHierarchicalDataObjectDecorator next = decorator;
        // The do-while always assigns leaf at least once, so a decorator without LinkDown is its
        // own leaf.
        do {
            // simple: go the down-link until the end and remember the terminal
            // single element...
            leaf = next;
            next = next.LinkDown;
        }
        while(next != null);

        // ASSERT the verified expression including the reference to the 'leaf'
        // node...
        string compositeURI = ((IRefObjectROID) leaf.Delegator).RefObjectROID;
        // A FOREIGN leaf without a composite ROID returns silently without full access; any other
        // type without one is an error.
        if(compositeURI == null) {
            if(leaf.Type == "FOREIGN") {
                if(LogEvent.decorater.isOn) {
                    Log.LogInfo(LogEvent.decorater, "No full access possible for FOREIGN: Cannot determine composite's roid for '" 
                        + PatientAnonymization.AnonymizePatientInfoForDeployment(logroid) + "'");
                }
                return;
            }
            throw new FailException("Cannot determine composite's roid for '"
                + PatientAnonymization.AnonymizePatientInfoForDeployment(logroid) + "'");
        }
        IList normalized;
        PreloadTask task = null;
        if(preloadtasks != null) {
            task = (PreloadTask) preloadtasks[compositeURI];
        }
        
        if(task != null) {
            Log.LogDebug(LogEvent.preLoadHeader, "FullAccessObject , PreLoadHeader:: requested ROID is subjected for PreLoad , ROID:" + logroid + " ; URI:"  + compositeURI);
            // Extensible tasks start the whole window through PreloadEx unless an earlier window
            // already covered this composite, and are then waited for without a timeout.
            if(task.isExtensible) {
                if(!task.taskStarted) {
                    PreloadEx(task);
                }

                if(!task.taskCompleted) {
                    // wait!
                    lock(task.taskLock) {
                        // The loop re-checks the flag after each wake-up, so only a pulse that
                        // comes with taskCompleted set ends the wait.
                        while(!task.taskCompleted) {
                            Monitor.Wait(task.taskLock);
                        }
                    }
                }
            }
            else if(contextBroker.ContextName == "DORLELIO_DAISTAR_MEDIA") {
               
                // taskStarted is already true when a window requested for another composite
                // included this one; then the thread only waits.
                if(!task.taskStarted) {
                    Log.LogDebug(LogEvent.preLoadHeader, "FullAccessObject:: Initiating PreLoadheader for URI" + compositeURI);
                    PreloadDAIStar(task);
                }
                if(!task.taskCompleted) {
                    lock(task.taskLock) {
                        Log.LogDebug(LogEvent.preLoadHeader, "FullAccessObject:: Waiting for PreLoadheader to complete for URI" + compositeURI);
                        HighPerformanceTimer preloadTimer = null;
                        if(LogEvent.dorlelioPerformanceTimer.isOn) {
                            preloadTimer = new HighPerformanceTimer();
                            preloadTimer.Start();
                        }

                        // timed pulse..
                        Monitor.Wait(task.taskLock, timeOutForPreLoadHeader * 1000 /* in milliseconds */);
                        if(LogEvent.dorlelioPerformanceTimer.isOn) {
                            preloadTimer.Stop();
                            Log.LogInfo(LogEvent.dorlelioPerformanceTimer, "Perf Log::Time Spent in waiting for PreLoad Task  to complete for ROID: " + compositeURI + " is " + preloadTimer.RunningMilli + " ms");
                        }      
                        
                        
                        // After the timeout the composite is read and normalized on this thread,
                        // and the task is marked completed so the code below uses that result.
                        if(!task.taskCompleted) {
                            // on timeout : Call the method again for proper normalization on the leaf decorator!
                            // Note that taskCompleted = true could come immediately
                            Log.LogDebug(LogEvent.preLoadHeader, "FullAccessObject:: Time out occured while waiting for PreLoad to complete URI: "
                                + task.refROID);
                            task.normalizedObjects = AccessCompositeNNormalize(decorator, leaf);
                            task.taskCompleted = true;
                        }
                    }
                }
            }
            else if(task.asyncTask != null && !task.asyncTask.IsCompleted) {
                fastloader.BoostPriority(task.asyncTask);
                task.asyncTask.AsyncWaitHandle.WaitOne();
            }

            Log.LogDebug(LogEvent.preLoadHeader, "Removing URI From Task " + task.refROID);
            // preloads are RETRIEVED once and REMOVED afterwards.
            preloadtasks.Remove(compositeURI);

            // A failure recorded by a worker or by an abort surfaces here on the caller's thread
            // instead of a result.
            if(task.pendingException != null) {
                throw task.pendingException;
            }
            normalized = task.normalizedObjects;
        }
        else {
            normalized = AccessCompositeNNormalize(decorator, leaf);
        }

        // assemble full object structures here completely
        HighPerformanceTimer setFullAccessTimer = null;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            setFullAccessTimer = new HighPerformanceTimer();
            setFullAccessTimer.Start();
        }

        // From returned DOs construct the tree and pass too it....
        int vectorkind = 0;
        // The vector kind describes the result shape: 0 when the first element is not an
        // ArrayList, 1 when only the first is, 2 when the first two are.
        if(normalized[0] is ArrayList) {
            if(normalized[1] is ArrayList) {
                vectorkind = 2;
            }
            else {
                vectorkind = 1;
            }
        }

        leaf.SetFullAccessVector(normalized, vectorkind);
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            setFullAccessTimer.Stop();
            Log.LogInfo(LogEvent.dorlelioPerformanceTimer, "Perf Log:: Time taken For Setting up Full Access Vector for ROID" + logroid + " is :" + setFullAccessTimer.RunningMilli + " ms");
            fullAccessTimer.Stop();
            Log.LogDebug(LogEvent.dorlelioPerformanceTimer, "Perf Log:: Time taken For FullAccess of an Object with ROID" + logroid + " is :" + fullAccessTimer.RunningMilli + " ms");
        }
    }
    #endregion

    #region PrivateMethods

    /// <summary>
    /// Synchronous path used when no preload task exists and after a header preload timeout: counts
    /// the access, reads the composite named by the leaf's RefObjectROID from the native
    /// connection, applies the configured cheap-level attribute overrides, and normalizes.
    /// </summary>
    private IList AccessCompositeNNormalize(PMSDICOMHierarchicalDataObjectDecorator decorator, PMSDICOMHierarchicalDataObjectDecorator leaf) {
        string roid = ((IPersistentDataObject) decorator.Delegator).ROID;
        string compositeURI = ((IRefObjectROID) leaf.Delegator).RefObjectROID;

        HighPerformanceTimer accessCompositeTimer = null;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            accessCompositeTimer = new HighPerformanceTimer();
            accessCompositeTimer.Start();
        }


        Statistics.CountFullAccess(decorator.Type);
        IPersistentDataObject composite = nativeReposConnection.AccessObject(compositeURI);

        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            accessCompositeTimer.Stop();
            Log.LogDebug(LogEvent.dorlelioPerformanceTimer, "PerfLog:: Time taken to accessObject from Native Level for ROID:" + roid + " is:" + accessCompositeTimer.RunningMilli + " ms");
        }

        // Overrides are applied before normalization so the normalized objects already carry the
        // cheap-level values.
        OverruleAttributesOnComposite(composite, leaf);

        //Normalize the composite dataobject.
        HighPerformanceTimer normalizeTimer = null;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            normalizeTimer = new HighPerformanceTimer();
            normalizeTimer.Start();
        }
        IList normalized = NormalizeTheComposite(composite);
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            normalizeTimer.Stop();
            Log.LogInfo(LogEvent.dorlelioPerformanceTimer, "PerLog:: Time taken to normalize Composite with ROID :" + roid + " is :" + normalizeTimer.RunningMilli + " ms");
        }

        return normalized;
    }

	/// <summary>
	/// Overrules attribute value in composite with attribute value from cheap access level
	/// Required for stage framework to set Composite object(Research data) with attributes : MachineName and MachineIdentifier
	/// </summary>
	/// <param name="composite">inst of IDataObject</param>
	/// <param name="leafDecorator">inst of PMSDICOMHierarchicalDataObjectDecorator </param>
    private void OverruleAttributesOnComposite(IDataObject composite, PMSDICOMHierarchicalDataObjectDecorator leafDecorator) {
        HighPerformanceTimer overruleTimer = null;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            overruleTimer = new HighPerformanceTimer();
            overruleTimer.Start();
        }
        // Without configured definitions only the timing is logged.
        if  (objectTypeToOverrulingTags != null && objectTypeToOverrulingTags.Count > 0) {
            IList<int> attributesToBeOverruled = null;
            string objectType = leafDecorator.Type;
            // The leaf's type is upper-cased to match the keys stored by the ConfigurationData
            // setter.
            if (objectTypeToOverrulingTags.TryGetValue(objectType.ToUpper(), out attributesToBeOverruled) ) {
                if(LogEvent.repositoryConnection.isOn) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("{");
                    foreach(int i in attributesToBeOverruled) {
                        sb.Append(Tag.ToString((uint)i)+",");
                    }
                    sb.Append("}");
                    Log.LogInfo(LogEvent.repositoryConnection, "Overruling Attributes for ObjectType:"+objectType+ "Attribute to be Overruled:" + sb.ToString());
                }


                foreach(int tag in attributesToBeOverruled) {
                    // A configured tag is copied only when the leaf lists it among its cheap tags;
                    // tags not listed are skipped without a log, listed tags whose attribute is
                    // null are logged.
                    if(ContainsTag((uint) tag, leafDecorator.AttributeTagsCheap)) {
                        IDataAttribute dataAttribute = leafDecorator.GetAttribute((uint) tag);
                        if(dataAttribute != null) {
                            // Both representations and the value of the cheap attribute are
                            // written onto the composite through its write access.
                            IDataObjectWriteAccess dataObject = composite as IDataObjectWriteAccess;
                            DataItemsFactoryUtil.SetAttribute(dataObject, (uint) tag, 
                                dataAttribute.DORLELIORepresentation, dataAttribute.DICOMRepresentation, dataAttribute.Value, 
                                null, piimDicomDictionary);
                        }
                        else {
                            string info = string.Format(" Cannot overwrite attribute in Composite with attribute in Cheap Access for TAG:{0}, Reason:: attribute not present in Cheap Access", Tag.ToString((uint) tag));
                            Log.LogInfo( LogEvent.unknown, info );
                        } 
                    }

                }
            }
        }
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            overruleTimer.Stop();
            string refRoid = ((IRefObjectROID) leafDecorator.Delegator).RefObjectROID;
            Log.LogDebug(LogEvent.dorlelioPerformanceTimer , "PerLog:: Time taken for attributeOverruling for ROID:" + refRoid + " is :" + overruleTimer.RunningMilli + " ms");
        }
    }

    /// <summary>
    /// Linear scan of the tag array; a null array counts as not containing the tag.
    /// </summary>
    private bool ContainsTag(uint tag, uint[] tagsList) {
        bool tagExists = false;
        if(tagsList != null) {
            foreach(uint value in tagsList) {
                if(tag == value) {
                    tagExists = true;
                    break;
                }
            }
        }
        return tagExists;
    }

    /// <summary>
    /// Converts a composite through the codec; a null or empty result becomes a FailException, so
    /// callers can rely on at least one element. On any failure a composite with lazy bulk data has
    /// it closed before the exception is rethrown; on success it stays open.
    /// </summary>
    private IList NormalizeTheComposite(IPersistentDataObject composite) {
        
        IList normalized = null;
        try {
            normalized = dorlelioDicomCodec.CompositeToNormalized(composite, "IPersistentDataObject");
            if(normalized == null || normalized.Count == 0)
                throw new FailException("Could not normalize the CompositeDataObject");
        }
        catch(Exception) {
            if(composite is IDataObjectLazyBulk) {
                ((IDataObjectLazyBulk) composite).CloseLazyBulkData();
            }
            throw;
        }
        return normalized;
    }

        
    /// <summary>
    /// Get native ROID 
    /// </summary>
    /// <param name="roid"></param>
    /// <returns></returns>
    public static string GetNativeRoid(string roid) {
        // Example: 'IMAGE+1.2.3' gives '1.2.3', and GetDorlelioPrefix gives 'IMAGE'. Without any '+',
        // both return null.
        int pIndex = roid.IndexOf("+");
        if(pIndex == -1) {
            return null;
        }

        // Only the first '+' separates, so "IMAGE+a+b" gives "a+b" here and "IMAGE" from
        // GetDorlelioPrefix.
        int deco = pIndex + 1;
        string result = roid.Substring(deco);
        return result;
    }

    /// <summary>
    /// Get Dorlelio Prefix Roid
    /// </summary>
    /// <param name="roid"></param>
    /// <returns></returns>
    public static string GetDorlelioPrefix(string roid) {
        // Splits at the same first '+' as GetNativeRoid, so both methods always agree on where the
        // prefix ends.
        int pIndex = roid.IndexOf("+");
        if(pIndex == -1) {
            return null;
        }
        return roid.Substring(0, pIndex);
    }

    /// <summary>
    /// Decorators created in limitedViewOnly mode get no full access provider and stay in cheap
    /// mode; the split flag and native connection are set in every case.
    /// </summary>
    private PMSDICOMPersistentDataObjectDecorator CreatePerDataObjectDecorator(IPersistentDataObject dataObject) {

        PMSDICOMPersistentDataObjectDecorator perObject = 
            new PMSDICOMPersistentDataObjectDecorator(dorlelioDataDictionary, dataObject);

        if(!limitedViewOnly) {
            perObject.FullAccessProvider = (IFullAccessProvider) this;
            perObject.ModeFullAccess = true;
            perObject.ACPImportContext = importContext;
        }

        perObject.SplitMixedSeries = splitSeriesForMixed;
        
        perObject.SetNativeConnection(nativeReposConnection, true); // Enable this since we need this for reading the header
                                                                    // from media. This should peacefully work since
                                                                    // we do not change the stream at this level.

        return perObject;
    }

    /// <summary>
    /// Gets only the native Data portion 
    /// </summary>
    /// <param name="nativeRoid"></param>
    /// <returns></returns>
    private string GetActualNativeROID(string nativeRoid) {
        // Cuts at the first "@@": "1.2@@3@@4" gives "1.2", while the series suggested UID taken
        // from the last "@@" would be "4"; text without "@@" is returned unchanged.
        int indexOfSeparater = nativeRoid.IndexOf("@@");
        return indexOfSeparater != -1 ? nativeRoid.Substring(0, indexOfSeparater) : nativeRoid; 

    }

    /// <summary>
    /// Runs once per instance, guarded by fastloader being non-null; the configuration values read
    /// here override the field defaults for the rest of the instance's life.
    /// </summary>
    private void SetupPreload() {
        if(fastloader != null) {
            return; // preload already set-up.
        }

        preloadFileUsesUShort = BootstrapWall.RootGetBoolean("DICOMMediaDataRepository", "preloadFileUsesUShort", preloadFileUsesUShort);
        preloadCTCompressOversize = BootstrapWall.RootGetBoolean("DICOMMediaDataRepository", "preloadCTCompressOversize", preloadCTCompressOversize);
        preloadSupportFrameLevel = BootstrapWall.RootGetBoolean("DICOMMediaDataRepository", "preloadSupportFrameLevel", preloadSupportFrameLevel);

        // A configured budget ID creates the fallback memory manager; the value "." keeps the
        // manager's default budget, any other string becomes its DefaultBudgetID.
        string bulkBudgetID = BootstrapWall.RootGetString("DICOMMediaDataRepository", "testFallbackFastLoadBulkBudgetID", null);
        if(bulkBudgetID != null) {
            testFallbackFastLoadMemoryFactory = (IPrimitiveArrayFactory) Broker.CreateInstance("MemoryManager", "DEFAULT");
            if(!bulkBudgetID.Equals(".")) {
                ((IMemoryManager) testFallbackFastLoadMemoryFactory).DefaultBudgetID = bulkBudgetID;
            }
        }

        fastloader = new FastFileLoader();

        // Only when Init allowed preloading is a fresh task table created and the home directory
        // prefix derived from the IDICOMHomeDir access level.
        if(canPreload) {
            preloadtasks = new Hashtable(1000);
            preloadRefRoidPrefix = 
                ((IDICOMHomeDir) ((IDICOMMediaDataRepositoryConnection) nativeReposConnection).AccessLevel).DICOMHomeDir;
            if(preloadRefRoidPrefix != null 
                && !preloadRefRoidPrefix.EndsWith("\\")) {
                preloadRefRoidPrefix += "\\";
            }
        }
    }

    /// <summary>
    /// Walks a decorator tree and registers preload work. A node with a composite URI, or a frame
    /// when frame-level preloading is on, is a leaf: without full access it gets a whole-file fast
    /// loader task keyed by the URI; with full access its bulk item is set up for fast loading
    /// instead. Other nodes are recursed into.
    /// </summary>
    private void Preload(PMSDICOMHierarchicalDataObjectDecorator node, IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool) {
        if(node == null || !canPreload) {
            return;
        }

        string cURI = null;
        IRefObjectROID leaf = node.Delegator as IRefObjectROID;
        if(leaf != null) {
            cURI = leaf.RefObjectROID;
        }

        bool recurse = true;
        // '&&' binds tighter than '||': a composite URI alone makes a leaf, and otherwise the node
        // must be a frame with frame-level preloading enabled.
        if(cURI != null
            || preloadSupportFrameLevel
                && node.IsKindOfType("Frame") // we can frame-level preloads from MF with a supplied uri 
                ) {

            recurse = false;
            if(!node.FullAccessAlreadyAvailable) {
                // We can only handle preloading of leafs, not of any other
                // hierarchical node.
                if(preloadtasks[cURI] == null) {
                    PreloadTask task = new PreloadTask();
                    task.refROID = preloadRefRoidPrefix + cURI;
                    task.memoryFactory = memoryFactory;
                    task.leafNode = node;
                    task.callback = callback;
                    task.callbackViaThreadPool = callbackViaThreadPool;

                    // initialize memory allocation if possible
                    // use Hacks (in future explicit interfaces) to exactly predict about decoder behaviour...
                    if(memoryFactory != null) {
                        // some alignment for the default MO implementation - mostly useful for testodddata
                        // Note that this does not work well for ArrayPool for some reasons, so normally, this
                        // code is not used, see testFallbackFastLoadBulkBudgetID in the config section then.
                        int blindOffset = 0;
                        // The file size comes straight from the file system; 'checked' raises an
                        // OverflowException for files of 2 GB or more instead of wrapping.
                        int totalLength = checked((int) new System.IO.FileInfo(task.refROID).Length);
                        int encStart = 0;
                        int encLength = 0;
                        // AlignParameters fills the encoded start and length for the read, and the
                        // buffer gets MemoryAlignment extra units of slack.
                        FastFileLoader.AlignParameters(blindOffset, totalLength, ref encStart, ref encLength);
                        int memLength = encLength + FastFileLoader.MemoryAlignment;

                        // since this is an 'encapsulated', predictable memory
                        // sequence, we know, that for single-frame 512x512 CT
                        // images, setting the size
                        // larger, allows for lossy compression. This will become
                        // invalidated if the attributes above change (mostly
                        // bit-depth)
                        IDataObjectReadAccess readAccess = node.Delegator as IDataObjectReadAccess;
                        bool medcompCapable = true;
                        ushort[] rows = 
                            readAccess.GetUInt16(DICOMConst.TAG_ROWS);
                        ushort[] columns = 
                            readAccess.GetUInt16(DICOMConst.TAG_COLUMNS);
                        string[] sopTmp = 
                            readAccess.GetString(DICOMConst.TAG_SOPCLASSUID);
                        // All three values must be single-valued: 512 rows, 512 columns, and a SOP
                        // class equal to the one literal compared here.
                        medcompCapable = 
                            rows != null && rows.Length == 1 && rows[0] == 512 
                            && columns != null && columns.Length == 1 && columns[0] == 512 
                            && sopTmp != null && sopTmp.Length == 1 
                            && sopTmp[0].Equals("1.2.840.10008.5.1.4.1.1.2");
                        // A qualifying 300 KB file would get a buffer of 524288 bytes plus
                        // alignment; files already 512 KB or larger keep their computed length.
                        if(medcompCapable && preloadCTCompressOversize && memLength < 512 * 1024) {
                            memLength = 512 * 1024 + FastFileLoader.MemoryAlignment;
                        }

                        Type arrayType = preloadFileUsesUShort ? 
                                typeof(ushort) : typeof(byte);

                        // get hold of the memory array...
                        Exception exception = null;

                        int primitiveArrayLength;
                        try {
                            // The byte length becomes an element count: 600000 bytes give 300000
                            // ushort elements when preloadFileUsesUShort is set, otherwise 600000
                            // bytes.
                            primitiveArrayLength = memLength / Marshal.SizeOf(arrayType);
                            task.managedMemory = memoryFactory.CreatePrimitiveArray(null, arrayType, primitiveArrayLength); // Ignore budget for now
                        }
                        catch(Exception e) {
                            exception = e;
                        }
                        // An allocation failure is only logged together with any caught exception;
                        // no task is stored below in that case.
                        if(task.managedMemory == null && LogEvent.unknown.IsOn) {
                            Log.LogWarning(LogEvent.unknown, "Failed to allocate PrimitiveArray Memory for " + memLength + " bytes", exception);
                        }

                        Array buffer = null;
                        if(task.managedMemory != null) {
                            buffer = task.managedMemory.ObtainArray();
                        }

                        // The request is registered and the task stored only when an array was
                        // obtained, so a later call for the same URI tries again and
                        // FullAccessObject otherwise reads synchronously.
                        if(buffer != null) {
                            task.asyncTask = fastloader.SetupRequest(task.refROID, buffer, 0, encLength, new AsyncCallback(PreloadCallback), task);
                            preloadtasks[cURI] = task;
                        }
                        else {
                            task.managedMemory = null; // may have become invalidated by a wild bad exception
                        }
                    }
                    else {
                        // create a preload task entry without pinned memory
                        task.asyncTask = fastloader.SetupRequest(task.refROID, new AsyncCallback(PreloadCallback), task);
                        preloadtasks[cURI] = task;
                    }
                }
            }
            else {
                // when full access is done, the fast load task can be
                // initiated via sub-bulk instances. This is the standard
                // case in dorlelio... The fullaccess implementation already
                // has a 'detailled' access to the bulk objects and thus we can
                // initiate the preload safely for the cost of some 'load budget'.
                // Note that we do - in the published implementation, just
                // consider the top image root object and find the first bulk
                // item, wether it is 2005 or 7FE0 and assume that the 'other'
                // bulk will follow...
                uint firstBulkTag, secondBulkTag;
                // Order in which the two bulk tags are tried on a node that already has full
                // access.
                if(bulkTagPollOrderImageFirst) {
                    firstBulkTag = DICOMConst.TAG_IMAGE_PDATA;
                    secondBulkTag = DICOMConst.TAG_VOXELDATA;
                }
                else {
                    firstBulkTag = DICOMConst.TAG_VOXELDATA;
                    secondBulkTag = DICOMConst.TAG_IMAGE_PDATA;
                }

                IDataAttributeValue bulkItem = DAIUtil.GetBulkDataValue((IDataObject) node, firstBulkTag);
                if(bulkItem == null) {
                    bulkItem = DAIUtil.GetBulkDataValue((IDataObject) node, secondBulkTag);
                    // Example: with image-first polling a node holding only voxel data flips the
                    // flag, so the next node tries the voxel tag first.
                    if(bulkItem != null) {
                        bulkTagPollOrderImageFirst = !bulkTagPollOrderImageFirst;
                    }
                    else if(preloadSupportFrameLevel
                        && node.IsKindOfType("MFImage")) {
                        recurse = true;
                        bulkTagPollOrderImageFirst = false; // fail - don't poll ImageBulk attribute the next time...
                    }
                }

                // we can't preload 'direct' bulk (old color style, that was separated from the standard DORLELIO Bulk...
                IBulkDataRandom bulkItemRandomAccess = bulkItem as IBulkDataRandom;
                // Only random-access bulk items can be fast loaded; any other bulk item, or none,
                // registers nothing for this node.
                if(bulkItemRandomAccess != null) {
                    // determine bitsAllocated
                    Type imageElementType = null;
                    try {
                        ushort[] us = node.GetUInt16(DICOMConst.TAG_BITSALLOCATED);
                        if(us != null && us.Length == 1) {
                            ushort bitsAllocated = us[0];
                            // 12 bits allocated selects ushort elements; 8 bits, a multi-valued or
                            // missing value, or a read failure leaves the element type null.
                            if(8 < bitsAllocated && bitsAllocated <= 16) {
                                imageElementType = typeof(ushort);
                            }
                        }
                    }
                    catch {
                        /* ignore */
                    };

                    // With a callback the task serves only as callback state for FastLoadCallback
                    // and is not stored in preloadtasks.
                    if(callback != null) {
                        PreloadTask task = new PreloadTask();
                        task.leafNode = node;
                        task.callback = callback;
                        task.callbackViaThreadPool = callbackViaThreadPool;

                        bulkItemRandomAccess.SetupFastLoad(memoryFactory, imageElementType, fastloader, new FastLoadCallBack(FastLoadCallback), task, false);
                    }
                    else {
                        // Attention: supplied memoryFactory will 'leak' into system...
                        bulkItemRandomAccess.SetupFastLoad(memoryFactory, imageElementType, fastloader, null, null, false);
                    }
                }
            }
        }

        // Multi-frame images are entered only with frame-level support and EnhancedSpectroscopy
        // nodes never; children that are not hierarchical decorators become null and are ignored.
        if(recurse) {
            bool itisaMultiFrame = node.IsKindOfType("MFImage");
            if(!itisaMultiFrame || (itisaMultiFrame && preloadSupportFrameLevel)) {
                if(!node.IsKindOfType("EnhancedSpectroscopy")) { // hack, doesn't work with cached original
                    // recursively dive into this object to search for further preload opportunities
                    IList children = node.GetChildren();
                    foreach(object child in children) {
                        Preload(child as PMSDICOMHierarchicalDataObjectDecorator, memoryFactory, callback, callbackViaThreadPool);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Initiate PreLoad for a DAIStar Repository
    /// </summary>
    /// <param name="preloadTask"></param>
    private void PreloadDAIStar(PreloadTask preloadTask) {
        
        string[] indexedURIs = null;   
        if(pendingPreLoadHeaderPoints.Count > 0) {
            try {
                /*
                 * The URIs in the 'pendingPreLoadHeaderPoints' collection are those indexed uris other than
                 * the 'refOBJECTROID' represented uri's. in the above iteration.
                 */
                int readLength = preloadHeadersBatchSize;
                int indexOfCurrentURI = pendingPreLoadHeaderPoints.IndexOf(preloadTask.refROID);
                int index = 0;
                // Window example with batch 10 and 25 pending: position 12 copies 7 to 16;
                // position 22 starts at 17, is shifted back by 2 and copies 15 to 24; with only 6
                // pending, position 3 copies all 6 from index 0.
                int starting = indexOfCurrentURI - preloadHeadersBatchSize / 2; // image having tag is  in center
                // of chunk
                if(starting > 0) {
                    index = starting;
                }

                if(index + readLength > pendingPreLoadHeaderPoints.Count) {
                    int shift = Math.Abs(pendingPreLoadHeaderPoints.Count - (index + readLength));
                    if(index - shift > 0) {
                        index = index - shift;
                    }
                    else {
                        index = 0;
                        readLength = pendingPreLoadHeaderPoints.Count - index;
                    }
                }

                indexedURIs = new string[readLength];
                pendingPreLoadHeaderPoints.CopyTo(index, indexedURIs, 0, readLength);
                // The requested ROID is swapped into the first slot so it heads the fetch list.
                if(!indexedURIs[0].Equals(preloadTask.refROID, StringComparison.InvariantCultureIgnoreCase)) {
                    int index1 = Array.IndexOf(indexedURIs, preloadTask.refROID);
                    string temp = indexedURIs[0];
                    indexedURIs[0] = indexedURIs[index1];
                    indexedURIs[index1] = temp;
                }

                // The tasks are marked started before the ROIDs leave the pending list, so
                // FullAccessObject only waits for any of them that it meets later.
                StartTasksForUris(indexedURIs);
                pendingPreLoadHeaderPoints.RemoveRange(index, readLength);   //remove the indexed uris
                // currently being processed for pre loading from any ROIDS being prepared for pre-load in future

                if(LogEvent.preLoadHeader.IsOn) {
                    string info = "{ " + System.Environment.NewLine;
                    info += String.Join("," + System.Environment.NewLine, indexedURIs);      // Normal string join for
                    // printing
                    info = info + System.Environment.NewLine + "}";
                    Log.LogInfo(LogEvent.preLoadHeader, "PreLoadDAIStart:: Starting Async Fetch for Indexed uri's : Count--" + indexedURIs.Length + info);
                }

                // Each started fetch holds one subscription reference that OnFetchCompleted
                // releases; the incremented fetchID is passed as user state and maps the
                // completion back to the requested ROIDs.
                SubscribeEvents(fetchAlias);
                fetchID++;
                DeviceAccess.FetchAsync(indexedURIs, null, fetchID);
                if(fetchIDToRoids == null) {
                    fetchIDToRoids = new Dictionary<int, IList<string>>();
                }

                fetchIDToRoids[fetchID] = indexedURIs;
            }
            catch(Exception e) {
                string logMsg = "Error while Preparing for Preloading of headers , Reason:" + e.Message;
                Log.LogFailed(LogEvent.preLoadHeader, logMsg, e);
                AbortPreLoadTasksForRefROIDs(indexedURIs, e);
                throw;
            }
        }
    }

    /// <summary>
    /// Start the Preloadtask for a URIS
    /// </summary>
    /// <param name="uris"></param>
    private void StartTasksForUris(string[] uris) {
        // ROIDs without a task are skipped, and the started flag is set under the task object's
        // own lock.
        foreach(string URI in uris) {
            PreloadTask task = preloadtasks[URI] as PreloadTask;
            if(task != null) {
                 lock(task) {
             
                    if(!task.taskStarted) {
                        task.taskStarted = true;
                    }
                }
            }   
        }
    }


    /// <summary>
    /// Subscribe to fetch/Preload events.
    /// </summary>
    /// <param name="type"></param>
    private void SubscribeEvents(string type) {
        // Reference counting keeps one handler pair attached: handlers are added only on the
        // change from 0 to 1, and UnsubscribeEvents removes them only on the change from 1 to 0.
        switch(type) {
            case "Fetch":
                fetchEventSubscribedCount++;
                if(fetchEventSubscribedCount == 1) {
                    Log.LogDebug(LogEvent.preLoadHeader, "Subscribing for FetchProgressChanged & FetchCompleted");
                    DeviceAccess.ProgressChanged += new EventHandler<FetchProgressChangedEventArgs>(OnFetchProgressChanged);
                    DeviceAccess.FetchCompleted += new EventHandler<FetchCompleteEventArgs>(OnFetchCompleted);
                }                          
                break;
            case "PreLoad":
                preLoadEventSubscribedCount++;
                if(preLoadEventSubscribedCount == 1) {
                    Log.LogDebug(LogEvent.preLoadHeader, "Subscribing for PreLoadProgressChanged & PreloadCompleted");
                    // The loader exists at this point because OnFetchProgressChanged subscribes
                    // only after creating it.
                    loader.ProgressChanged += new EventHandler<PreloadProgressChangedEventHandler>(OnPreloadProgressChanged);
                    loader.PreloadCompleted += new EventHandler<PreloadCompleteEventArgs>(OnPreloadComplete);
                }
                break;
        }
    }


    /// <summary>
    /// Unsubscribe to Fetch / Preload Events
    /// </summary>
    /// <param name="type"></param>
    private void UnsubscribeEvents(string type) {
        // Delegate removal matches on target and method, so the freshly created delegates detach
        // the handlers added earlier.
        switch(type) {
            case "Fetch":
                fetchEventSubscribedCount--;
                if(fetchEventSubscribedCount == 0) {
                    Log.LogDebug(LogEvent.preLoadHeader, "PreLoad:UnSubscribe fetchProgressChanged & fetchCompleted Events");
                    DeviceAccess.ProgressChanged -= new EventHandler<FetchProgressChangedEventArgs>(OnFetchProgressChanged);
                    DeviceAccess.FetchCompleted -= new EventHandler<FetchCompleteEventArgs>(OnFetchCompleted);
                }
                break;
            case "PreLoad":
                preLoadEventSubscribedCount--;
                if(preLoadEventSubscribedCount == 0) {
                    Log.LogDebug(LogEvent.preLoadHeader, "PreLoad:UnSubscribe PreLoadProgressChanged & PreloadCompleted Events");
                    loader.ProgressChanged -= new EventHandler<PreloadProgressChangedEventHandler>(OnPreloadProgressChanged);
                    loader.PreloadCompleted -= new EventHandler<PreloadCompleteEventArgs>(OnPreloadComplete);
                }
                break;
        }
    }

    /// <summary>
    /// On Fetch Progress Changed event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnFetchProgressChanged(object sender, FetchProgressChangedEventArgs e) {
        // Handles a partial fetch result: the pairs since the previous call become parallel lists
        // of indexed ROIDs and composite URIs. The loader is created once from the first composite
        // URI and reused; the loaded composites are then either preloaded asynchronously or loaded
        // and converted in batches.
        IList<string> indexedURIs = null;
        IList<string> compositeURIs = null;
        Log.LogDebug(LogEvent.preLoadHeader, "OnFetchProgressesChangedEvent called");
        ParseAsyncFetchResultList(e.UrisSincePreviousCall, out indexedURIs, out compositeURIs);
        try {
            if(compositeURIs != null && compositeURIs.Count > 0) {
                if(LogEvent.preLoadHeader.isOn) {
                    string info = "{" + System.Environment.NewLine;
                    info += String.Join("," + System.Environment.NewLine, compositeURIs.ToArray());           // Normal string join for
                    // printing
                    info += "}";
                    Log.LogInfo(LogEvent.preLoadHeader, "OnFetchProgressChanged: Composite URIs fetched: " + info);
                }

                if(loader == null) {
                    Log.LogDebug( LogEvent.preLoadHeader, "OnFetchProgessChanged:: Creating loader" );
                    loader = DeviceAccessFactory.CreateLoader(compositeURIs[0]);
                    // Without a loader the tasks of this slice are aborted, which wakes their
                    // waiters with the failure.
                    if(loader == null) {
                        string errMsg = "Loader returned by DeviceAccessFactory is NULL";
                        FailException failedException = new FailException(errMsg);
                        Log.LogFailed(LogEvent.unknown, errMsg, failedException);
                        AbortPreLoadTasksForRefROIDs(indexedURIs, failedException);
                    }
                }

                if(loader != null) {
                    IList<ILoadableDicomObject> ldos = loader.GetComposites(compositeURIs.ToArray());

                    // Initiats preload
                    Log.LogDebug(LogEvent.preLoadHeader, "OnFetchProgessChanged:: Indicating PreLoading on loadercomponent");

                    // The asynchronous path records which task belongs to each composite URI so
                    // OnPreloadProgressChanged can find it; the preload id is post-incremented, so
                    // the first request gets 0.
                    if(useAsynPreLoad) {
                        if(compositeURIToPreLoadTask == null) {
                            compositeURIToPreLoadTask = new Dictionary<string, PreloadTask>();
                        }
                        for(int index = 0; index < indexedURIs.Count; index++) {
                            string compositeURI = compositeURIs[index];
                            PreloadTask taskForCompositeURI = null;
                            lock(preloadtasks) {
                                taskForCompositeURI = preloadtasks[indexedURIs[index]] as PreloadTask;
                            }
                            lock(compositeURIToPreLoadTask) {
                                compositeURIToPreLoadTask[compositeURI] = taskForCompositeURI;
                            }
                        }
                        SubscribeEvents(preloadAlias);
                        loader.PreloadAsync(ldos, DAIStarPreLoadOptions.DefaultPreload, preloadID++);
                    }
                    else {
                        Log.LogDebug(LogEvent.preLoadHeader, "Indicating PreLoad on DaiStar Device");
                        // The blocking path pairs each loaded object with the indexed ROID at the
                        // same position, builds its composite, and hands batches to
                        // ProcessPreLoadTask on delegate threads.
                        loader.PreLoad(ldos, DAIStarPreLoadOptions.DefaultPreload);
                        List<PreloadTask> subset = new List<PreloadTask>();
                        for(int compositeIndex = 1; compositeIndex <= ldos.Count; compositeIndex++) {
                            ILoadableDicomObject currentLoadableDicomObject = ldos[compositeIndex - 1];
                            PreloadTask currentPreloadTask = null;
                            lock(preloadtasks) {
                                currentPreloadTask = preloadtasks[indexedURIs[compositeIndex - 1]] as PreloadTask;
                            }
                            currentPreloadTask.compositeDataObject = CreateCompositeDO(currentLoadableDicomObject, currentPreloadTask.refROID);
                            subset.Add(currentPreloadTask);

                            // With a batch size of 5 and 7 objects, batches are sent at positions
                            // 5 and 7, holding 5 and 2 tasks.
                            if(((compositeIndex) % preloadHeadersConvertBatchSize) == 0 || (compositeIndex) == ldos.Count) {
                                AsyncDecodeForLoadableDicomObject decodeLoadableObjectHeader = 
                                    new AsyncDecodeForLoadableDicomObject(ProcessPreLoadTask);
                                decodeLoadableObjectHeader.BeginInvoke(subset.ToArray(), 
                                    new AsyncCallback(DecodeForLoadableDicomObjectCallback), null);
                                subset.Clear();
                            }
                        }
                    }
                }
            }
        }
        catch(Exception ex) {
            Log.LogFailed(LogEvent.preLoadHeader, "Error:"+ex.Message);
            AbortPreLoadTasksForRefROIDs(indexedURIs, ex);
        }
    }

    /// <summary>
    /// On Fetch Completed event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnFetchCompleted(object sender, FetchCompleteEventArgs e) {
        Log.LogDebug(LogEvent.preLoadHeader, "OnFetchCompletedEvent called");

        IList<string> indexedURIs = null;
        IList<string> compositeURIs = null;
        ParseAsyncFetchResultList(e.Result, out indexedURIs, out compositeURIs);

        if(indexedURIs != null && indexedURIs.Count > 0) {

            IList<string> fetchedURIs = null;
            bool fetchIDFound = false;
            lock(fetchIDToRoids) {
                fetchIDFound = fetchIDToRoids.TryGetValue((int)e.UserState, out fetchedURIs);
            }

            if(fetchIDFound) {
                CompareResult result = CompareUtil.Compare(fetchedURIs.ToArray(), indexedURIs.ToArray());
                if(result != CompareResult.Equals) {
                    Exception requestException = e.Error;
                    if(requestException == null) {
                        string errMsg = String.Empty;
                        if(e.Cancelled) {
                            errMsg = "Async Fetch Cancelled";
                        }
                        else {
                            errMsg = "Error in DAIStar Device , Async fetch results improper";
                        }
                        requestException = new FailException(errMsg);
                    }
                    IList<string> urisToBeAborted = new List<string>();
                    foreach(string fetchedURI in fetchedURIs) {
                        if(!indexedURIs.Contains(fetchedURI)) {
                            urisToBeAborted.Add(fetchedURI);
                        }
                    }
                    AbortPreLoadTasksForRefROIDs(urisToBeAborted, requestException);
                }
                lock(fetchIDToRoids) {
                    fetchIDToRoids.Remove((int)e.UserState);
                }
            }
        }
        else {
            Exception exception = e.Error;
            if(exception == null) {
                string errMsg = String.Empty;
                if(e.Cancelled) {
                    errMsg = "Async Fetch Cancelled";
                }
                else {
                    errMsg = "Error in DAIStar device , Async Fetch results empty";
                }
                exception = new FailException(errMsg);
            }

            bool fetchIDFound = false;
            IList<string> fetchedURIs = null;
            lock(fetchIDToRoids) {
                fetchIDFound = fetchIDToRoids.TryGetValue((int)e.UserState, out fetchedURIs);
            }

            if(fetchIDFound) {
                AbortPreLoadTasksForRefROIDs(fetchedURIs, exception);
                lock(fetchIDToRoids) {
                    fetchIDToRoids.Remove((int)e.UserState);
                }
            }
        }

        UnsubscribeEvents(fetchAlias);
    }

    /// <summary>
    /// Only releases the reference taken for the asynchronous preload; the per-object work happens
    /// in the progress handler.
    /// </summary>
    private void OnPreloadComplete(object sender, PreloadCompleteEventArgs e) {
        UnsubscribeEvents(preloadAlias);
    }

    /// <summary>
    /// Called once per loaded object: its mapping is taken out under the lock, and the composite is
    /// built and normalized on the event's thread.
    /// </summary>
    private void OnPreloadProgressChanged(object sender, PreloadProgressChangedEventHandler e) {
        ILoadableDicomObject ldo = e.LoadableDicomObject;
        PreloadTask preloadTask = null;

        lock(compositeURIToPreLoadTask) {
            string compositeURI = ldo.URI;
            preloadTask = compositeURIToPreLoadTask[compositeURI];
            compositeURIToPreLoadTask.Remove(compositeURI);
        }

        preloadTask.compositeDataObject = CreateCompositeDO(ldo, preloadTask.refROID);
        ConvertDuringPreLoad(preloadTask);
    }

    /// <summary>
    /// A null or empty result leaves both lists null; otherwise they are filled in the same order,
    /// so index i of one pairs with index i of the other.
    /// </summary>
    private void ParseAsyncFetchResultList(IList<KeyValuePair<string, string>> result, out IList<string> indexedURIs, out IList<string> compositeURIs) {
        indexedURIs = null;
        compositeURIs = null;
        if(result != null && result.Count > 0) {
            indexedURIs = new List<string>();
            compositeURIs = new List<string>();
            foreach(KeyValuePair<string, string> currentMapping in result) {
                indexedURIs.Add(currentMapping.Key);
                compositeURIs.Add(currentMapping.Value);
            }
        }
    }

    /// <summary>
    /// Aborting the preload task for a list of refROIDS
    /// </summary>
    /// <param name="refROIDs"></param>
    /// <param name="e"></param>
    private void AbortPreLoadTasksForRefROIDs(IList<string> refROIDs, Exception e) {
        // Each ROID that still has a task is marked completed with the exception and its waiters
        // are woken, so FullAccessObject rethrows it; ROIDs already consumed have no entry and are
        // skipped, and a null list does nothing.
        if(refROIDs != null) {
            StringBuilder sb = null;
            if(LogEvent.preLoadHeader.isOn) {
                sb = new StringBuilder();
                sb.Append("Aborted Tasks:{" + System.Environment.NewLine);
            }
            foreach(string refROID in refROIDs) {
                PreloadTask preloadTask = null;
                lock(preloadtasks) {
                    preloadTask = preloadtasks[refROID] as PreloadTask;
                }
                if(preloadTask != null) {
                    lock(preloadTask.taskLock) {
                        preloadTask.taskCompleted = true;
                        preloadTask.pendingException = e;

                        Monitor.PulseAll(preloadTask.taskLock);
                        if(LogEvent.preLoadHeader.isOn) {
                            sb.Append(refROID + "," + System.Environment.NewLine);
                        }
                    }
                }
            }
            if(LogEvent.preLoadHeader.isOn) {
                sb.Append(System.Environment.NewLine + "}");
                Log.LogInfo(LogEvent.preLoadHeader, sb.ToString()); 
            }
        }
    }

    /// <summary>
    /// Runs on a delegate thread and converts the batch one task after another; each conversion
    /// handles its own failure.
    /// </summary>
    private void ProcessPreLoadTask(PreloadTask[] tasks) {
        for(int i = 0; i < tasks.Length; i++) {
            PreloadTask task = tasks[i];
            ConvertDuringPreLoad(task);
        }
    }

    /// <summary>
    /// Applies the overrides and normalizes the composite, stores the result before setting
    /// taskCompleted, then wakes the waiters; a failure is stored as pendingException and also
    /// completes the task, so this method does not throw.
    /// </summary>
    private void ConvertDuringPreLoad(PreloadTask task) {
        try {
            IDataObject compositeDO = task.compositeDataObject;

            OverruleAttributesOnComposite(compositeDO, task.leafNode as PMSDICOMHierarchicalDataObjectDecorator);

            //Normalize the composite dataobject.
            HighPerformanceTimer normalizeTimer = null;
            if(LogEvent.dorlelioPerformanceTimer.isOn) {
                normalizeTimer = new HighPerformanceTimer();
                normalizeTimer.Start();
            }
            IList normalized = NormalizeTheComposite(compositeDO as IPersistentDataObject);
            if(LogEvent.dorlelioPerformanceTimer.isOn) {
                normalizeTimer.Stop();
                Log.LogInfo(LogEvent.dorlelioPerformanceTimer, "PerLog: In PreLoad -- Time taken to read Normalize composite: " + normalizeTimer.RunningMilli + " ms");
            }

            task.normalizedObjects = normalized;
            task.taskCompleted = true;
            Log.LogDebug(LogEvent.preLoadHeader, "ConvertDuringPreLoad:: PreLoad Task completed for URI:" + task.refROID);

            lock(task.taskLock) {
                Monitor.PulseAll(task.taskLock);
            }
        }
        catch(Exception e) {
            Log.LogFailed(LogEvent.preLoadHeader, "Error while Converting During Preload for URI " + task.refROID + ", Reason:" + e.Message, e);
            task.pendingException = e;
            task.taskCompleted = true;
            lock(task.taskLock) {
                Monitor.PulseAll(task.taskLock);
            }
        }
    }

    /// <summary>
    /// Wraps a loaded object's header as a persistent data object. The type comes from the SOP
    /// class UID through the DICOM dictionary; a missing UID or dictionary gives FOREIGN, and an
    /// empty mapping gives FOREIGN with a warning.
    /// </summary>
    private IDataObject CreateCompositeDO(ILoadableDicomObject loadableDicomObject, string refROID) {

        HighPerformanceTimer getheaderTimer = null;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            getheaderTimer = new HighPerformanceTimer();
            getheaderTimer.Start();
        }
        DicomObject ldoHeader = loadableDicomObject.Header;
        if(LogEvent.dorlelioPerformanceTimer.isOn) {
            getheaderTimer.Stop();
            Log.LogInfo(LogEvent.dorlelioPerformanceTimer, "PerLog: In PreLoad -- Time taken to read Headers from PreLoadedDicomObject: " + getheaderTimer.RunningMilli + " ms");
        }
        IDictTag sopClassDictTag = DicomObjectConversionUtils.GetUspDictionaryTag(DICOMConst.TAG_SOPCLASSUID);
        string sopClassUID = ldoHeader.Get(sopClassDictTag) as string;
        string dataObjectType = "FOREIGN";

        IDataDictionary dictionary = DAIDictionaryUtil.DICOMDictionary;

        if(dictionary != null && sopClassUID != null) {
            dataObjectType = ((ISopTypeMapping) dictionary).SopClassUIDToDataObjectType(sopClassUID);
        }

        if(String.IsNullOrEmpty(dataObjectType)) {
            Log.LogWarning(LogEvent.preLoadHeader, "Type cannot be evaluated for SOPClass: " + sopClassUID);
            dataObjectType = "FOREIGN";
        }

        // The wrapper gets DeviceAccess for later data reads and keeps refROID, while CompositeURI
        // records the loader's URI.
        DicomObjectToPDO compositeDO = new DicomObjectToPDO(ldoHeader, DeviceAccess, dataObjectType, refROID);
        compositeDO.CompositeURI = loadableDicomObject.URI;
        return compositeDO;
    }

    private delegate void AsyncDecodeForLoadableDicomObject(PreloadTask[] task);
    /// <summary>
    /// implemenetation of decoding logic for extensible repositories
    /// </summary>
    /// <param name="preloadTask"></param>
    private void PreloadEx(PreloadTask preloadTask) {
        if(preloadTask != null) {
            IDICOMConnection iDICOMConnection = ((IDICOMMediaDataRepositoryConnection) nativeReposConnection).AccessLevel;
            IOpenFileReadEx openFileReadEx = iDICOMConnection as IOpenFileReadEx;
            if(openFileReadEx != null) {
                int readLength = preloadHeadersBatchSize;
                int indexOfCurrentURI = pendingPreLoadHeaderPoints.IndexOf(preloadTask.refROID);
                int index = 0;
                int starting = indexOfCurrentURI - preloadHeadersBatchSize / 2; // image having tag is in center of chunk
                if(starting > 0) {
                    index = starting;
                }
                if(index + readLength > pendingPreLoadHeaderPoints.Count) {
                    int shift = Math.Abs(pendingPreLoadHeaderPoints.Count - (index + readLength));
                    if(index - shift > 0) {
                        index = index - shift;
                    }
                    else {
                        index = 0;
                        readLength = pendingPreLoadHeaderPoints.Count - index;
                    }
                }

                string[] refRois = new string[readLength];
                pendingPreLoadHeaderPoints.CopyTo(index, refRois, 0, readLength);
                pendingPreLoadHeaderPoints.RemoveRange(index, readLength);   //remove the refRoids currently being processed for pre loading from 
                //any refROID being prepared for pre-load in future

                Log.LogInfoAlways(LogEvent.repositoryConnection, "Start: GetMultipleByteInputStreams: " + preloadTask.refROID + 
                    " on index: " + preloadTask.taskIndex + " Count: " + readLength + " ReadChunkSize: " + preloadTask.readChunkSize);
                // The streams come back in the order of refRois, so stream i belongs to ROID i.
                IByteInputStream[] streams = openFileReadEx.OpenMultipleFilesForRead(refRois, preloadTask.readChunkSize);
                Log.LogInfoAlways(LogEvent.repositoryConnection, "End: GetMultipleByteInputStreams: " + preloadTask.refROID + 
                    " on index: " + preloadTask.taskIndex + " Count: " + readLength + " ReadChunkSize: " + preloadTask.readChunkSize);
                for(int i = 0; i < readLength; i++) {
                    string refROID = refRois[i];
                    PreloadTask currentTask = (PreloadTask) preloadtasks[refROID];
                    // Marked started before decoding begins, so FullAccessObject only waits for
                    // the other ROIDs of this window when it meets them.
                    currentTask.taskStarted = true;
                    AsyncDecode decodeStream = new AsyncDecode(DecodeDuringPreload);
                    decodeStream.BeginInvoke(refROID, streams[i], new AsyncCallback(DecodeExCallback), null);
                }

            }
        }
    }

    /// <summary>
    /// Reads the stream into header and remaining parts, stopping at the task's pauseAtTag, and
    /// normalizes the remaining part. Completion is signalled under taskLock after success and
    /// after failure alike.
    /// </summary>
    private void DecodeDuringPreload(string refROID, IByteInputStream compositeStream) {
        PreloadTask task = (PreloadTask) preloadtasks[refROID];
        try {
            IDataObjectDICOMStreaming dicomFileTag = (IDataObjectDICOMStreaming)((IDICOMMediaDataRepositoryConnection)nativeReposConnection).AccessLevel;
            IDataObjectFactory df = nativeReposConnection as IDataObjectFactory;
            IDataObject headerDataObject = df.CreateDataObject(null);
            IDataObject remainingDataObject = df.CreateDataObject(null);
            dicomFileTag.ReadDataObject(compositeStream, (IDataObjectModify) headerDataObject, (IDataObjectModify) remainingDataObject, task.pauseAtTag);
                
            task.normalizedObjects = NormalizeTheComposite(remainingDataObject as IPersistentDataObject);
        }
        catch(Exception e) {
            Log.LogFailed(LogEvent.preLoadHeader, "Error while decoding during preload for URI " + refROID + ", Reason:" + e.Message, e);
            task.pendingException = e;
        }

        lock(task.taskLock) {
            task.taskCompleted = true;
            Monitor.PulseAll(task.taskLock);
        }
    }

    /// <summary>
    /// EndInvoke finishes the delegate call and surfaces any exception from ProcessPreLoadTask,
    /// which is logged and rethrown on the callback thread.
    /// </summary>
    private void DecodeForLoadableDicomObjectCallback(IAsyncResult asyncResult) {
        AsyncResult result = (AsyncResult) asyncResult;
        AsyncDecodeForLoadableDicomObject decodeMethod = (AsyncDecodeForLoadableDicomObject) result.AsyncDelegate;
        try {
            if(decodeMethod != null) {
                decodeMethod.EndInvoke(asyncResult);
            }
        }
        catch(Exception e) {
            Log.LogFailed(LogEvent.repository, "Preload failed, Reason: " + e.Message, e);
            throw;
        }
    }

    /// <summary>
    /// Signature of DecodeDuringPreload, invoked asynchronously once per stream in PreloadEx.
    /// </summary>
    public delegate void AsyncDecode(string refROID, IByteInputStream compositeStream);

    /// <summary>
    /// Completion method of declaration.
    /// 
    /// Reentrant on a second thread.
    /// </summary>
    /// <param name="asyncResult"></param>
    private void DecodeExCallback(IAsyncResult asyncResult) {
        AsyncResult result = (AsyncResult) asyncResult;
        AsyncDecode decodeMethod = (AsyncDecode) result.AsyncDelegate;
        try {
            // EndInvoke completes the asynchronous call started in PreloadEx and rethrows anything
            // DecodeDuringPreload let through.
            decodeMethod.EndInvoke(asyncResult);
        }
        catch(Exception e) {
            Log.LogFailed(LogEvent.repository, "Preload failed", e);
            throw;
        }
    }

    /// <summary>
    /// Completion of a whole-file fast loader read: the result array, offset and valid length are
    /// wrapped in a byte input stream carrying a FastLoadContext, decoded into header and remaining
    /// parts, and normalized. Failures are stored on the task; waiters observe completion through
    /// the async handle rather than taskCompleted.
    /// </summary>
    private void PreloadCallback(IAsyncResult asyncTask) {
        PreloadTask task = (PreloadTask) asyncTask.AsyncState;
        try {
            Array returnedReadArray = null;
            int offset = -1;
            int validLength = -1;

            FastFileLoader.GetResult(asyncTask, ref returnedReadArray, ref offset, ref validLength);

            // convert the byte array to image data
            IDataObjectDICOMStreaming dft = 
                (IDataObjectDICOMStreaming) ((IDICOMMediaDataRepositoryConnection)nativeReposConnection).AccessLevel;
            
            FastLoadContext context = new FastLoadContext();
            context.SourceFilename = task.refROID;
            context.InMemoryOffset = offset;
            context.MemoryFactory = task.memoryFactory;
            // Preallocated managed memory is passed on through the context; otherwise the array
            // the loader returned is passed as plain memory.
            if(task.managedMemory != null) {
                context.ManagedMemory = task.managedMemory;
                context.PlainMemory = null;
            }
            else {
                context.ManagedMemory = null;
                context.PlainMemory = returnedReadArray;
            }

            // Catch exceptions and normalize outcome....
            IByteInputStream bis = null; // we need an encoded stream to convert
            // The stream type follows the actual element type of the returned array, matching the
            // ushort or byte choice made when the buffer was allocated.
            if(returnedReadArray is ushort[]) {
                ByteInputStreamUShortArray bisUS = new ByteInputStreamUShortArray();
                bisUS.Init((ushort[]) returnedReadArray, offset, validLength);
                bisUS.Piggyback = context;
                bis = bisUS;
            }
            else {
                ByteInputStreamByteArray bisBA = new ByteInputStreamByteArray();
                bisBA.Init((byte[]) returnedReadArray, offset, validLength);
                bisBA.Piggyback = context;
                bis = bisBA;
            }

            // HACK
            // allocate the image-memory object for the dft from our supplied
            // memoryFactory (if any) Since we are talking hacks...: This hack
            // now is implemented in the header read-code - but the preload code
            // is re-used
            IDataObjectFactory df = nativeReposConnection as IDataObjectFactory;
            IDataObject headerDataObject = df.CreateDataObject(null);
            IDataObject remainingDataObject = df.CreateDataObject(null);
            dft.ReadDataObject(bis, (IDataObjectModify) headerDataObject, (IDataObjectModify) remainingDataObject);

            // The managed array is released only after ReadDataObject has consumed the stream
            // built on it.
            if(task.managedMemory != null) {
                task.managedMemory.ReleaseArray();
            }

            // normalize the raw representation
            task.normalizedObjects = NormalizeTheComposite(remainingDataObject as IPersistentDataObject);
        }
        catch(Exception e) {
            task.pendingException = e;
        }

        // The user callback runs after the result or failure has been stored, so it can read
        // either.
        if(task.callback != null) {
            ExecuteUserCallback(task);
        }
    }

    /// <summary>
    /// Bulk fast-load completion for the full-access branch of Preload; the task object passed as
    /// state carries the callback and the leaf node.
    /// </summary>
    private void FastLoadCallback(IBulkDataRandom bulk, object asyncTask) {
        ExecuteUserCallback((PreloadTask) asyncTask);
    }

    /// <summary>
    /// Run the prepared/supplied user callback - either immediately or via thread pool..
    /// </summary>
    /// <param name="task"></param>
    private void ExecuteUserCallback(PreloadTask task) {
        // In thread-pool mode the callback runs later on a pool thread and its exceptions are not
        // caught here; inline exceptions are kept only when no earlier failure is recorded.
        try {
            if(task.callbackViaThreadPool) {
                ThreadUtil.StartInThreadPool(new System.Threading.WaitCallback(IndirectCallback), task);
            }
            else {
                task.callback(task.leafNode);
            }
        }
        catch(Exception e) {
            if(task.pendingException == null) {
                task.pendingException = e;
            }
        }
    }

    /// <summary>
    /// Static entry point for the thread pool; it unpacks the task and calls its callback with the
    /// leaf node.
    /// </summary>
    private static void IndirectCallback(object taskObj) {
        PreloadTask task = (PreloadTask) taskObj;
        task.callback(task.leafNode);
    }
    #endregion PrivateMethods
}

#endregion PMSDICOMReadImportController
}
