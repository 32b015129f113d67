/*
 * Runs one image transfer from a source to a target repository for an ITransferPerformer and
 * collects what it reports afterwards. The constructor only reads in-parameters and configuration;
 * Initialize creates and connects both repositories, may turn ROID query pairs into an ordered
 * ROID list, prepares the pull client, checks the size against free target space and starts a
 * PullScheduler feeding a PushScheduler that writes to the sink connection. ExecuteStep drains
 * push results until a leaf and its frames are done, keeping the latest object per level for
 * cookie excerpts. ReleaseResources then either suspends, or stops, annotates, fills
 * out-parameters and closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Repository.Client;
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    /// <summary>
    /// Delegate class supporting the transfer performer
    /// </summary>
    public sealed class TransferPerformerDelegate : ISessionID
    {
        #region Member variables

        /// <summary>
        /// Hierarchy levels used by ExecuteStep and the cookie code. Leaf 0 up to patient 4 index
        /// the five-slot arrays lastProcessedHierarchy and cookieTags and the level names. Frames
        /// (-1) and voxels (-2) are negative, so ExecuteStep only counts them and never stores them
        /// in those arrays.
        /// </summary>
        internal const int voxelIndex = -2;
        internal const int frameIndex = -1;
        internal const int leafIndex = 0;
        internal const int seriesIndex = 1;
        internal const int examinationIndex = 2;
        internal const int studyIndex = 3;
        internal const int patientIndex = 4;

        /// <summary>
        /// Root tracker created in InitializeProgressTracker; the transfer, storage commit and
        /// UID-to-ROID trackers are registered on it as weighted children.
        /// </summary>
        internal IPerformerProgressTracker performerProgressTracker;
        internal ITransferProgressTracker transferProgressTracker;
        internal IProgressListener uidToRoidProgressTracker;
        /// <summary>
        /// Share of overall progress left for the transfer itself, and every extra child tracker
        /// takes its weight out of it. With UID-to-ROID tracking on, 1 - 0.1 gives 0.9, and a later
        /// storage commit tracker weighted 0.2 leaves 0.7 for the transfer.
        /// </summary>
        internal float weightForTransfer = 1;
        internal float weightForUIDToROID = 0.1F;

        private const char pathSeperator = '\\';
        /// <summary>
        /// Broker used to create the object array that carries file name objects into the
        /// out-parameters.
        /// </summary>
        private static readonly Broker DICOMContext = Broker.GetBroker("DICOM");

        /// <summary>
        /// In-parameters of the performer, kept for the whole transfer and consulted by most steps
        /// for selections, overrules, additional files and the performer status tag.
        /// </summary>
        private IDataObject inParam;
        private string targetRepositoryIdStr; // target can also be taken from inparams, rather than only configuration!
        private bool mediaIheEnabled;
        private string homeDir;

        private ITransferPerformer performer;

        /// <summary>
        /// Target repository and its live connection. targetConfig starts as the configured
        /// definition and is replaced by the repository's own configuration data once the
        /// repository exists.
        /// </summary>
        private IDataRepository targetRepository;
        private IDataRepositoryConnection targetConnection;
        private IDataObject targetConfig;
        /// <summary>
        /// Association description handed to audit record generators; it starts as targetConfig and
        /// is replaced by the connection's accepted association when the connection exposes one.
        /// </summary>
        private IDataObject acceptedAssociationObject;

        /// <summary>
        /// Set by InitializeAuditTrail when the performer type maps to the
        /// BeginStoringInstancesObject audit type; exposed as BeginStoringInstanceRequired.
        /// </summary>
        private bool beginStoringInstances;

        /// <summary>
        /// What the push scheduler writes to: the push extension when one is used, otherwise the
        /// target connection itself, as chosen in ConnectToSourceAndTarget.
        /// </summary>
        private IDataSinkConnection sinkConnection;

        private string sourceRepositoryIdStr;
        private IDataRepository sourceRepository;
        private IDataRepositoryConnection sourceConnection;
        private IDataObject sourceConfig;

        /// <summary>
        /// Client over the source connection; it supplies the pull client and the repository cache
        /// used when marking failed objects as not pulled.
        /// </summary>
        private IRepositoryClient sourceRepositoryClient;
        private IPullClient pullClient;

        /// <summary>
        /// Performer configuration. Its kind, ExportPerformer or ImportPerformer, selects the
        /// throttle side, which repository receives the in-parameter home directory, and where a
        /// MustFilterAttributes overrule is written.
        /// </summary>
        private IDataObject configData;
        /// <summary>
        /// Interactive transfers scale the size estimate by the expected picture count, may see
        /// several STOP markers, and are only suspended on status 1 in ReleaseResources.
        /// </summary>
        private bool interactive;
        private PushScheduler pushScheduler;
        private PullScheduler pullScheduler;

        /// <summary>
        /// Set in Initialize only when the service session delegate factory returns one; while
        /// null, ProcessDataObject and GetServiceSessionStatus add nothing.
        /// </summary>
        private DORLELIOServiceSessionPerformerDelegate serviceSessionDelegate;

        /// <summary>
        /// Bulk capacity reported by the target's admin interface; -1 means no limit, which also
        /// turns size estimation off.
        /// </summary>
        private long targetCapacity = -1;
        /// <summary>
        /// Latest object seen at each hierarchy level, indexed leaf 0 to patient 4. Cookie excerpts
        /// copy their tags from here, so a slot must still hold the previous object when its level
        /// closes; ExecuteStep therefore updates a slot only after AccumulateCookieData has run.
        /// </summary>
        private IDataObject[] lastProcessedHierarchy = new IDataObject[5];
        /// <summary>
        /// Leaf cookies collected since the current series began; AccumulateCookieChildren wraps
        /// them into one series cookie and empties the list.
        /// </summary>
        private IList /*IDataObject*/ instanceReferences = new ArrayList(200);
        /// <summary>
        /// Finished series cookies, and examination cookies that wrap series cookies;
        /// AddCookieAttribute returns the list that matches cookieRootIndex.
        /// </summary>
        private ArrayList seriesReferences = new ArrayList();
        private ArrayList examinationReferences = new ArrayList();

        /// <summary>
        /// Decided in PreparePullClient from IsSizeEstimationsRequired; PerformSizeEstimation can
        /// still switch it off for an interactive transfer that lacks an expected picture count.
        /// </summary>
        internal bool doSizeEstimation;
        /// <summary>
        /// Free target space computed as capacity times the free percentage; -1 means unknown or
        /// unlimited and skips the size check.
        /// </summary>
        internal long targetFreeCapacity = -1;

        //If this flag set to true then roids which are present as ordered set are doing ordered push
        //else existing behavior is implemented(roids sent as union).
        private bool roidsPendingForTransfer = true;
        /// <summary>
        /// Names for log messages, indexed like hierarchy levels 0 to 4.
        /// </summary>
        private static readonly string[] level = {"Leaf", "Series", "Examination", "Study", "Patient"};
        /// <summary>
        /// Levels from highest to lowest; CompareObjectHierarchy compares positions in this list,
        /// so its order matters.
        /// </summary>
        private static IList allLevels = new ArrayList();
        /// <summary>
        /// Built-in map from upper-case image file format to broker context; formats not found here
        /// are looked up in the MultiFormatWall.
        /// </summary>
        private static Hashtable formatType2BrokerContext = new Hashtable();

        /// <summary>
        /// Incremented only on DetermineIndex's cache-miss path while logging is on, so it counts
        /// leaf types first seen rather than every leaf sent.
        /// </summary>
        private int nrOfLeavesSent = 0;
        private uint[] progressAttributes;
        private bool skipUnknownObjects;
        /// <summary>
        /// Static test hook shared by every instance; while a handler is subscribed, GetQueryResult
        /// records the order of query results.
        /// </summary>
        private static TestCaseEvent testCaseEvent;
        /// <summary>
        /// Per query result, the frame number or SOP Instance UID in result order. It is replaced
        /// by each GetQueryResult call made while a test handler is subscribed, published once in
        /// Initialize and then cleared.
        /// </summary>
        private string[] orderedArray;
        /// <summary>
        /// Result of MR8BitsAllowed, computed in PreparePullClient and also handed to the transfer
        /// settings.
        /// </summary>
        private bool sf2mfConversionRequired;

        /// <summary>
        /// SOP Instance UIDs from the store responses, sorted by DICOM status in
        /// AccumulateStoreResponses: success, warning, failure, and invalid counted as skipped.
        /// </summary>
        private ArrayList successSOPs = new ArrayList();
        private ArrayList failedSOPs = new ArrayList();
        private ArrayList warningSOPs = new ArrayList();
        private ArrayList skippedSOPs = new ArrayList();

        /// <summary>
        /// Write policy for additional files copied to the target; the MediaWritePolicy
        /// in-parameter replaces it as given, without validation.
        /// </summary>
        private string writePolicy = "OverwriteAlways";

        /// <summary>
        /// Default excerpt tags per level before filtering. The examination default is empty, so
        /// examinations only get cookie tags from configured TransferredCookieAttributes.
        /// </summary>
        private uint[] examinationCookieTags = new uint[0];
        private uint[] seriesCookieTags = defaultSeriesCookieTags;
        private uint[] leafCookieTags = defaultLeafCookieTags;
        /// <summary>
        /// Filtered cookie tags per hierarchy level, filled by FilterTags or by the fallback
        /// without a dictionary; a level left null produces no excerpt.
        /// </summary>
        private uint[][] cookieTags = new uint[5][];
        /// <summary>
        /// Highest level whose excerpt has tags. FilterTags raises it level by level, and
        /// AddCookieAttribute emits the references of this level, producing cookies only for series
        /// or examination.
        /// </summary>
        internal int cookieRootIndex = seriesIndex;
        /// <summary>
        /// Wall switches read once per instance: suggest a garbage collection after each finished
        /// step, produce cookies for every target type, and insert a push extension even when the
        /// target connection is a sink itself.
        /// </summary>
        private bool favorMemoryOptimizeOverCPU = Wall.GetBoolean(myWall, "favorMemoryOptimizeOverCPU", false);
        private bool produceCookies = Wall.GetBoolean(myWall, "produceCookiesAlways", false);
        private bool forcePushExtension = Wall.GetBoolean(myWall, "forcePushExtension", false);
        /// <summary>
        /// Default series excerpt; each tag survives only if the source dictionary's GeneralSeries
        /// type defines it.
        /// </summary>
        private static readonly uint[] defaultSeriesCookieTags = {
            0x00081050, // (0008,1050) Performing Physician's Name
            0x00081070, // (0008,1070) Operators' Name
            0x00181030, // (0018,1030) Protocol Name
            0x0008103E, // (0008,103E) Series Description
            0x0020000E  // (0020,000E) Series Instance UID
        };
        /// <summary>
        /// Default leaf excerpt, filtered against the dictionary's Image type.
        /// </summary>
        private static readonly uint[] defaultLeafCookieTags = {
            0x00080016, // (0008,0016) SOP Class UID
            0x00080018, // (0008,0018) SOP Instance UID
        };
        /// <summary>
        /// Extra excerpt tags from the TransferredCookieAttributes configuration, appended to every
        /// level's defaults where the dictionary defines them.
        /// </summary>
        private uint[] cookieAttributes;
        /// <summary>
        /// Wall switches for bulk data clustering in the push extension and for when size
        /// estimation is attempted.
        /// </summary>
        private bool useBulkDataClusterAtPushSide = Wall.GetBoolean(myWall, "useBulkDataClusterAtPushSide", true);
        private bool sizeEstimationForMediaOnly = Wall.GetBoolean(myWall, "sizeEstimationForMediaOnly", true);
        private bool enableSizeEstimation = Wall.GetBoolean(myWall, "enableSizeEstimation", true);
        /// <summary>
        /// Series Instance UID taken from the first leaf that carries one after the last series
        /// cookie; it replaces the UID in the next series cookie and is then cleared.
        /// </summary>
        private string cookieOverrulingDicomSeriesInstanceUid;

        /// <summary>
        /// Created in ConnectToSourceAndTarget when the push side needs an adapter; null when the
        /// target connection serves as sink directly.
        /// </summary>
        private IPushExtension pushExtension;
        /// <summary>
        /// Fraction of free target space added to the size estimate for the DICOMDIR; 0.01 unless
        /// the target configuration supplies DicomDirSpaceReserveFactor.
        /// </summary>
        private double dicomDirSpaceReserveFactor = 0.01;
        /// <summary>
        /// Passed to InitializePull of the pull client.
        /// </summary>
        internal bool allowFrameSelection = true;

        /// <summary>
        /// Wall for this class's settings. The instance field initializers above read it; static
        /// fields are initialized before any instance exists, so it is set by then.
        /// </summary>
        private static Wall myWall = Wall.RootGetWall("TransferPerformerDelegate");
        /// <summary>
        /// Additional file names to copy, as produced by
        /// FileCopyUtils.InitializeTransferAdditionalFiles; their count is added to the progress
        /// completion.
        /// </summary>
        private IList /*String*/ fileNames = new ArrayList();
        private ArrayList iConPlugIns = new ArrayList();
        /// <summary>
        /// When set, ConnectToSourceAndTarget rejects targets reporting a file system other than
        /// FAT, FAT16 or FAT32.
        /// </summary>
        private bool allowOnlyFAT = Wall.GetBoolean(myWall, "AllowOnlyFATFileSystem", true);

        /// <summary>
        /// Capacities of the bounded queues between pull and push; the defaults are 3 for
        /// interactive run mode and 1 otherwise.
        /// </summary>
        private int pullResultQueueCapacity;
        private int pushResultQueueCapacity;
        /// <summary>
        /// Bulk cluster level configured for the target, handed to the push extension.
        /// </summary>
        private string clusterLevelType;

        private IAuditTrail auditTrailComponent;
        /// <summary>
        /// auditTrailOn mirrors AuditTrailUtil.IsAuditEnabled when InitializeAuditTrail runs and
        /// drops to false when the in-parameter type has no audit object type; the generator
        /// collects records until ReleaseResources.
        /// </summary>
        private bool auditTrailOn;
        private AuditTrailRecordGenerator auditRecordGenerator;

        //Additional files - Root of source of directory and relative path of the files from Root
        private string additionalFilesSourceDir;
        private string[] additionalFiles;
        //Support for specifying Target location to transfer the Additional Files
        private string additionalFilesTargetDir;

        // viewer support
        private bool copyDicomViewer;
        /// <summary>
        /// Total size of the additional files, added to the pull size estimate.
        /// </summary>
        private long additionalFilesSize = 0;

        /// <summary>
        /// Parent ROIDs of all query pairs, gathered in pair order by ObtainDomainForQuery; one
        /// entry per ROID string, whether or not the object could be accessed.
        /// </summary>
        private IList parentROIDsForQueryDomain = null;
        /// <summary>
        /// Session store key, copied into repositories and connections that implement ISessionID
        /// and used to read store responses; it must be set before LoadSourceAndTargetRepository to
        /// reach the repositories.
        /// </summary>
        private string sessionStoreID;

        // static members
        private static Dictionary<string, int> objectIndex = new Dictionary<string, int>(15);

        /// <summary>
        /// Per object type, true when no multi-format converter is configured, so ProcessLeaf may
        /// close the lazy bulk data.
        /// </summary>
        private Dictionary<string, bool> mfConverterConfigCache;
        /// <summary>
        /// StoreSettings of the target configuration, read once on first need in ProcessLeaf.
        /// </summary>
        private IDataObject storeSettings;
        /// <summary>
        /// Side to throttle, chosen in the constructor from the performer configuration;
        /// throttlingRate -1 means unthrottled, and the lock guards rate changes as well as the
        /// reapplication in Initialize.
        /// </summary>
        private ThrottleType throttleType = ThrottleType.None;
        private int throttlingRate = -1;
        private object lockObjForThrottling = new object();

        #endregion Member variables

        #region Attribute tags

        /// <summary>
        /// Private attribute tags read from in-parameters, configurations and data objects, or
        /// written to out-parameters; the code relies on them only by name.
        /// </summary>
        private const uint AdditionalFileSourceDirectoryTag = 0x30011208;
        private const uint AdditionalFilesTag = 0x30011209;
        private const uint AdditionalFileTargetDirectoryTag = 0x3001120A;
        private const uint MediaWritePolicyTag = 0x30011452;
        private const uint ViewerIntegrationTag = 0x300114A4;
        private const uint IHEConfigForMediaTransferTag = 0x300114B8;
        private const uint SourceRepositoryIdTag = 0x30012005;
        private const uint TargetRepositoryIdTag = 0x30012001;
        private const uint TargetImageFileFormatTag = 0x3001148A;
        private const uint HomeDirTag = 0x30011024;
        private const uint ImageFileFormatTag = 0x30071006;
        private const uint TargetRepositoryDataObjectsTag = 0x40071022;
        private const uint RAVisionFileFormatPatternTag = 0x30011468;
        private const uint PgdmFrameRateTag = 0x300114E4;
        private const uint FileSystemTypeTag = 0x300114E9;
        private const uint PerformSizeEstimationTag = 0x30011482;
        private const uint DicomDirSpaceReserveFactorTag = 0x30011415;
        private const uint ROIDOrderSensitiveProcessingTag = 0x30012025;
        private const uint OriginalROIDsTag = 0x30012007;
        private const uint ROIDsTag = 0x30012004;
        private const uint QueryROIDPairsTag = 0x30011406;
        private const uint ExpectedNumberOfPicturesTag = 0x30018035;
        private const uint ProgressAttributeTag = 0x30011036;
        private const uint TransferredCookieAttributesTag = 0x3001100A;
        private const uint SkipUnknownObjectsTag = 0x30011413;
        private const uint MustFilterAttributesTag = 0x3001101D;
        private const uint RetrieveSettingsTag = 0x30011079;
        private const uint StoreSettingsTag = 0x30011078;
        private const uint FileNameObjectArrayTag = 0x30012022;
        private const uint PerformerStatusTagAttribute = 0x30012003;
        private const uint ExportFolderNameTag = 0x30012008;
        private const uint CheckSF2MFIomForDestinationTag = 0x30011444;
        private const uint OriginalSOPClassBasedOnAutomappingTag = 0x3001108A;
        private const uint MultiFormatConverterTag = 0x3001108A;
        private const uint TransformedSOPClassBasedOnAutomappingTag = 0x30011441;
        private const uint DestinationAETitleMappingTag = 0x3001100E;
        private const uint DestinationAETitleTag = 0x300110BA;
        private const uint MFSFacilitySopMappingTag = 0x3007100B;
        private const uint OffLineFacilitySopMappingKeywordTag = 0x30071002;
        private const uint AssociatedSOPsTag = 0x300114DD;
        private const uint ReportWarningSOPInstanceUIDListTag = 0x300114DC;
        private const uint ReportSkippedSOPInstanceUIDListTag = 0x300114DF;
        private const uint ResultCodeTag = 0x3001144D;
        private const uint ServiceSessionStatusTag = 0x3001201C;
        private const uint GetUIDToROIDMappingOnActualPushTag = 0x30011016;
        private const uint QueryObjectTag = 0x30011407;
        private const uint QueryObjectTypeTag = 0x30011408;
        private const uint QuerySortTag = 0x30011409;
        private const uint QueryExpressionTag = 0x3001140A;
        private const uint QuerySortKeyTag = 0x3001140B;
        private const uint QuerySortOrderTag = 0x3001140C;
        private const uint QueryAttributeTag = 0x3001140D;
        private const uint QueryExpressionTypeTag = 0x3001140E;
        private const uint QueryAttributeValueTag = 0x3001140F;
        private const uint QueryExpressionOperandsTag = 0x30011501;
        private const uint CookieReferenceSequenceTag = 0x3001102D;
        private const uint OutputDataObjectsTag = 0x30012100;
        private const uint FailedSOPInstanceUIDStatusTag = 0x10011009;
        private const uint OutputParametersTag = 0x1001100F;
        private const uint NumberOfInstancesToSendTag = 0x10011010;
        private const uint FrameNumberTag = 0x2001107C;

        /// <summary>
        /// Standard DICOM attribute tags used for cookies, for the patient details of failures and
        /// for the ordered test output.
        /// </summary>
        private const uint SOPClassUIDTag = 0x00080016;
        private const uint SOPInstanceUIDTag = 0x00080018;
        private const uint FailedSOPInstanceUIDListTag = 0x00080058;
        private const uint PatientNameTag = 0x00100010;
        private const uint PatientIDTag = 0x00100020;
        private const uint SeriesInstanceUIDTag = 0x0020000E;

        #endregion Attribute tags

        #region Initialization
        /// <summary>
        /// Fills the level order Patient, Study, Examination, Series that CompareObjectHierarchy
        /// depends on, and the built-in format map.
        /// </summary>
        static TransferPerformerDelegate()
        {
            allLevels.Add("Patient");
            allLevels.Add("Study");
            allLevels.Add("Examination");
            allLevels.Add("Series");
            CreateHashMaps();
        }

        private TransferPerformerDelegate()
        {
        }

        /// <summary>
        /// Initialize by saving the in-parameters.
        /// </summary>
        /// <param name="inputParam"></param>
        /// <param name="inputConfigData"></param>
        /// <param name="isInteractive"></param>
        /// <param name="perf"></param>
        public TransferPerformerDelegate(IDataObject inputParam, IDataObject inputConfigData, bool isInteractive, ITransferPerformer perf)
        {
            // Only stores arguments and reads in-parameter and configuration values; repositories
            // are created and connected later in Initialize.
            inParam = inputParam;
            performer = perf;

            configData = inputConfigData;
            interactive = isInteractive;
            auditTrailComponent = performer.AuditTrailComponent;

            // Additional files are given as a source directory plus paths relative to it, with an
            // optional target subdirectory.
            additionalFilesSourceDir = DAIUtil.GetStringValue(inParam, AdditionalFileSourceDirectoryTag);
            additionalFiles = DAIUtil.GetStringArrayValue(inParam, AdditionalFilesTag);
            additionalFilesTargetDir = DAIUtil.GetStringValue(inParam, AdditionalFileTargetDirectoryTag);
            // A target directory for additional files must be relative, because it is combined
            // with the target home directory when files are copied; an absolute one fails with
            // error code 6.
            if ((additionalFilesTargetDir != null) && (Path.IsPathRooted(additionalFilesTargetDir)))
            {
                FailException e =
                    new FailException(
                        "Absolute path for TargetDirectory is not supported, supplied path should be relative to HomeDir");
                e.ErrorCode = 6;
                Log.LogUserRecoverableError(LogEvent.performer, e.Message, e);
                throw e;
            }
            // Fills sourceConfig and targetConfig from the configuration layer by repository ID;
            // LoadSourceAndTargetRepository later replaces them with the repositories' own
            // configuration data.
            LoadSourceAndTargetConfiguration();
            // The run mode decides the default queue capacities below.
            var performerRunMode = (int)performer.RunMode;

            //Add Supported Additional Files to LIST which should not be transferred
            FileCopyUtils.InitializeTransferAdditionalFiles(additionalFilesSourceDir, additionalFiles, out fileNames,
                                                            out additionalFilesSize);
            // write policy, default "OverwriteAlways"
            string overrule = DAIUtil.GetStringValue(inParam, MediaWritePolicyTag);
            if (overrule != null)
            {
                writePolicy = overrule;
            }

            string readAccessMode = DAIUtil.GetStringValue(inParam, ViewerIntegrationTag);

            // Only a case-insensitive "true" enables copying the DICOM viewer; any other value,
            // null or empty leaves it off.
            copyDicomViewer = !string.IsNullOrEmpty(readAccessMode) && string.Compare(readAccessMode, "true", StringComparison.InvariantCultureIgnoreCase) == 0;

            // Same rule for the IHE media files: only "true", ignoring case, enables them.
            string iheConfigForMedia = DAIUtil.GetStringValue(inParam, IHEConfigForMediaTransferTag);
            if (!String.IsNullOrEmpty(iheConfigForMedia) && (string.Compare(iheConfigForMedia, "true", StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                this.mediaIheEnabled = true;
            }

            // Interactive run mode allows three results in each queue by default, other modes one;
            // the wall can override either value.
            if (performerRunMode == (int)RunMode.interactive)
            {
                pushResultQueueCapacity = Wall.GetInt(myWall, "pushResultQueueCapacity", 3);
                pullResultQueueCapacity = Wall.GetInt(myWall, "pullResultQueueCapacity", 3);
            }
            else
            {
                pushResultQueueCapacity = Wall.GetInt(myWall, "pushResultQueueCapacity", 1);
                pullResultQueueCapacity = Wall.GetInt(myWall, "pullResultQueueCapacity", 1);
            }

            // Export performers throttle the target connection and import performers the source;
            // any other configuration keeps ThrottleType.None, so Throttle then reaches only the
            // pull client.
            if (configData != null)
            {
                if (configData.IsKindOfType("ExportPerformer"))
                {
                    this.throttleType = ThrottleType.DestinationThrottle;
                }
                else if (configData.IsKindOfType("ImportPerformer"))
                {
                    this.throttleType = ThrottleType.SourceThrottle;
                }
            }
        }

        /// <summary>
        /// Keys are upper case because TargetConfigForImageFileFormat upper-cases the requested
        /// format before the lookup, so "png" maps to MULTIFORMAT_PNG.
        /// </summary>
        private static void CreateHashMaps()
        {
            formatType2BrokerContext["PNG"] = "MULTIFORMAT_PNG";
            formatType2BrokerContext["AVI"] = "MULTIFORMAT_AVI";
            formatType2BrokerContext["PDF"] = "MULTIFORMAT_PDF";
            formatType2BrokerContext["JPEG"] = "MULTIFORMAT_JPEG";
            formatType2BrokerContext["EMBEDDED_DOCUMENT"] = "MULTIFORMAT_EMBEDDED_DOCUMENT";
        }

        #endregion Initialization

        #region handling ITransferPerformer methods

        /// <summary>
        /// Gets the selected or the original ROIDs from the data object.
        /// </summary>
        /// <param name="inDataObject"></param>
        /// <param name="getOriginal"></param>
        /// <returns></returns>
        public static string[] GetROIDArray(IDataObject inDataObject, bool getOriginal)
        {
            // Returns the ROIDs under the original or the selected tag, or null when that
            // attribute is absent; any read failure becomes a FailException with error code 8 and
            // sub code 4103.
            string[] selectedROIs = null;
            try
            {
                string[] returnROIs = null;
                if (getOriginal)
                {
                    returnROIs = DAIUtil.GetDataROIDArrayValue(inDataObject, OriginalROIDsTag);
                }
                else
                {
                    returnROIs = DAIUtil.GetDataROIDArrayValue(inDataObject, ROIDsTag);
                }
                if (returnROIs != null)
                {
                    selectedROIs = returnROIs;
                }
            }
            catch (Exception e)
            {
                string error = "inParameters not ok";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, error, e);
                throw new FailException(error, e, 8, 4103);
            }
            return selectedROIs;
        }

        /// <summary>
        /// Gets all the Query - ROID pairs.
        /// </summary>
        /// <param name="inDataObject"></param>
        /// <returns></returns>
        public static IDataObject[] GetROIDQueryPairs(IDataObject inDataObject)
        {
            // Returns the ROID query pairs, or null when absent; read failures are wrapped as in
            // GetROIDArray.
            IDataObject[] queryPairs = null;
            try
            {
                queryPairs = DAIUtil.GetDataObjectArrayValue(inDataObject, QueryROIDPairsTag);
            }
            catch (Exception e)
            {
                string error = "inParameters not ok";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, error, e);
                throw new FailException(error, e, 8, 4103);
            }

            return queryPairs;
        }

        /// <summary>
        /// returns the ROIDs to be used for query.
        /// </summary>
        /// <param name="inDataObject"></param>
        /// <param name="getOriginal"></param>
        /// <returns></returns>
        private string[] GetROIDsForQuery(IDataObject inDataObject, bool getOriginal)
        {
            // For original ROIDs, a missing pairs attribute makes the loop throw, which the catch
            // turns into the usual FailException. For selected ROIDs the result stays null until
            // ObtainDomainForQuery has run. Empty results also come back as null through
            // ConvertToStringArray.
            string[] selectedROIs = null;
            try
            {
                // For the original ROIDs, the OriginalROIDs of every query pair are joined in pair
                // order. For the selected ROIDs, the parents collected by ObtainDomainForQuery
                // over all pairs are used.
                if (getOriginal)
                {
                    IDataObject[] queryPairs = GetROIDQueryPairs(inDataObject);
                    IDataObject query = null;
                    IList returnROIDList = new ArrayList();

                    for (int i = 0; i < queryPairs.Length; i++)
                    {
                        query = queryPairs[i];
                        string[] returnROIDs = DAIUtil.GetDataROIDArrayValue(query, OriginalROIDsTag);
                        returnROIDList = AddToList(returnROIDs, returnROIDList);
                    }
                    selectedROIs = ConvertToStringArray(returnROIDList);
                }
                else if (parentROIDsForQueryDomain != null)
                {
                    selectedROIs = ConvertToStringArray(parentROIDsForQueryDomain);
                }
            }
            catch (Exception e)
            {
                string error = "inParameters not ok";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, error, e);
                throw new FailException(error, e, 8, 4103);
            }

            return selectedROIs;
        }

        /// <summary>
        /// Returns the original ROID that belongs to the given selected ROID.
        /// </summary>
        /// <param name="roid"></param>
        /// <returns></returns>
        public string GetOriginalROID(string roid)
        {
            // Selected and original ROIDs are parallel arrays: the original at the index where the
            // selected ROID is found is returned. With selected [A, B] and original [X, Y], B
            // gives Y, and an unknown ROID gives null. With query pairs, the selected side is
            // every pair's parent ROIDs and the original side every pair's OriginalROIDs, so both
            // need equal counts pair by pair.
            string[] selectedROIs = null;
            string[] originalROIs = null;

            bool isRoidPresent = inParam.HasAttribute(QueryROIDPairsTag);
            if (isRoidPresent)
            {
                selectedROIs = GetROIDsForQuery(inParam, false);
                originalROIs = GetROIDsForQuery(inParam, true);
            }
            else
            {
                selectedROIs = GetROIDArray(inParam, false);
                originalROIs = GetROIDArray(inParam, true);
            }

            for (var count = 0; count < selectedROIs.Length; count++)
            {
                if (roid.Equals(selectedROIs[count]))
                {
                    return originalROIs[count];
                }
            }
            return null;
        }

        /// <summary>
        /// Number of leaves to be pulled.
        /// </summary>
        public int NumberOfLeaves
        {
            get // do not store!?
            {
                // Read from the pull client on every access, never cached; 0 before
                // PreparePullClient or when the pull reports no objects.
                int nrOfLeaves = 0;
                try
                {
                    if (pullClient != null)
                    {
                        nrOfLeaves = ((IGetNrOfLeaves)pullClient).NrOfLeaves;
                    }
                }
                catch (NotPresentException npe)
                {
                    Log.LogWarning(LogEvent.imageTransfer,
                        "No Objects in Pull, Number of leaves fall back to 0",
                        npe);
                }
                return nrOfLeaves;
            }
        }

        /// <summary>
        /// Estimates the pull size and checks it against the free space on the target.
        /// </summary>
        public void PerformSizeEstimation()
        {
            // Interactive transfers need ExpectedNumberOfPictures to scale the estimate; without
            // it size estimation is switched off for the rest of the transfer.
            short noOfPictures = 0;
            if (interactive && doSizeEstimation)
            {
                if (inParam.HasAttribute(ExpectedNumberOfPicturesTag))
                {
                    noOfPictures = DAIUtil.GetInt16Value(inParam, ExpectedNumberOfPicturesTag);
                }
                else
                {
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(
                            LogEvent.imageTransfer,
                            "No Expected number of pictures information available Skipping the size estimation");
                    }
                    doSizeEstimation = false;
                }
            }
            if (doSizeEstimation)
            {
                long estimate = -1;
                long reservedForDicomDir = 0;
                try
                {
                    // Estimate for the whole selection as reported by the pull client.
                    estimate = ((IGetNrOfLeaves)pullClient).EstimatedTotalPullSize;
                    if (interactive)
                    {
                        int totalNumberOfObjects = NumberOfLeaves;
                        if (totalNumberOfObjects != 0)
                        {
                            // Scales the per-object average to the expected picture count with
                            // integer division: 50,000,000 over 100 objects with 20 expected
                            // pictures gives 500,000 × 20 = 10,000,000.
                            estimate = (estimate / totalNumberOfObjects) * noOfPictures;
                        }
                        else
                        {
                            if (LogEvent.performer.isOn)
                            {
                                Log.LogInfo(LogEvent.performer, "Skipping size estimation, as nothing is to be transferred with first set of roids");
                            }
                        }
                    }
                    if (estimate != -1)
                    {
                        // With 700,000,000 free and factor 0.01, 7,000,000 is added, then the size
                        // of the additional files; an estimate of -1 stays -1 and skips the check
                        // below.
                        reservedForDicomDir = (long)(targetFreeCapacity * dicomDirSpaceReserveFactor);
                        // About 1% of the target storage free space is reserved for the dicomdir++
                        estimate += reservedForDicomDir;
                        estimate += additionalFilesSize;
                    }
                }
                catch (Exception any)
                {
                    string error = "performSizeEstimation";
                    Log.LogUserRecoverableError(LogEvent.imageTransfer, error, any);
                    throw new FailException(error, any, 1);
                }
                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "Estimated pull size=" + estimate + ", of which reserved for dicomdir=" + reservedForDicomDir + ", target free space=" + targetFreeCapacity);
                }
                // The check runs only when both the free space and the estimate are known.
                if (targetFreeCapacity != -1 && estimate != -1 && estimate > targetFreeCapacity)
                {
                    // Thrown and caught here only to log it with its own message; rethrown to
                    // Initialize, which turns it into FailExecution(4101) and stops initializing.
                    try
                    {
                        throw new NotEnoughResourcesException("estimated pull size=" + estimate + " > target free space=" + targetFreeCapacity);
                    }
                    catch (NotEnoughResourcesException e)
                    {
                        Log.LogUserRecoverableError(LogEvent.imageTransfer, e.Message, e);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Decides produceCookies and reads progressAttributes and cookieAttributes from the
        /// performer configuration. It reads targetConfig, so it runs after
        /// LoadSourceAndTargetRepository.
        /// </summary>
        private void CheckConfiguredCookieAttribute()
        {
            if (!produceCookies)
            {
                // Without the always switch, cookies are produced only for DICOMNetworkRepository
                // targets, and the wall setting produceCookies, default true, can still turn them
                // off.
                produceCookies = targetConfig.IsKindOfType("DICOMNetworkRepository")
                    && Wall.GetBoolean(myWall, "produceCookies", true);
            }
            if (configData != null)
            {
                int[] attributesConfig =
                    ConfigUtil.GetConfigLongArrayValue(
                        configData,
                        ProgressAttributeTag,
                        false);
                if (attributesConfig != null)
                {
                    progressAttributes = new uint[attributesConfig.Length];
                    // The configuration yields signed ints; they are copied into uint tag arrays
                    // for progress and cookie use.
                    NativeUtilities.Copy.Int32sToUInt32s(attributesConfig, progressAttributes);
                }
                attributesConfig =
                    ConfigUtil.GetConfigLongArrayValue(
                        configData,
                        TransferredCookieAttributesTag,
                        false);
                if (attributesConfig != null)
                {
                    cookieAttributes = new uint[attributesConfig.Length];
                    NativeUtilities.Copy.Int32sToUInt32s(attributesConfig, cookieAttributes);
                }
                if (cookieAttributes != null)
                {
                    // Configured cookie attributes are kept but have no effect while
                    // produceCookies is false.
                    if (!produceCookies)
                    {
                        Log.LogWarning(LogEvent.MPPSCookie, "Found TransferredCookieAttributes, but not set to produce Cookies");
                    }
                    if (LogEvent.MPPSCookie.isOn)
                    {
                        var ac = new StringBuilder("Additional attributes for cookie:");
                        ac.Append(SystemConstants.eol);
                        for (int i = 0; i < cookieAttributes.Length; i++)
                        {
                            ac.Append(Tag.ToString(cookieAttributes[i])).Append("\t").Append(SystemConstants.eol);
                        }
                        Log.LogInfo(LogEvent.MPPSCookie, ac.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Runs the cookie setup in order: configuration, MustFilterAttributes overrule, then tag
        /// filtering. FilterTags is called for leaf, series and examination in that order, so
        /// cookieRootIndex ends at the highest level that kept any tag; the return value is that
        /// root.
        /// </summary>
        private int CollectCookieAttribute()
        {
            CheckConfiguredCookieAttribute();
            HandleMustFilterAttributesOverrule();
            if (produceCookies)
            {
                IDataDictionary dictionary = null;
                if (sourceRepository is IGetDataDictionary
                    && ((IGetDataDictionary)sourceRepository).Dictionary != null)
                {
                    dictionary = ((IGetDataDictionary)sourceRepository).Dictionary;
                    // Each call filters one level's defaults plus configured attributes against
                    // the source dictionary's object type of that name.
                    FilterTags("Image", leafIndex, leafCookieTags, cookieAttributes, dictionary);
                    FilterTags("GeneralSeries", seriesIndex, seriesCookieTags, cookieAttributes, dictionary);
                    FilterTags("Examination", examinationIndex, examinationCookieTags, cookieAttributes, dictionary);
                    if (LogEvent.MPPSCookie.isOn)
                    {
                        Log.LogInfo(LogEvent.MPPSCookie, "Root index of cookie: " + cookieRootIndex);
                    }
                }
                else
                {
                    // Without a dictionary the default leaf and series tags are used unfiltered
                    // and the root is series.
                    cookieTags[leafIndex] = defaultLeafCookieTags;
                    cookieTags[seriesIndex] = defaultSeriesCookieTags;
                    cookieRootIndex = seriesIndex;
                    Log.LogWarning(LogEvent.MPPSCookie,
                        "Source repository has no dictionary! " +
                        "Using default cookie tag selection Root index of cookie: " + cookieRootIndex);
                }
            }
            return cookieRootIndex;
        }

        /// <summary>
        /// The scheduler pushing the objects to the target.
        /// </summary>
        public PushScheduler PushScheduler
        {
            get
            {
                return pushScheduler;
            }
        }

        /// <summary>
        /// The scheduler pulling the objects from the source.
        /// </summary>
        public PullScheduler PullScheduler
        {
            get
            {
                return pullScheduler;
            }
        }

        /// <summary>
        /// Builds the push scheduler first because the pull scheduler gets it as its consumer, then
        /// starts pulling. A null or empty selection fails with error code 8, sub code 4100.
        /// </summary>
        private void CreateAndInitializePullScheduler(ITransferProgressTracker transferProgressTracker, string[] roidArray)
        {
            if (roidArray == null || roidArray.Length == 0)
            {
                FailException exc = new FailException("No roid selected for export");
                exc.ErrorCode = 8;
                exc.SubErrorCode = 4100;
                throw exc;
            }

            // Pull results and push results travel through separate bounded queues whose
            // capacities were set in the constructor; a DBRepository source is flagged to the
            // scheduler.
            pushScheduler = new PushScheduler(
                "PushScheduler",
                new BoundedObjectQueue(pullResultQueueCapacity),
                new BoundedObjectQueue(pushResultQueueCapacity),
                sinkConnection,
                roidArray,
                transferProgressTracker,
                interactive,
                sourceConfig.IsKindOfType("DBRepository"),
                auditRecordGenerator,
                auditTrailOn);

            // SkipUnknownObjects from the in-parameters wins; otherwise an import performer's
            // configuration may set it. Only a case-insensitive TRUE enables skipping.
            if (inParam.HasAttribute(SkipUnknownObjectsTag))
            {
                string skipValue = DAIUtil.GetStringValue(inParam, SkipUnknownObjectsTag);
                skipUnknownObjects = skipValue.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
            }
            else if (configData != null && configData.IsKindOfType("ImportPerformer"))
            {
                string configuredValue = ConfigUtil.GetConfigStringValue(configData, SkipUnknownObjectsTag, false);
                if (configuredValue != null)
                {
                    skipUnknownObjects = configuredValue.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
                }
            }

            // The pull scheduler reads from the pull client as a source connection and hands
            // objects to the push scheduler.
            pullScheduler = new PullScheduler("PullScheduler", pushScheduler, (IDataSourceConnection)pullClient, interactive, skipUnknownObjects);
            pullScheduler.Start();
        }

        /// <summary>
        /// Validates the MustFilterAttributes overrule and writes it into the repository
        /// configuration: the source's retrieve settings for import performers, the target's store
        /// settings otherwise. An absent overrule does nothing; a value other than true or false in
        /// any case throws with error code 8; failures while writing are only logged.
        /// </summary>
        private void HandleMustFilterAttributesOverrule()
        {
            string overrule = DAIUtil.GetStringValue(inParam, MustFilterAttributesTag);
            if (overrule == null)
            {
                return;
            }
            if (LogEvent.performer.isOn)
            {
                Log.LogInfo(LogEvent.performer, "MustFilterAttributes Overrule: " + overrule);
            }
            if (overrule.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE")
                || overrule.ToUpper(CultureInfo.InvariantCulture).Equals("FALSE"))
            {
                // Normalized to TRUE or FALSE before it is stored.
                overrule = overrule.ToUpper(CultureInfo.InvariantCulture);
            }
            else
            {
                string why = "Illegal value for MustFilterAttributes: '" + overrule + "'";
                Log.LogUserRecoverableError(LogEvent.performer, why);
                FailException exc = new FailException(why);
                exc.ErrorCode = 8;
                throw exc;
            }

            try
            {
                bool delegated = false;
                if (configData.IsKindOfType("ImportPerformer"))
                {
                    if (sourceRepository is IConfiguration)
                    {
                        IDataObject repositoryConfig = ((IConfiguration)sourceRepository).ConfigurationData;
                        if (repositoryConfig != null)
                        {
                            IDataObject settings = (IDataObject)ConfigUtil.GetConfigAttributeValue(repositoryConfig, RetrieveSettingsTag, false);
                            if (settings != null && settings is IDataObjectWriteAccess)
                            {
                                ((IDataObjectWriteAccess)settings).SetString(MustFilterAttributesTag, 15, -1, new string[] { overrule });
                                delegated = true;
                            }
                        }
                    }
                }
                else if (targetRepository is IConfiguration)
                {
                    IDataObject repositoryConfig = ((IConfiguration)targetRepository).ConfigurationData;
                    if (repositoryConfig != null)
                    {
                        IDataObject settings = (IDataObject)ConfigUtil.GetConfigAttributeValue(repositoryConfig, StoreSettingsTag, false);
                        if (settings != null && settings is IDataObjectWriteAccess)
                        {
                            ((IDataObjectWriteAccess)settings).SetString(MustFilterAttributesTag, 15, -1, new string[] { overrule });
                            delegated = true;
                        }
                    }
                }
                if (LogEvent.performer.isOn)
                {
                    Log.LogInfo(LogEvent.performer, delegated ? "MustFilterAttributesOverrule setting delegated" : "MustFilterAttributesOverrule was not effectuated");
                }
            }
            catch (Exception e)
            {
                if (LogEvent.performer.isOn)
                {
                    Log.LogInfo(LogEvent.performer, "MustFilterAttributesOverrule failed: " + e.GetType().FullName, e);
                }
            }
        }

        /// <summary>
        /// Copies the file name objects into a DICOM object array under FileNameObjectArray in the
        /// out-parameters; a failure is logged as a warning and leaves the out-parameters without
        /// it.
        /// </summary>
        private void SetFileNameObjectArray(IDataObject outParams, IList fileNameObjectCltn)
        {
            try
            {
                IDataObjectArray fileNameObjects = DataItemsFactoryUtil.CreateIDataObjectArray(DICOMContext);
                fileNameObjects.Init(fileNameObjectCltn.Count);
                for (int i = 0; i < fileNameObjectCltn.Count; i++)
                {
                    fileNameObjects.set_Element(i, (IDataObject)fileNameObjectCltn[i]);
                }
                ((IDataObjectAttributeModify)outParams).SetAttributeValue(FileNameObjectArrayTag, 20, -1, (IDataAttributeValue)fileNameObjects);
            }
            catch (Exception e)
            {
                Log.LogWarning(LogEvent.performer, "Error in setting File Name Object Array ", e);
            }
        }

        #endregion

        #region Handling Transfers via Piim signals - internal helpers of ITransferPerformer methods

        /// <summary>
        /// Adds a progress tracker for the storage commitment.
        /// </summary>
        public IProgressListener AddStorageCommitProgressTracker(float weightForStorageCommit)
        {
            // The new tracker is always returned, but it gets a weight and reduces the transfer's
            // weight only when the transfer tracker is a progress listener; weight 0.2 with 0.9
            // left gives the transfer 0.7.
            IProgressListener storageCommitProgressTracker = new GeneralProgressTracker(performerProgressTracker);
            if (transferProgressTracker is IProgressListener)
            {
                performerProgressTracker.SetChildTrackerWeight(storageCommitProgressTracker, weightForStorageCommit);
                weightForTransfer -= weightForStorageCommit;
                performerProgressTracker.SetChildTrackerWeight((IProgressListener)transferProgressTracker, weightForTransfer);
            }
            return storageCommitProgressTracker;
        }

        /// <summary>
        /// Handles the anotation of the Dicom instance upon transfer based on the transfer tag.
        /// Also logs and does the clean up that is required after transfer.
        /// </summary>
        /// <param name="e">The exception raised, if any.</param>
        /// <param name="dataObject"></param>
        public void HandleInitError(Exception e, IDataObject dataObject)
        {
            // Nothing is annotated or reported while aborting or cancelling, since the exception
            // may come from that.
            if (performer.AbortFlag || performer.CancelFlag)
            {
                return; // no need to AnnotateStatusTagAsFailed when cancelling OR exception was caused because of the cancel
            }

            try
            {
                bool success = false;
                // The status tag is taken from the given object, falling back to the
                // in-parameters; without one there is nothing to annotate.
                int performerStatusTag = DAIUtil.GetInt32Value(dataObject, PerformerStatusTagAttribute, ref success);
                if (!success && dataObject != inParam) //passed dataObject may not have this. Getting it from inParam if flag is false.
                {
                    performerStatusTag = DAIUtil.GetInt32Value(inParam, PerformerStatusTagAttribute, ref success);
                }
                if (success)
                {
                    // AnnotateStatusTag catches and logs its own errors.
                    AnnotateStatusTag((uint)performerStatusTag, dataObject);
                }
            }
            finally
            {
                // System exceptions are rethrown, except MediaNotPresentException, which fails the
                // execution with code 3; any other exception is handed to FailExecution for
                // conversion.
                if (e is SystemException)
                {
                    if (LogEvent.performer.IsOn || ExceptionHelper.ExceptionNeedsLog(e))
                    {
                        Log.LogStackTrace(LogEvent.performer, e);
                    }
                    if (e is MediaNotPresentException)
                    {
                        performer.FailExecution(3);
                    }
                    else
                    {
                        throw e;
                    }
                }
                else
                {
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, "Converting " + e.GetType().ToString() + " to FailException", e);
                    }
                    performer.FailExecution(e);
                }
            }
        }

        ////Worker function to process the objects one by one
        public void ExecuteStep()
        {
            // Consumes push scheduler results until the step is complete. A plain leaf completes
            // it at once; a multi-frame image completes it after its last frame, a spectroscopy
            // object after its last voxel, and an MR series with NumberOfInstancesToSend completes
            // it after that many leaves when the source connection supports a usage context.
            // String results are markers that end the step.
            bool processLeaf = false;
            uint noOfInstancesToSend = 0;
            long actualSentOut = 0;
            bool leafSeriesChange = false;
            bool executionStatus = false;
            int noOfFramesToProcess = 0;
            int noOfVoxelsToProcess = 0;
            int processedframeCounter = 0;
            int processedVoxelCounter = 0;

            while (!executionStatus)
            {
                // Either a data object or a marker string.
                var result = pushScheduler.Result;

                // SKIP leaves the step idle, STOP may finish the performer, END throws and CANCEL
                // fails the execution. Except for CANCEL and an unfinished STOP, pending cookie
                // children are flushed into the root level before returning.
                if (result is string)
                {
                    var stringResult = (string)result;
                    if (stringResult.Equals("SKIP"))
                    {
                        HandleSkipMarker();
                    }
                    else if (stringResult.Equals("STOP"))
                    {
                        var next = HandleStopMarker();
                        if (!next)
                        {
                            return;
                        }
                    }
                    else if (stringResult.Equals("END"))
                    {
                        HandleEndMarker();
                    }
                    else if (stringResult.Equals("CANCEL"))
                    {
                        HandleCancelMarker();
                        return;
                    }
                    // Passing null with the root index closes the open series: with root series
                    // the collected leaf cookies become one series cookie built from the last
                    // series seen; with root examination the series cookies are also wrapped into
                    // an examination cookie.
                    AccumulateCookieData(cookieRootIndex, null);
                    return; // each of the above encountered markers represent EndExecution scenarios
                }

                IDataObject dataObject = (IDataObject)result;
                string type = dataObject.Type;

                int objectIndexInHierarchy = 0;
                try
                {
                    // An unknown object type makes DetermineIndex throw; the loop then ends and
                    // the step returns without processing that object.
                    objectIndexInHierarchy = DetermineIndex(dataObject);
                    processLeaf = objectIndexInHierarchy == leafIndex;
                }
                catch (FailException)
                {
                    break;
                }

                // Index 1 is the series level; only MR series are checked for a
                // NumberOfInstancesToSend in their OutputParameters.
                if (objectIndexInHierarchy == 1 &&
                    string.Compare(type, "MRSeries", true, CultureInfo.InvariantCulture) == 0)
                {
                    IDataObject outputParameters = DAIUtil.GetDataObjectValue(dataObject, OutputParametersTag);
                    if (outputParameters != null)
                    {
                        noOfInstancesToSend = DAIUtil.GetUInt32Value(outputParameters, NumberOfInstancesToSendTag);
                        // A non-zero count switches the step to counting leaves: with 4 instances,
                        // the step ends after the fourth leaf.
                        leafSeriesChange = noOfInstancesToSend != 0;
                    }
                }

                if (objectIndexInHierarchy == leafIndex)
                {
                    if (IsKindOfCache.IsKindOf("MFImage", dataObject) || IsKindOfCache.IsKindOf("EnhancedSpectroscopy", dataObject))
                    {
                        // Frame count of the multi-frame or spectroscopy leaf, read from tag
                        // 0x00280008; a multi-frame image reporting 0 still counts as one frame.
                        noOfFramesToProcess = DAIUtil.GetInt32Value(dataObject, 0x00280008);
                        if ((IsKindOfCache.IsKindOf("MFImage", dataObject)) && (noOfFramesToProcess == 0))
                        {
                            noOfFramesToProcess = 1;
                        }

                        if (IsKindOfCache.IsKindOf("EnhancedSpectroscopy", dataObject))
                        {
                            // Spectroscopy leaves also wait for their voxels.
                            noOfVoxelsToProcess = MultiFrameUtils.GetNrOfVoxels(dataObject);
                        }
                    }
                }

                // Each frame is counted; except for spectroscopy frames, the step ends with the
                // last frame, for example the third of three.
                if (objectIndexInHierarchy == -1)
                {
                    processedframeCounter += 1;

                    if (!IsKindOfCache.IsKindOf("SpectroscopyFrame", dataObject))
                    {
                        executionStatus = (noOfFramesToProcess == processedframeCounter);
                    }
                }

                else if (objectIndexInHierarchy == -2)
                {
                    // Each voxel is counted, and the step ends once all voxels and all frames have
                    // been counted.
                    processedVoxelCounter += 1;
                    executionStatus = (noOfVoxelsToProcess == processedVoxelCounter) && (noOfFramesToProcess == processedframeCounter);
                }

                if (processLeaf)
                {
                    // In counting mode the leaf is counted against NumberOfInstancesToSend;
                    // otherwise a leaf with frames keeps the step open and a leaf without frames
                    // ends it.
                    if (leafSeriesChange && sourceConnection is ISetConnectionUsageContext)
                    {
                        actualSentOut += 1;
                        executionStatus = (actualSentOut == noOfInstancesToSend);
                    }
                    else
                    {
                        if (noOfFramesToProcess > 0)
                        {
                            executionStatus = false;
                        }
                        else
                        {
                            executionStatus = true;
                        }
                    }
                    // ProcessLeaf runs only for leaves and ProcessDataObject for every object,
                    // both before the hierarchy slot is updated.
                    performer.ProcessLeaf(dataObject); //hook for diagnostic data storage
                }
                performer.ProcessDataObject(dataObject);

                // Frames and voxels have negative indices and stay out of the level arrays. Cookie
                // accumulation must come before the slot update, because closing a series copies
                // tags from the series still in the slot, which is the one whose children are
                // being closed.
                if (objectIndexInHierarchy != -1 && objectIndexInHierarchy != -2)
                {
                    AccumulateCookieData(objectIndexInHierarchy, dataObject);
                    lastProcessedHierarchy[objectIndexInHierarchy] = dataObject;
                }
                // With favorMemoryOptimizeOverCPU set, a garbage collection is suggested after
                // each completed step.
                if (executionStatus && favorMemoryOptimizeOverCPU)
                {
                    GarbageCollector.SuggestGC();
                }
            }
        }

        /// <summary>
        /// Passes the data object to the service session delegate, if any.
        /// </summary>
        /// <param name="dataObject"></param>
        public void ProcessDataObject(IDataObject dataObject)
        {
            //ServiceSession support for IHE header
            if (serviceSessionDelegate != null)
            {
                // A FailException from the service session delegate fails the execution instead of
                // propagating.
                try
                {
                    serviceSessionDelegate.ProcessDataObject(dataObject);
                }
                catch (FailException fe)
                {
                    performer.FailExecution(fe);
                }
            }
        }

        ////helper method to perform the query on source connection
        public string[] PerformQueryOnSource(IDataObject[] roidQueryArray)
        {
            // Runs each query pair in order and concatenates the ROIDs, so results follow pair
            // order and, within a pair, the query's sort order. Null pairs are skipped; no results
            // at all returns null.
            IList lstROIDs = new ArrayList();

            for (int i = 0; i < roidQueryArray.Length; i++)
            {
                IDataObject queryData = roidQueryArray[i];

                if (queryData != null)
                {
                    //here query data will be either MFIMage or series ROID as validated earlier
                  lstROIDs = AddToList(QueryForRoids(queryData), lstROIDs);
                }
            }
            return ConvertToStringArray(lstROIDs);

        }

        /// <summary>
        /// ObtainDomainForQuery runs first, so the pair's parent ROIDs are validated and recorded
        /// even when the query object turns out invalid. The query must target an object type
        /// ending in IMAGE or FRAME, checked upper-cased, and hold an expression, a sort, or both.
        /// </summary>
        private string[] QueryForRoids(IDataObject roidQueryPair)
        {
            OrderedCollection parentObjects = ObtainDomainForQuery(roidQueryPair);

            IDataObject queryData = DAIUtil.GetDataObjectValue(roidQueryPair, QueryObjectTag);
            if (queryData == null)
            {
                string error = "Missing mandatory attribute query object in attribute ROIDQueryPair";
                throw new FailException(error);
            }
            string queryObjectTypeString = DAIUtil.GetStringValue(queryData, QueryObjectTypeTag);

            if (queryObjectTypeString == null)
            {
                string error =
                    "Missing mandatory attribute Query Object type in attibute Query ";
                throw new FailException(error);
            }
            // The upper-cased type is also the object type the query runs with.
            string qryOBjType = queryObjectTypeString.ToUpper(CultureInfo.InvariantCulture);

            if (!qryOBjType.EndsWith("IMAGE") && !qryOBjType.EndsWith("FRAME"))
            {
                string error = "Object type for query can only be either an Image or a Frame";
                throw new FailException(error);

            }

            IDataQueryExpressionFactory queryExpressionFactory = null;
            IDataQueryEvaluate queryEvaluator = null;
            IDataQueryItemsFactory queryItemsFactory = null;
            IDataQuery dataQuery = null;

            IDataObject queryExpressionObject = DAIUtil.GetDataObjectValue(queryData,
                                                                             QueryExpressionTag);

            IDataObject[] sortingAttribute = DAIUtil.GetDataObjectArrayValue(queryData,
                                                                            QuerySortTag);

            if (queryExpressionObject == null && sortingAttribute == null)
            {
                string error =
                    "Query Object in ROIDsWithQueryObject data object should have Expression or/and sort attribute";
                throw new FailException(error);
            }

            //create QueryExpressionFactory etc from remote or locally
            if (sourceConnection is IGetDataQueryExpressionFactory
             && sourceConnection is IDataQueryEvaluate
             && sourceConnection is IDataQueryItemsFactory)
            {
                // The source connection is used directly when it is expression factory, evaluator
                // and items factory at once; otherwise a QueryController initialized on it
                // supplies all three.
                queryExpressionFactory = ((IGetDataQueryExpressionFactory)sourceConnection).DataQueryExpressionFactory;
                queryEvaluator = (IDataQueryEvaluate)sourceConnection;
                queryItemsFactory = (IDataQueryItemsFactory)sourceConnection;
            }
            else
            {
                var queryController = new QueryController();
                queryController.Init(sourceConnection);
                queryExpressionFactory = ((IGetDataQueryExpressionFactory)queryController).DataQueryExpressionFactory;
                queryEvaluator = queryController;
                queryItemsFactory = queryController;
            }

            dataQuery = queryItemsFactory.CreateDataQuery();

            IDataQueryExpression queryExpression = null;
            // A sort-only query matches everything in the domain and only orders it.
            if (queryExpressionObject == null) //Sort attribute is present here as per validation
            {
                queryExpression = queryExpressionFactory.AlwaysTrue();
            }
            else //valid query expression present
            {
                queryExpression = CreateExpression(queryExpressionObject, queryExpressionFactory, qryOBjType);
            }

            PopulateDataQuery(
                queryExpression,
                qryOBjType,
                sortingAttribute,
                dataQuery,
                queryItemsFactory);


            // Evaluation is restricted to the accessible parent objects of the pair.
            return GetQueryResult(queryEvaluator, dataQuery, parentObjects);
        }

        /// <summary>
        /// Builds the expression tree recursively from nested data objects. AND and OR need exactly
        /// two operands, NOT and CONTAINS exactly one, and CONTAINS also needs an attribute tag;
        /// every other type is a leaf built by CreateSimpleExpression. AND over EQUALS and EXISTS
        /// becomes And(Equals(tag, value), Exists(tag)).
        /// </summary>
        private IDataQueryExpression CreateExpression(IDataObject expressionDataObject,
                                                      IDataQueryExpressionFactory queryExpressionFactory,
                                                      string objectType)
        {
            string expressionStr = DAIUtil.GetStringValue(expressionDataObject,
                                                          QueryExpressionTypeTag);
            string expressionType = expressionStr;

            if (expressionType == null)
            {
                string error =
                    "Missing mandatory attribute expression type in attibute Expression";
                throw new FailException(error);
            }

            IDataQueryExpression queryExpression = null;

            IDataObject[] expressionArray = DAIUtil.GetDataObjectArrayValue(expressionDataObject, QueryExpressionOperandsTag);

            if (expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("AND") ||
                expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("OR"))
            {
                if (expressionArray.Length != 2)
                {
                    string error = "Error in expression operands for AND/OR query expression.";
                    throw new FailException(error);
                }

                IDataQueryExpression lhsExpr = CreateExpression(expressionArray[0], queryExpressionFactory, objectType);
                IDataQueryExpression rhsExpr = CreateExpression(expressionArray[1], queryExpressionFactory, objectType);

                if (expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("AND"))
                {
                    queryExpression = queryExpressionFactory.And(lhsExpr, rhsExpr);
                }
                else
                {
                    queryExpression = queryExpressionFactory.Or(lhsExpr, rhsExpr);
                }

            }
            else if (expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("NOT") ||
                     expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("CONTAINS"))
            {
                if (expressionArray.Length != 1)
                {
                    string error = "Error in expression operands for NOT/CONTAINS query expression.";
                    throw new FailException(error);
                }
                IDataQueryExpression operand = CreateExpression(expressionArray[0], queryExpressionFactory, objectType);
                if (expressionType.ToUpper(CultureInfo.InvariantCulture).Equals("NOT"))
                {
                    queryExpression = queryExpressionFactory.Not(operand);
                }
                else
                {
                    int attributeTag = 0;

                    if (expressionDataObject.HasAttribute(QueryAttributeTag))
                    {
                        attributeTag = DAIUtil.GetInt32Value(expressionDataObject, QueryAttributeTag);
                    }
                    else
                    {
                        string error = "Attribute tag not present for CONTAINS query expression.";
                        throw new FailException(error);
                    }

                    queryExpression = queryExpressionFactory.Contains((uint)attributeTag, operand);
                }
            }
            else
            {
                queryExpression = CreateSimpleExpression(expressionDataObject, expressionType, objectType, queryExpressionFactory);
            }
            return queryExpression;
        }

        /// <summary>
        /// Appends every element of the array to the given list and returns that same list; a null
        /// array leaves it unchanged.
        /// </summary>
        private IList AddToList(String[] array, IList list)
        {
            if (array == null)
            {
                return list;
            }

            for (int i = 0; i < array.Length; i++)
            {
                list.Add(array[i]);
            }

            return list;
        }
        /// <summary>
        /// An empty list returns null rather than an empty array, which callers such as Initialize
        /// treat as no selection.
        /// </summary>
        private String[] ConvertToStringArray(IList list)
        {
            int length = list.Count;

            if (length == 0)
            {
                return null;
            }

            string[] selectedROIs = new string[length];

            for (int i = 0; i < list.Count; i++)
            {
                selectedROIs[i] = (string)list[i];
            }

            return selectedROIs;
        }

        ////private helper logs a message and update error code
        private void LogUserRecoverableError(string why)
        {
            // Logs and fails the execution with code 8 but does not throw, so the calling code
            // decides whether to go on.
            Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
            performer.FailExecution(8);
        }

        /// <summary>
        /// Creates an attribute holding the parsed text value for a query comparison. The source
        /// dictionary supplies the tag's representation and the switch parses with invariant
        /// culture: "42" under representation 5 becomes int[] {42}. A missing definition leaves
        /// representation 0, which stores no value; text that does not parse throws.
        /// </summary>
        private IDataAttribute CreateDataAttribute(int tag, string valueString, string objectType)
        {
            IDataDictionary dictionary = null;
            int dorlelioRepresentation = 0;
            int dicomRepresentation = 0;

            if (sourceConnection is IGetDataDictionary)
            {
                dictionary = ((IGetDataDictionary)sourceConnection).Dictionary;
            }

            IDataAttributeDefinition dataAttributeDef = dictionary.get_AttributeDefinition((uint)tag);
            if (dataAttributeDef != null)
            {
                dorlelioRepresentation = dataAttributeDef.Representation;
                dicomRepresentation = dataAttributeDef.DICOMRepresentation;
            }

            IDataAttributeFactory attributeFactory = null;
            IDataAttribute dataAttribute = null;
            // Attributes come from the source connection when it is an attribute factory,
            // otherwise from the DEFAULT broker.
            if (sourceConnection is IDataAttributeFactory)
            {
                attributeFactory = (IDataAttributeFactory)sourceConnection;
                dataAttribute = attributeFactory.CreateDataAttribute((uint)tag, dorlelioRepresentation, dicomRepresentation, objectType);
            }
            else
            {
                dataAttribute = (IDataAttribute)Broker.CreateInstance("IDataAttribute", "DEFAULT");
            }

            switch (dorlelioRepresentation)
            {
                case 1:
                    var int16Value = new short[] { short.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).Int16 = int16Value;
                    break;
                case 3:
                    var uint16Value = new ushort[] { ushort.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).UInt16 = uint16Value;
                    break;
                case 5:
                    var int32Value = new int[] { Int32.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).Int32 = int32Value;
                    break;
                case 7:
                    var uint32Value = new uint[] { UInt32.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).UInt32 = uint32Value;
                    break;
                case 9:
                    var int64Value = new long[] { long.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).Int64 = int64Value;
                    break;
                case 15:
                    var stringValue = new string[] { valueString };
                    ((IDataAttributeWriteAccess)dataAttribute).String = stringValue;
                    break;
                case 11:
                    var singleValue = new float[] { float.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).Single = singleValue;
                    break;
                case 13:
                    var doubleValue = new double[] { Double.Parse(valueString, CultureInfo.InvariantCulture) };
                    ((IDataAttributeWriteAccess)dataAttribute).Double = doubleValue;
                    break;
                default:
                    break;
            }

            return dataAttribute;
        }

        /// <summary>
        /// Accesses each parent ROID of the pair on the source and returns the accessible ones as
        /// the query domain. Each ROID string adds exactly one entry to parentROIDsForQueryDomain,
        /// the accessed object's ROID or, when access failed, the string itself, which keeps it
        /// aligned with the pair's ROIDs. An accessible parent that is neither Series nor MFImage
        /// throws, and so does a missing ROIDs attribute.
        /// </summary>
        private OrderedCollection ObtainDomainForQuery(IDataObject roidQueryPair)
        {
            string[] parentROIDStrings = DAIUtil.GetDataROIDArrayValue(roidQueryPair, ROIDsTag);

            OrderedCollection parentObjects = null;

            if (parentROIDStrings != null)
            {
                parentObjects = new OrderedCollection(parentROIDStrings.Length);
                IPersistentDataObject parentDataObject = null;

                if (parentROIDsForQueryDomain == null)
                {
                    parentROIDsForQueryDomain = new ArrayList();
                }

                for (int i = 0; i < parentROIDStrings.Length; i++)
                {
                    try
                    {
                        parentDataObject = ((IDataAccess)sourceConnection).AccessObject(parentROIDStrings[i]);
                    }
                    catch (Exception e)
                    {
                        parentDataObject = null;
                        Log.LogInfo(LogEvent.imageTransfer, "Unable to access object for ROID: " + parentROIDStrings[i], e);
                    }
                    if (parentDataObject != null)
                    {
                        if (!((IDataObject)parentDataObject).IsKindOfType("MFImage")
                        && !((IDataObject)parentDataObject).IsKindOfType("Series"))
                        {
                            string error = "Selected ROIDs in ROIDQueryPairs can be  only Series or MFImage ROIDs";
                            throw new FailException(error);
                        }

                        parentObjects.Add(parentDataObject);
                        parentROIDsForQueryDomain.Add(parentDataObject.ROID);
                    }
                    else
                    {
                        parentROIDsForQueryDomain.Add(parentROIDStrings[i]);
                    }

                }
            }
            else
            {
                string error =
                "Missing mandatory attribute SelectROIDs in ROIDQueryPair";
                throw new FailException(error);
            }

            return parentObjects;
        }

        /// <summary>
        /// Sets expression and object type, then builds the sort list in the given order. A missing
        /// order means ascending 0, ASC gives 0 and DSC gives 1, both trimmed and case-insensitive;
        /// anything else throws. The sort key's text is parsed as a decimal tag number, and a
        /// textual NULL counts as a missing key.
        /// </summary>
        private void PopulateDataQuery(
            IDataQueryExpression queryExpression,
            string objectTypeString,
            IDataObject[] sortAttrArray,
            IDataQuery dataQuery,
            IDataQueryItemsFactory queryItemsFactory)
        {

            dataQuery.Expression = queryExpression;
            dataQuery.ObjectType = objectTypeString;

            IOrderedCollection sortAttributes = null;

            if (sortAttrArray != null)
            {
                sortAttributes = new OrderedCollection(sortAttrArray.Length);

                IDataSortAttribute dataSortAttribute = null;
                string sortOrder = null;

                for (int i = 0; i < sortAttrArray.Length; i++)
                {
                    dataSortAttribute = queryItemsFactory.CreateDataSortAttribute();

                    sortOrder = DAIUtil.GetStringValue(sortAttrArray[i],
                                                       QuerySortOrderTag);

                    string tagValueStr = DAIUtil.GetStringRepresentationOfValue(sortAttrArray[i],
                                                                                QuerySortKeyTag);

                    if (tagValueStr.ToUpper(CultureInfo.InvariantCulture).Equals("NULL"))
                    {
                        string error =
                            "missing mandatory 1 attribute Sort Tag in sort attribute ";
                        throw new FailException(error);
                    }

                    if (sortOrder == null)
                    {
                        dataSortAttribute.SortOrder = 0;
                    }

                    else if (sortOrder.Trim().ToUpper(CultureInfo.InvariantCulture).Equals("ASC"))
                    {
                        dataSortAttribute.SortOrder = 0;
                    }

                    else if (sortOrder.Trim().ToUpper(CultureInfo.InvariantCulture).Equals("DSC"))
                    {
                        dataSortAttribute.SortOrder = 1;
                    }
                    else
                    {
                        string error = "Sort order can be only ASC or DSC";
                        throw new FailException(error);
                    }


                    dataSortAttribute.Tag = UInt32.Parse(tagValueStr, CultureInfo.InvariantCulture);
                    ((IList)sortAttributes).Add(dataSortAttribute);
                }
                dataQuery.SortAttributes = (IList)sortAttributes;
            }
        }

        /// <summary>
        /// Evaluates within the parent domain and returns ROIDs in result order; a null result
        /// gives an empty array, not null.
        /// </summary>
        private string[] GetQueryResult(IDataQueryEvaluate queryEvaluate, IDataQuery dataQuery, OrderedCollection parentObjects)
        {

            IList resultList = queryEvaluate.EvaluateRestrictedDomain(dataQuery,
                                                                      parentObjects);
            int orderedRoidsSelecetedOnBrowserCount = 0;
            if (resultList != null)
            {
                orderedRoidsSelecetedOnBrowserCount = resultList.Count;
            }
            string selectedROID = null;
            string[] selectRoids = new string[orderedRoidsSelecetedOnBrowserCount];

            // Test-only recording, replaced on each call, so it holds the order of the latest
            // query pair.
            if (testCaseEvent != null) // cookies performer tests with anonymise.
            {
                orderedArray = new string[orderedRoidsSelecetedOnBrowserCount];
            }

            // this following for loop, populates roidsList in the order of the selection in the browser (each search result)
            for (int j = 0; j < orderedRoidsSelecetedOnBrowserCount; j++)
            {
                selectedROID = ((IPersistentDataObject)resultList[j]).ROID;
                selectRoids[j] = selectedROID;

                if (orderedArray != null)
                {
                    if (((IDataObject)resultList[j]).IsKindOfType("Frame"))
                    {
                        orderedArray[j] = DAIUtil.GetStringRepresentationOfValue((IDataObject)resultList[j], FrameNumberTag);
                    }
                    else
                    {
                        orderedArray[j] = DAIUtil.GetStringRepresentationOfValue((IDataObject)resultList[j], SOPInstanceUIDTag);
                    }
                }
            }
            return selectRoids;
        }
        /// <summary>
        /// TRUE needs neither tag nor value, EXISTS needs a tag, and every other type needs both.
        /// The value goes through CreateDataAttribute for typed comparisons, while MATCHES uses the
        /// raw text; an unknown type throws.
        /// </summary>
        private IDataQueryExpression CreateSimpleExpression(IDataObject expressionDataObject,
                                                 string expressionStr, string objectType,
                                                 IDataQueryExpressionFactory queryExpressionFactory)
        {
            var attributeTag = 0;
            string attributeValue = null;
            IDataQueryExpression queryExpression = null;

            if (expressionDataObject.HasAttribute(QueryAttributeTag))
            {
                attributeTag = DAIUtil.GetInt32Value(expressionDataObject, QueryAttributeTag);
            }
            else
            {
                if (!expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE"))
                {
                    string error =
                        "Attribute tag not present for query expression - " + expressionStr;
                    throw new FailException(error);
                }
            }

            attributeValue = DAIUtil.GetStringValue(expressionDataObject,
                                                    QueryAttributeValueTag);

            if (attributeValue == null
              && !expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE")
              && !expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("EXISTS")
            )
            {
                string error =
                    "Attribute value not present for query expression - " + expressionStr;
                throw new FailException(error);
            }

            IDataAttribute dataAttributeRef = attributeValue == null ? null : CreateDataAttribute(attributeTag, attributeValue, objectType);

            if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE"))
            {
                queryExpression = queryExpressionFactory.AlwaysTrue();
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("EQUALS"))
            {
                queryExpression = queryExpressionFactory.Equals((uint)attributeTag, dataAttributeRef.Value);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("GREATER"))
            {
                queryExpression = queryExpressionFactory.Greater((uint)attributeTag, dataAttributeRef.Value);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("GREATEREQUAL"))
            {
                queryExpression = queryExpressionFactory.GreaterEqual((uint)attributeTag, dataAttributeRef.Value);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("LESS"))
            {
                queryExpression = queryExpressionFactory.Less((uint)attributeTag, dataAttributeRef.Value);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("LESSEQUAL"))
            {
                queryExpression = queryExpressionFactory.LessEqual((uint)attributeTag, dataAttributeRef.Value);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("MATCHES"))
            {
                queryExpression = queryExpressionFactory.Matches((uint)attributeTag, attributeValue);
            }

            else if (expressionStr.ToUpper(CultureInfo.InvariantCulture).Equals("EXISTS"))
            {
                queryExpression = queryExpressionFactory.Exists((uint)attributeTag);
            }

            else
            {
                string error =
                    "Invalid expression type for Query ";
                throw new FailException(error);
            }

            return queryExpression;
        }

        private void HandleSkipMarker()
        {
            //Do Nothing, just allow the system to call an idle performer step
            if (LogEvent.imageTransfer.isOn)
            {
                Log.LogInfo(LogEvent.imageTransfer, "Pull result is \"SKIP\". Idle performer step.");
            }
        }

        /// <summary>
        /// The performer is finished only on the last STOP, which is every STOP for non-interactive
        /// transfers, and when there are no additional files or progress has reached NumberOfLeaves
        /// - 1, such as 9 with 10 leaves. Returns true after forcing the performer finished, false
        /// otherwise.
        /// </summary>
        private bool HandleStopMarker()
        {
            bool last = !interactive || performer.IsLastStopMarker;
            if (last)
            {
                if (!AdditionalFilesExist || performer.Progress == (NumberOfLeaves - 1)) // finished
                {
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(
                            LogEvent.imageTransfer,
                            "Pull result is \"STOP\". Finished transfer.");
                    }
                    performer.ForcePerformerFinished();
                    return true;
                }
            }
            return false; // not finished
        }

        /// <summary>
        /// END arriving before the performer is done is an error and throws.
        /// </summary>
        private void HandleEndMarker()
        {
            string error = "Pull result is \"END\" whereas performer expects more objects.";
            Log.LogUserRecoverableError(LogEvent.imageTransfer, error);
            throw new FailException(error);
        }

        /// <summary>
        /// CANCEL fails the execution with code 2; ExecuteStep then returns without flushing
        /// cookies.
        /// </summary>
        private void HandleCancelMarker()
        {
            string error = "Pull result is \"CANCEL\" whereas performer expects more objects.";
            Log.LogWarning(LogEvent.imageTransfer, error);
            performer.FailExecution(2);
        }

        #endregion

        #region Testing support
        /// <summary>
        /// Raised with the ordered SOP Instance UIDs / frame numbers of the queried objects.
        /// </summary>
        public static event TestCaseEvent ObtainOrderedROIDArray
        {
            // Static event, so subscribers receive the results of every instance.
            add { testCaseEvent += value; }
            remove { testCaseEvent -= value; }
        }

        //retreieving SOPInstance UID's in the order of exported unique identifier
        private void FireTestCaseEvent(string[] orderedArray)
        {
            // Logs each entry before raising the static test event.
            if (LogEvent.imageTransfer.isOn)
            {
                Log.LogInfo(LogEvent.imageTransfer, "Order of SOP Instance UID's/Frame Number to be exported :");

                for (int i = 0; i < orderedArray.Length; i++)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "SOPInstanceUID[" + i + "] or Frame Number:" + orderedArray[i]);
                }
            }

            if (testCaseEvent != null)
            {
                testCaseEvent(orderedArray);
            }
        }
        #endregion

        #region Properties
        public bool RoidsPendingForTransfer
        {
            set
            {
                roidsPendingForTransfer = value;
            }
        }

        /// <summary>
        /// Returns true, if any of the additional files are configured.
        /// </summary>
        public bool AdditionalFilesExist
        {
            get
            {
                // Both the source directory and the file list must be given; the target directory
                // is optional.
                if ((additionalFilesSourceDir != null) && (additionalFiles != null))
                {
                    return true;
                }
                return false;
            }
        }

        public bool SF2MFConversionRequired
        {
            get { return sf2mfConversionRequired; }
        }

        public string SessionID
        {
            get { return this.sessionStoreID; }
            set { this.sessionStoreID = value; }
        }

        #endregion

        #region private helper functions

        /// <summary>
        /// Fills the IHE media templates in the home directory of the target repository.
        /// </summary>
        /// <param name="splitPatient"></param>
        /// <param name="patientDetails"></param>
        /// <param name="disc"></param>
        public void FillIHEMediaTemplates(bool splitPatient, List<string[]> patientDetails, IHEMediaUtilities.SplitConstants disc)
        {
            // Only targets exposing a DICOM home directory receive the templates; others are
            // skipped without notice.
            IDICOMHomeDir homeDirectory = this.TargetRepository as IDICOMHomeDir;
            if (homeDirectory != null)
            {
                IHEMediaUtilities.FillTemplates(splitPatient, this.inParam, homeDirectory.DICOMHomeDir, patientDetails, disc);
            }
        }

        /// <summary>
        /// Copies the IHE information files to the given directory.
        /// </summary>
        /// <param name="homeDir"></param>
        public void CopyIHEMediaFiles(string homeDir)
        {
            // The inner exception's message goes into the session message table before the error
            // is wrapped in a FailException.
            try
            {
                IHEMediaUtilities.CopyIHEInformation(homeDir);
            }
            catch (Exception exception)
            {
                if (exception.InnerException != null)
                {
                    SessionStoreUtils.AddMessageToSessionTable(this.sessionStoreID, LogEvent.iheConfigError, new string[] { exception.InnerException.Message }, null, 102);
                }

                throw new FailException(exception.Message, exception);
            }
        }

        ////Inparams and configuration callout
        private void LoadSourceAndTargetConfiguration()
        {
            // Reads the source and target IDs from the in-parameters and looks up their repository
            // definitions. An InitializationException is swallowed and leaves the definitions
            // null; any other failure is logged and rethrown as FailException 8/4103.
            try
            {
                sourceRepositoryIdStr = DAIUtil.GetStringValue(inParam, SourceRepositoryIdTag);
                targetRepositoryIdStr = DAIUtil.GetStringValue(inParam, TargetRepositoryIdTag);
                //Configuration misconfiguration does not lead to exception!
                ConfigurationAccessLayer config = Factory.ConfigurationAccessLayer;
                if (targetRepositoryIdStr != null)
                {
                    targetConfig = config.GetRepositoryDefinition(targetRepositoryIdStr);
                }
                if (sourceRepositoryIdStr != null)
                {
                    sourceConfig = config.GetRepositoryDefinition(sourceRepositoryIdStr);
                }
            }
            catch (InitializationException)
            {
            }
            catch (Exception any)
            {
                string why = "inParameters not ok";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, why, any);
                throw new FailException(why, any, 8, 4103);
            }
        }

        ////repository loader and initializer, initializer should become a method in repository interface
        /// <summary>
        /// Creates the source and target repositories.
        /// </summary>
        public void LoadSourceAndTargetRepository()
        {
            // SessionID must be set before this call, since it is copied into each repository
            // here. A source is optional, but a source ID that yields no repository fails with
            // error code 4. The target is a multi-format sink when TargetImageFileFormat is given,
            // otherwise the repository of the target ID, which then must be present.
            IDataRepositoryFactory repositoryFactory = Factory.DataRepositoryFactory;
            if (sourceRepositoryIdStr != null)
            {
                sourceRepository = repositoryFactory.CreateDataRepository(sourceRepositoryIdStr);
                if (sourceRepository == null)
                {
                    String why = "The source RepositoryID '" + sourceRepositoryIdStr + "' was not found in ConfigurationRepository";
                    Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                    var exc = new FailException(why);
                    exc.ErrorCode = 4;
                    throw exc;
                }
                // The repository's own configuration replaces the definition read in the
                // constructor.
                if (sourceRepository is IConfiguration)
                {
                    sourceConfig = ((IConfiguration)sourceRepository).ConfigurationData;
                }
                if (sourceRepository is ISessionID)
                {
                    ((ISessionID)sourceRepository).SessionID = this.sessionStoreID;
                }
            }

            string imageFileFormat = DAIUtil.GetStringValue(inParam, TargetImageFileFormatTag);
            if (imageFileFormat != null)
            {
                this.TargetConfigForImageFileFormat(imageFileFormat);
            }
            else
            {
                if (targetRepositoryIdStr == null)
                {
                    String why = "In parameters does not contain target repository id. Hence target is unknown";
                    Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                    var exc = new FailException(why);
                    exc.ErrorCode = 8;
                    exc.ErrorCode = 4103;
                    throw exc;
                }
                targetRepository = repositoryFactory.CreateDataRepository(targetRepositoryIdStr);
            }


            if (targetRepository is IConfiguration)
            {
                targetConfig = ((IConfiguration)targetRepository).ConfigurationData;
            }
            if (targetRepository is ISessionID)
            {
                ((ISessionID)targetRepository).SessionID = this.sessionStoreID;
            }
            // Read after targetConfig has been replaced, so it comes from the repository's
            // configuration when that exists.
            clusterLevelType = ConfigUtil.GetConfiguredBulkClusterLevel(targetConfig);

            //Copy HomeDir value set in in-params to repository created. Getting and Setting this IDicomHomeDir interface directly.
            string inParamsHmDir = DAIUtil.GetStringValue(inParam, HomeDirTag);
            // An in-parameter home directory overrides the target's for export performers and the
            // source's for import performers; without performer configuration it is ignored.
            if ((inParamsHmDir != null) && (configData != null))
            {
                //To set the target repository home directory to the value it has in in-params.
                if (configData.IsKindOfType("ExportPerformer"))
                {
                    if (targetRepository is IDICOMHomeDir)
                        ((IDICOMHomeDir)targetRepository).DICOMHomeDir = inParamsHmDir;
                }
                //Source repository home directory had to be copied from inParams if performer was import family
                else if ((sourceRepository != null) && (configData.IsKindOfType("ImportPerformer")) && (sourceRepository is IDICOMHomeDir))
                {
                    ((IDICOMHomeDir)sourceRepository).DICOMHomeDir = inParamsHmDir;
                }
            }
        }

        /// <summary>
        /// Builds and initializes a multi-format sink as target. The broker context comes from the
        /// built-in map or the MultiFormatWall by upper-cased format, and finding none fails with
        /// error code 2. The generated configuration carries the context, a home directory and all
        /// attributes of TargetRepositoryDataObjects, then receives the file name pattern and frame
        /// rate from the in-parameters.
        /// </summary>
        private void TargetConfigForImageFileFormat(string formatType)
        {
            string imagingContext = null;
            string imagingContextID = null;

            imagingContextID = (string)formatType2BrokerContext[formatType.ToUpperInvariant()];

            if (imagingContextID == null)
            {
                Wall multiFormatWall = Wall.RootGetWall("MultiFormatWall");
                if (multiFormatWall != null)
                {
                    imagingContextID = multiFormatWall.GetString(formatType.ToUpperInvariant(), null);
                }

                if (imagingContextID == null)
                {
                    String why = "No matching broker context obtained for format type " + formatType;
                    Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                    var exc = new FailException(why);
                    exc.ErrorCode = 2;
                    exc.AlreadyLogged = true;
                    throw exc;
                }
            }

            imagingContext = "Zentevik.EvvaVex.Private.Connectivity.MultiFormat.MultiFormatSink";

            var imageFileFormatConfigData = (IHierarchicalDataObject)Broker.CreateInstance("IHierarchicalDataObject", "DEFAULT");
            ((IDataObject)imageFileFormatConfigData).Init("ImageFileFormatRepository");
            DAIUtil.SetStringValue((IDataObject)imageFileFormatConfigData, ImageFileFormatTag, imagingContextID);
            DAIUtil.SetStringValue((IDataObject)imageFileFormatConfigData, HomeDirTag, this.homeDir);

            IDataObject settings = DAIUtil.GetDataObjectValue(inParam, TargetRepositoryDataObjectsTag);
            if (settings != null)
            {
                DAIUpdateUtil.MoveAllAttributes(settings, (IDataObject)imageFileFormatConfigData, false);
            }

            // A sink that cannot be created fails with error code 4.
            targetRepository = (IDataRepository)Factory.CreateInstance(imagingContext);  // or: configured class name

            if (targetRepository == null)
            {
                string why = "Error creating target repository with ComClassID " + imagingContext + ".";
                Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                FailException exception = new FailException(why);
                exception.AlreadyLogged = true;
                exception.ErrorCode = 4;
                throw exception;
            }

            DAIUpdateUtil.MoveDataAttribute(RAVisionFileFormatPatternTag, inParam, RAVisionFileFormatPatternTag, (IDataObject)imageFileFormatConfigData, false);
            DAIUpdateUtil.MoveDataAttribute(PgdmFrameRateTag, inParam, PgdmFrameRateTag, (IDataObject)imageFileFormatConfigData, false);
            targetRepository.Init((IDataObject)imageFileFormatConfigData);
        }

        /// <summary>
        /// The push extension used between the push scheduler and the target connection.
        /// </summary>
        public IPushExtension PushExtension
        {
            get
            {
                return this.pushExtension;
            }
        }

        /// <summary>
        /// Connects to the target and the source repositories and prepares the sink connection.
        /// </summary>
        public void ConnectToSourceAndTarget()
        {
            // Target connects before source, because the source is told about the target's
            // dictionary, configuration and connection. Fails with error code 4 when
            // LoadSourceAndTargetRepository left no target.
            if (targetRepository == null)
            {
                String why = "Error connecting to target repository, un initialized repository";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, why);
                FailException exc = new FailException(why);
                exc.ErrorCode = 4;
                throw exc;
            }

            IRepositoryInfo repositoryInfo = targetRepository as IRepositoryInfo;
            if (repositoryInfo != null)
            {
                IDataObject info = repositoryInfo.RepositoryInfo;
                // When only FAT is allowed and the target reports a file system, anything other
                // than FAT, FAT16 or FAT32, compared case-sensitively, fails with error 3, sub
                // code 4106, after a session message. NTFS is rejected; an unreported type passes.
                if (info != null && allowOnlyFAT)
                {
                    bool success = false;
                    string fileSystem = DAIUtil.GetStringValue(info, FileSystemTypeTag, out success);
                    if (success
                        && string.Compare(fileSystem, "FAT16") != 0
                        && string.Compare(fileSystem, "FAT32") != 0
                        && string.Compare(fileSystem, "FAT") != 0)
                    {
                        string why = "Inserted media is formatted with the file system \"" + fileSystem + "\", which is not supported";
                        Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                        SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.invalidFS, 101);
                        FailException exc = new FailException(why);
                        exc.ErrorCode = 3;
                        exc.SubErrorCode = 4106;
                        throw exc;
                    }
                }
            }

            IDataDictionary targetDictionary = null;
            if (targetRepository is IGetDataDictionary)
            {
                targetDictionary = ((IGetDataDictionary)targetRepository).Dictionary;
            }

            IDICOMAssociationContext associationContext = targetRepository as IDICOMAssociationContext;
            if (associationContext != null)
            {
                // The association is marked for storing before the connection is opened.
                associationContext.AssociationUsage = AssociationContextConstants.Store;
            }

            targetConnection = targetRepository.ConnectToRepository();
            if (inParam != null && targetConnection is IInParamsConfiguration)
            {
                ((IInParamsConfiguration)targetConnection).InParamsData = inParam;
            }

            if (sourceRepository != null)
            {
                // Before connecting, a source that accepts a usage context is given the target's
                // dictionary and configuration.
                if (sourceRepository is ISetUsageContext && targetDictionary != null)
                {
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransfer, "Telling source about target dictionary and config");
                    }
                    ((ISetUsageContext)sourceRepository).SetACPImportContext(targetDictionary, targetConfig);
                }
                sourceConnection = sourceRepository.ConnectToRepository();
                sourceRepositoryClient = new RepositoryClient(sourceConnection);
                if (inParam != null && sourceConnection is IInParamsConfiguration)
                {
                    ((IInParamsConfiguration)sourceConnection).InParamsData = inParam;
                }
                if (sourceConnection is ISessionID)
                {
                    ((ISessionID)sourceConnection).SessionID = sessionStoreID;
                }
                // The source connection learns which target repository, connection and
                // configuration it feeds.
                if (sourceConnection is ISetConnectionUsageContext)
                {
                    ((ISetConnectionUsageContext)sourceConnection).SetACPImportContext(targetRepository, targetConnection, targetConfig);
                }
            }

            if (targetConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)targetConnection).SetACPExportContext(sourceRepository, sourceConnection, sourceConfig);
            }
            if (targetConnection is ISessionID)
            {
                ((ISessionID)targetConnection).SessionID = sessionStoreID;
            }

            // A push extension sits between scheduler and target when forced or when the target
            // connection is not a sink; it filters pushed objects against the target dictionary
            // when the two configurations call for it.
            if (forcePushExtension || !(targetConnection is IDataSinkConnection))
            {
                pushExtension = (IPushExtension)Broker.GetBroker("DEFAULT").CreateInstance("IPushExtension");
                pushExtension.Init(targetConnection, targetConfig, useBulkDataClusterAtPushSide, clusterLevelType);
                if (targetDictionary != null && ConfigUtil.NeedTargetPushFiltering(sourceConfig, targetConfig))
                {
                    pushExtension.Filtering(true, targetDictionary);
                }
                sinkConnection = (IDataSinkConnection)pushExtension;
            }
            else
            {
                sinkConnection = (IDataSinkConnection)targetConnection;
            }

            if (sinkConnection is ISessionID)
            {
                ((ISessionID)sinkConnection).SessionID = sessionStoreID;
            }
        }

        /// <summary>
        /// Source repository, its client and target repository must all exist; otherwise error code
        /// 4.
        /// </summary>
        private void CheckRepositories()
        {
            if ((sourceRepositoryClient == null)
              || (targetRepository == null)
              || (sourceRepository == null)
             )
            {
                String why = "Error connecting to source and target repositories, un initialized repository / repositoryclient";
                Log.LogNonRecoverableError(LogEvent.imageTransfer, why);
                FailException exc = new FailException(why);
                exc.ErrorCode = 4;
                throw exc;
            }
        }

        /// <summary>
        /// Decides whether to estimate and, as side effects, sets the DICOMDIR reserve factor,
        /// targetCapacity and targetFreeCapacity. An explicit in-parameter wins and only TRUE
        /// enables; otherwise it needs enableSizeEstimation, an admin-capable target connection
        /// and, in media-only mode, a DICOMMediaRepository target. Without a known free space the
        /// result is false.
        /// </summary>
        private bool IsSizeEstimationsRequired
        {
            get
            {
                var isSizeEstimationRequired = false;

                //GetUserChoice
                if (inParam.HasAttribute(PerformSizeEstimationTag))
                {
                    var sizeEstimationTagValue = DAIUtil.GetStringValue(inParam, PerformSizeEstimationTag);

                    if (string.Compare(sizeEstimationTagValue, "TRUE", true, CultureInfo.InvariantCulture) == 0)
                    {
                        isSizeEstimationRequired = true;
                    }
                }
                else if (this.enableSizeEstimation &&
                         (targetConnection is IDataRepositoryAdmin))
                {
                    if (!this.sizeEstimationForMediaOnly)
                        isSizeEstimationRequired = true;
                    //GetGlobalUserChoice
                    else if (targetConnection is IConfiguration)
                    {
                        IDataObject targetRepoConfig = ((IConfiguration)targetConnection).ConfigurationData;
                        isSizeEstimationRequired = targetRepoConfig != null && targetRepoConfig.IsKindOfType("DICOMMediaRepository");
                    }
                }

                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "doSizeEstimation Boolean Value :" + isSizeEstimationRequired);
                }

                // For external and virtual media, we may need reserve space for for dicomdir.
                if (isSizeEstimationRequired && targetConnection is IDataRepositoryAdmin)
                {
                    if (targetConfig.HasAttribute(DicomDirSpaceReserveFactorTag))
                    {
                        bool success = false;
                        double reserveFactor = DAIUtil.GetDoubleValue(targetConfig, DicomDirSpaceReserveFactorTag, ref success);

                        if (success)
                        {
                            this.dicomDirSpaceReserveFactor = reserveFactor;
                        }
                    }

                    try
                    {
                        // BulkFree is a percentage: capacity 4,700,000,000 with 25 percent free
                        // gives 4,700,000,000 × 25 / 100 = 1,175,000,000. A FailException while
                        // reading leaves the previous values in place.
                        this.targetCapacity = ((IDataRepositoryAdmin)targetConnection).BulkCapacity;
                        if (this.targetCapacity == -1) // NO RESTRAINTS!
                        {
                            this.targetFreeCapacity = -1;
                        }
                        else
                        {
                            float targetPercentFree = ((IDataRepositoryAdmin)targetConnection).BulkFree;
                            this.targetFreeCapacity = (long)(targetCapacity * targetPercentFree) / 100;
                            if (LogEvent.imageTransfer.isOn)
                            {
                                Log.LogInfo(LogEvent.imageTransfer, "Target Capacity : " + this.targetCapacity + "\nTarget Free : " + targetPercentFree + " dicomDirSpaceReserveFactor:" + this.dicomDirSpaceReserveFactor);
                            }
                        }
                    }
                    catch (FailException)
                    {
                        // swallow exception : we are doing best effort stuff anyway
                    }
                }
                if (this.targetFreeCapacity == -1) // NO RESTRAINTS!
                {
                    isSizeEstimationRequired = false; // is not going to be checked, so why estimate...
                }

                return isSizeEstimationRequired;
            }
        }

        /// <summary>
        /// Creates and initializes the pull client for the given selection.
        /// </summary>
        /// <param name="selection"></param>
        public void PreparePullClient(string[] selection)
        {
            // Runs after ConnectToSourceAndTarget, since it needs both repositories and the source
            // client. The size estimation decision, a pending throttle rate, transfer settings and
            // usage contexts are all applied before InitializePull receives the selection, and the
            // size estimation flag is passed just after it.
            CheckRepositories();

            //Decide whether to do KByte perdiction
            doSizeEstimation = IsSizeEstimationsRequired;
            IDataDictionary dictionary = null;
            if (targetRepository is IGetDataDictionary)
            {
                dictionary = ((IGetDataDictionary)targetRepository).Dictionary;
            }

            pullClient = sourceRepositoryClient.PullClient;

            // A rate set before the pull client existed is applied to it now.
            if (this.throttlingRate != -1)
            {
                var throttleConnection = pullClient as IThrottleConnection;

                if (throttleConnection != null)
                {
                    throttleConnection.Throttle(throttleType, throttlingRate);
                }
            }

            ITransferSettings transferSettings = new TransferSettings(sourceConfig, targetConfig, sourceConnection, targetConnection, inParam);
            sf2mfConversionRequired = MR8BitsAllowed(transferSettings, targetConfig);
            transferSettings.SF2MFConversionRequired = sf2mfConversionRequired;

            // If roid order sensitive processing is requested in the in-parameters, pass it to the transfer settings.
            string userRoidOrderChoice = DAIUtil.GetStringValue(inParam, ROIDOrderSensitiveProcessingTag);

            if (userRoidOrderChoice != null)
            {
                // Only true or false, ignoring case, are accepted; anything else fails with
                // 8/4103. When absent, the transfer settings keep their own value.
                if (userRoidOrderChoice.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                    transferSettings.ROIDOrderSensitiveProcessing = true;
                else if (userRoidOrderChoice.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                    transferSettings.ROIDOrderSensitiveProcessing = false;
                else
                {
                    Log.LogNonRecoverableError(LogEvent.imageTransfer, "inParameters: ROIDOrderSensitiveProcessing must be TRUE/FALSE");
                    FailException fe = new FailException("inParameters: ROIDOrderSensitiveProcessing must be TRUE/FALSE");
                    fe.ErrorCode = 8;
                    fe.SubErrorCode = 4103;
                    throw fe;
                }
            }

            if (pullClient is ISetUsageContext)
            {
                ((ISetUsageContext)pullClient).SetACPImportContext(dictionary, targetConfig);
            }

            if (inParam != null && (pullClient is IInParamsConfiguration))
            {
                ((IInParamsConfiguration)pullClient).InParamsData = inParam;
            }

            // The selection is handed over together with the frame selection switch and the
            // transfer settings.
            pullClient.InitializePull(selection, allowFrameSelection, transferSettings);

            ((IGetNrOfLeaves)pullClient).SizeEstimationEnabled = doSizeEstimation;
            LogPullClient("Initialized PullClient with selection");
        }

        /// <summary>
        /// Initialization steps not executed in constructor is executed here.
        /// 0 - repository connections
        /// 1 - check available media size
        /// 2 - initialize pull client
        /// 3 - perform size estimation
        /// 4 - start the transfer
        /// </summary>
        public void Initialize(string[] roidArray, IDataObject[] roidQueryArray)
        {
            //We should have either ROIDs or ROIDQueryPairs by now.
            //The query object is used to query the source for ROIDs, which are then passed on to the pullclient.
            string why = "";
            // Both plain ROIDs and query pairs mark the execution failed with code 8, and
            // initialization then carries on with the query results replacing the ROIDs.
            if ((roidArray != null) && (roidQueryArray != null))
            {
                why = "In parameters can/should have only one of the 2 attributes namely PIM_SELECTED_ROIDS and PIM_ROID_QUERY_PAIRS";
                LogUserRecoverableError(why);
            }

            //repositories
            LoadSourceAndTargetRepository();

            ConnectToSourceAndTarget();

            // A throttle rate set before the connections existed is reapplied to them; the rate is
            // checked again under the same lock Throttle and Unthrottle use.
            if (this.throttlingRate != -1)
            {
                lock (lockObjForThrottling)
                {
                    if (this.throttlingRate != -1)
                    {
                        this.Throttle(this.throttlingRate);
                    }
                }
            }

            //query the source for ordered list of selected roids of query elements
            if ((roidQueryArray != null) && (roidQueryArray.Length > 0))
            {
                roidArray = PerformQueryOnSource(roidQueryArray);
            }

            // A non-interactive transfer without ROIDs, for example after an empty query result,
            // fails with code 8 and stops here.
            if (!interactive && (roidArray == null))
            {
                why = "No Objects in Pull , query on the source connectiondid not return any results"; //Avoid multiple log events from performer.
                LogUserRecoverableError(why);
                return; // if non-interactive step, no ObjectsProduced or pull size estimate error
            }

            // Test hook: the recorded result order is published once and cleared; a single result
            // is not published.
            if (this.orderedArray != null && this.orderedArray.Length > 1) // testcase exception!
            {
                FireTestCaseEvent(this.orderedArray);
                this.orderedArray = null;
            }

            PreparePullClient(roidArray);
            if (!interactive)
            {
                if (NumberOfLeaves == 0)
                {
                    why = "No Objects in Pull, Number of leaves fall back to 0"; //Avoid multiple log events from performer.
                    LogUserRecoverableError(why);
                    return; // if non-interactive step, no ObjectsProduced or pull size estimate error
                }
            }

            // Cookie setup needs the source dictionary and the target configuration, so it follows
            // the pull client setup; running out of target space fails the execution with code
            // 4101 and ends initialization.
            CollectCookieAttribute();
            try
            {
                PerformSizeEstimation();
            }
            catch (NotEnoughResourcesException)
            {
                performer.FailExecution(4101);
                return;
            }

            // The performer sets up progress tracking here, before transferProgressTracker is
            // handed to the push scheduler below.
            performer.InitializeProgressTracker(pushExtension);
            InitializeServiceSessionDelegate(performer);

            //Support for Audit Trail Logging
            if (AuditTrailUtil.IsAuditEnabled)
            {
                InitializeAuditTrail(auditTrailComponent, roidArray);
            }

            CreateAndInitializePullScheduler(transferProgressTracker, roidArray);

            // Both connections are told the transfer runs once the schedulers are started.
            if (sourceConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)sourceConnection).TransferInProgress = true;
            }

            if (targetConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)targetConnection).TransferInProgress = true;
            }

            if (LogEvent.imageTransfer.isOn)
            {
                Log.LogInfo(LogEvent.imageTransfer, "initialization complete, actual transfer is starting");
            }

            // For virtual repository targets the additional files are copied now, before any
            // images; for other targets ReleaseResources copies them at the end.
            if (targetConfig != null && targetConfig.IsKindOfType("DICOMVirtualRepository") == true)
            {
                try
                {
                    TransferAdditionalFiles();
                }
                catch (Exception e)
                {
                    if (LogEvent.performer.IsOn)
                    {
                        Log.LogStackTrace(LogEvent.performer, e);
                    }

                    throw new FailException("Transfer of Additional Files failed, Caught exception: " + e.GetType().FullName, e);
                }
            }

            // Init IAppControllerPlugins
            iConPlugIns = PluginUtil.InitConnectionPlugin(targetConfig, targetRepositoryIdStr, TargetRepository, TargetConnection, "Import");

            // Media targets get an MPPS import processor besides the configured connection
            // plugins; all of them are disposed when the target connection is closed.
            if (RepositoryUtil.GetRepositoryTypeFromConfig(TargetConfig) == RepositoryType.DICOMMediaRepository)
            {
                MPPSImportProcessor mppsPlugin = new MPPSImportProcessor();
                mppsPlugin.Initialize(targetRepositoryIdStr, TargetRepository, TargetConnection,
                                      "Import");

                if (iConPlugIns == null)
                    iConPlugIns = new ArrayList();

                iConPlugIns.Add(mppsPlugin);

            }
        }

        private void CopyDicomViewer(string baseLocation)
        {
            FileCopyUtils.CopyDICOMViewer(baseLocation);
        }

        ////Annotate Status TAG
        /// <summary>
        /// Annotate the statustag based on result of PushScheduler and PullClient delivery.
        /// </summary>
        public bool AnnotateStatusTags(Int32 performerStatusTag, int newStatus)
        {
            // Status 3 keeps the push scheduler's failures out of the pulled state; any other
            // status first marks their parents as not pulled, so they land in the failed set.
            // Completed objects become COMPLETED; failed ones FAILED for status 4, PARTLY_ACCEPTED
            // for 3 and CANCELLED otherwise. Returns false when no annotation level applies.
            ISet completedObjects, failedObjects;
            uint resultTag = (uint)performerStatusTag;

            LogPullClient("Start tag annotation");

            if (newStatus != 3)
            {
                AnnotateFailedObjectsInRepositoryClient();
            }
            GetAnnotationInfo(resultTag, out completedObjects, out failedObjects);

            if ((null == completedObjects) || (null == failedObjects))
            {
                return false;
            }
            string completedTag = "COMPLETED";
            StatusTagAnnotater.AnnotateSet(completedObjects, resultTag, completedTag);
            if (newStatus == 4)
            {
                StatusTagAnnotater.AnnotateSet(failedObjects, resultTag, "FAILED");
            }
            else
            {
                if (newStatus == 3)
                {
                    StatusTagAnnotater.AnnotateSet(failedObjects, resultTag, "PARTLY_ACCEPTED");
                }
                else
                {
                    StatusTagAnnotater.AnnotateSet(failedObjects, resultTag, "CANCELLED");
                }
            }
            return true;
        }

        /// <summary>
        /// Compares transferred object hierarchy parent to the selected roid in the selection level and retrieves the successfully transferred and failed transfer objects.
        /// </summary>
        /// <param name="performerStatusTag"></param>
        /// <param name="completedObjects">list of objects successfully transferred</param>
        /// <param name="failedObjects">list of objects with failed transfer</param>
        public void GetAnnotationInfo(uint performerStatusTag, out ISet completedObjects, out ISet failedObjects)
        {
            // Asks the pull client for completed and failed objects at the annotation level. Image
            // level is queried as Series, whose results carry lists of image UIDs resolved to
            // image objects afterwards; other levels drop those lists. When original ROIDs were
            // given and the source maps UIDs to ROIDs, each object is replaced by its counterpart
            // in the original selection.
            completedObjects = null;
            failedObjects = null;

            string annotationLevel = StatusTagAnnotater.GetAnnotationLevel(performerStatusTag, sourceConnection, sourceConfig);
            if (annotationLevel == null)
            {
                return;
            }
            string objectType = annotationLevel;

            if (annotationLevel == "Image")
            {
                objectType = "Series";
            }

            completedObjects = new Set();
            failedObjects = new Set();


            pullClient.GetPulledStatus(objectType, completedObjects, failedObjects);

            if (annotationLevel == "Image")
            {
                completedObjects = GetAnnotationImageObjects(completedObjects);
                failedObjects = GetAnnotationImageObjects(failedObjects);
            }
            else
            {
                //separate the ROIDs from SOP Instances
                completedObjects = RemoveImageSopInstances(completedObjects);
                failedObjects = RemoveImageSopInstances(failedObjects);
            }
            if (inParam.HasAttribute(OriginalROIDsTag)
                && (sourceConnection is IDataDICOMUIDToROID))
            {
                completedObjects = GetAnnotationDataObjects(annotationLevel, completedObjects);
                failedObjects = GetAnnotationDataObjects(annotationLevel, failedObjects);
            }
        }


        /// <summary>
        /// Maps the given objects to the objects of the original selection.
        /// </summary>
        /// <param name="objectLevel"></param>
        /// <param name="objectList"></param>
        private ISet GetAnnotationDataObjects(string objectLevel, ISet objectList)
        {
            // Maps each object to the object of the original selection: through GetOriginalROID
            // when its ROID was selected, otherwise through its Series Instance UID on the source.
            // At examination level the first child series is mapped and its parent taken. Any
            // failing lookup keeps the object itself, and the result holds no duplicates.
            ISet annotationDataObjectList = new Set();
            var objListEnumerator = objectList.GetEnumerator();
            IDataObject temporaryDataObject = null;
            IDataObject matchingDataObject = null;
            while (objListEnumerator.MoveNext())
            {
                if (objListEnumerator.Current is IStorableObject)
                {
                    temporaryDataObject = ((IStorableObject)objListEnumerator.Current).OriginalDataObject;
                }
                else
                {
                    temporaryDataObject = (IDataObject)objListEnumerator.Current;
                }

                //This would be the final value that needs to be added to the set
                matchingDataObject = temporaryDataObject;
                // Tells the access step below to move back up to the examination when the match
                // came through a series UID.
                bool mappedByUid = false;

                var roid = GetOriginalROID(((IPersistentDataObject)temporaryDataObject).ROID);

                if (roid == null)
                {
                    mappedByUid = true;
                    //Object does not exist in the selected list of ROIDs, which means there is mapping needed.
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransfer, "Getting original object's roid usingIDataDICOMUIDToROID interface for roid:" + ((IPersistentDataObject)temporaryDataObject).ROID);
                    }

                    //For the examination level, step down to the first series, which has the matching UID.
                    if (objectLevel.Equals("Examination"))
                    {
                        // An examination without children cannot be mapped by UID and is kept as
                        // it is.
                        var children = ((IHierarchicalDataObject)temporaryDataObject).Children;

                        if (children == null || children.Count <= 0)
                        {
                            if (annotationDataObjectList.Contains(matchingDataObject))
                                continue;
                            annotationDataObjectList.Add(matchingDataObject);
                            continue;
                        }
                        temporaryDataObject = (IDataObject)children[0];
                    }

                    try
                    {
                        String uid = DAIUtil.GetStringValue(temporaryDataObject, SeriesInstanceUIDTag);
                        roid = ((IDataDICOMUIDToROID)sourceConnection).DicomObjectTypeUidToROIDRestrictedDomain("Series", uid, null);
                    }
                    catch (Exception exc)
                    {
                        if (LogEvent.imageTransfer.isOn)
                        {
                            Log.LogInfo(LogEvent.imageTransfer, "Exception while accessing roid using IDataDICOMUIDToROID interface: " + exc.GetType().FullName, exc);
                        }

                        if (!annotationDataObjectList.Contains(matchingDataObject))
                        {
                            annotationDataObjectList.Add(matchingDataObject);
                        }

                        continue;
                    }
                }

                IPersistentDataObject dataObject = null;
                try
                {
                    dataObject = ((IDataAccess)sourceConnection).AccessObject(roid);
                }
                catch (Exception e)
                {
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransfer, "Accessing object from source with roid:'" + roid + "' failed", e);
                    }
                }

                if (dataObject != null)
                {
                    if (objectLevel.Equals("Examination") && mappedByUid)
                    {
                        dataObject = (IPersistentDataObject)((IHierarchicalDataObject)dataObject).Parent;
                    }
                }
                else
                {
                    dataObject = (IPersistentDataObject)matchingDataObject;
                }

                if (!annotationDataObjectList.Contains(dataObject))
                {
                    annotationDataObjectList.Add(dataObject);
                }
            }

            return annotationDataObjectList;
        }

        private void AnnotateFailedObjectsInRepositoryClient()
        {
            // Marks the parent of each leaf that was not pushed, plus the leaf that failed, as not
            // pulled, so the pulled status reports it as failed. For a frame the parent of its
            // image is marked, and the parent of any associated object returned by the pull client
            // is marked too.
            if (pushScheduler == null)
            {
                return;
            }
            var skippedObjects = pushScheduler.NotPushedDataObjects;
            var failedObject = pushScheduler.FailedDataObject;
            if (failedObject != null)
            {
                if (skippedObjects == null)
                {
                    skippedObjects = new ArrayList();
                }
                skippedObjects.Add(failedObject);
            }

            if (skippedObjects != null)
            {
                var enumerator = skippedObjects.GetEnumerator();
                while (enumerator.MoveNext())
                {

                    var skippedObject = ((IStorableObject)enumerator.Current);
                    if (skippedObject.IsLeaf)
                    {
                        if (skippedObject.IsKindOfObjectType("Frame"))
                        {
                            skippedObject = skippedObject.ParentKey.StorableObject;
                        }
                        skippedObject.ParentKey.StorableObject.IsPulled = false;

                        IStorableObject sop = null;
                        object associatedObject = this.pullClient.GetAssociatedObject((IDataObject)skippedObject);
                        if (associatedObject != null)
                        {
                            if (associatedObject is IStorableObject)
                            {
                                sop = (IStorableObject)associatedObject;
                            }
                            else
                            {
                                sop = this.sourceRepositoryClient.RepositoryCache.AddStorableObject((IDataObject)associatedObject);
                            }
                        }

                        if (sop != null)
                        {
                            sop.ParentKey.StorableObject.IsPulled = false; // This object might not have been processed at all!
                        }
                    }
                }
            }
        }

        /// <summary>
        /// uses the objectList and converts elements to  list of IDataObjects.
        /// </summary>
        /// <param name="imageUIDList"></param>
        /// <returns></returns>
        private ISet GetAnnotationImageObjects(ISet imageUIDList)
        {
            // Resolves each list of image UIDs to image objects on the source; non-list entries
            // are dropped, and UIDs that cannot be resolved or accessed are skipped after logging.
            ISet imageObjectList = new Set();
            var objListEnumerator = imageUIDList.GetEnumerator();
            while (objListEnumerator.MoveNext())
            {
                if (objListEnumerator.Current is IList)
                {
                    IList imageUIDs = (ArrayList)objListEnumerator.Current;

                    for (int i = 0; i < imageUIDs.Count; i++)
                    {
                        String roid = null;
                        try
                        {
                            roid = ((IDataDICOMUIDToROID)sourceConnection).DicomObjectTypeUidToROIDRestrictedDomain("Image", (string)imageUIDs[i], null);
                        }
                        catch (Exception e)
                        {
                            Log.LogInfo(LogEvent.imageTransfer, "Unable to get the roid from UID" + imageUIDs[i], e);
                        }

                        IDataObject accessedObject = null;
                        try
                        {
                            accessedObject = ((IDataAccess)sourceConnection).AccessObject(roid);
                        }
                        catch (Exception e)
                        {
                            Log.LogInfo(LogEvent.imageTransfer, "Access object failed for roid:" + roid, e);
                        }

                        if (accessedObject != null)
                        {
                            imageObjectList.Add(accessedObject);
                        }
                    }
                }
            }

            return imageObjectList;
        }

        private void LogPullClient(string prefix)
        {
            // Logs the pull client's state, with the given prefix, only when transfer logging is
            // on.
            if (LogEvent.imageTransfer.isOn)
            {
                var sb = new StringBuilder();
                sb.Append("DORLELIOTransferPerformer");
                if (interactive)
                {
                    sb.Append("Interactive");
                }
                sb.Append(": ");
                sb.Append(prefix);
                sb.Append(SystemConstants.eol);
                pullClient.ToStringBuilder(sb);
                Log.LogInfo(LogEvent.imageTransfer, sb.ToString());
            }
        }

        private void InitializeServiceSessionDelegate(IPerformer performer)
        {
            // The factory may return no delegate; only a created one gets its steps initialized.
            serviceSessionDelegate = DORLELIOServiceSessionPerformerDelegate.CreateDelegatefor(performer, sourceConnection,
                                                                                          targetConnection);

            if (serviceSessionDelegate != null)
            {
                serviceSessionDelegate.InitializeSteps();
            }
        }

        private void InitializeAuditTrail(IAuditTrail auditTrailComp, string[] selectedROIDs)
        {
            // Branches on the audit object type of the in-parameters. BeginStoringInstancesObject
            // audits the begin of storing at once and then collects InstancesSentObject records
            // against the accepted association; other types record media parameters, treating the
            // target as the media for ExportObject and the source otherwise.
            this.auditTrailComponent = auditTrailComp;
            auditTrailOn = AuditTrailUtil.IsAuditEnabled;

            if (!this.auditTrailOn)
            {
                return;
            }

            //Construct a new AuditTrailRecordGenerator for the ImageTransferObject
            string imgTransObjName = AuditTrailUtil.GetAuditObjectType(inParam.Type);
            if (imgTransObjName == null)
            {
                Log.LogWarning(LogEvent.imageTransfer, "Performer type missing, cann't generate audit trail records");
                auditTrailOn = false;
                return;
            }

            if (imgTransObjName.Equals("BeginStoringInstancesObject"))
            {
                beginStoringInstances = true;

                //Not using targetConnection.ConfigData because this will be different for a Disconnected Calling-Side AA
                acceptedAssociationObject = targetConfig;

                if (targetConnection is IGetAcceptedAssociation)
                {
                    acceptedAssociationObject = ((IGetAcceptedAssociation)targetConnection).AcceptedAssociation;
                }
                SendBeginStoringInstances(selectedROIDs);

                //Construct a new AuditTrailRecordGenerator for the InstancesSentObject
                auditRecordGenerator = new AuditTrailRecordGenerator("InstancesSentObject");

                auditRecordGenerator.ObjectAction = "Access";
                auditRecordGenerator.RNodeConfigParameters = acceptedAssociationObject;
            }
            else //Should be either an Import (Disconnected) or an Export (Media)
            {
                auditRecordGenerator = new AuditTrailRecordGenerator(imgTransObjName);

                IDataRepository mediaRepository = sourceRepository;
                IDataObject config = sourceConfig;

                //Now, we need to determine whether this is an Export-Media.
                if (imgTransObjName.Equals("ExportObject"))
                {
                    mediaRepository = targetRepository;
                    config = targetConfig;
                }

                string mediaID = null;

                // A virtual repository target uses the export folder name as the media ID, or
                // "DORLELIOVolume" when none is given.
                if (targetConfig.IsKindOfType("DICOMVirtualRepository"))
                {
                    //Get the Directory Name - Export To Folder.
                    mediaID = DAIUtil.GetStringValue(inParam, ExportFolderNameTag);
                    if (string.IsNullOrEmpty(mediaID))
                    {
                        mediaID = "DORLELIOVolume";
                    }
                }
                else
                {
                    //Get the MediaID
                    mediaID = AuditTrailUtil.GetMediaID(mediaRepository);
                }

                //Get the Media Type
                string mediaType = AuditTrailUtil.GetMediaType(config);

                auditRecordGenerator.SetMediaParameters(mediaID, mediaType);
            }
        }

        public int CategorizeStoreResponses(int newStatus, string sessionStoreID)
        {
            // Only with a session ID: collects store responses and, for status 3 or 4, writes the
            // success, failure, warning and skipped SOP lists into the out-parameters. Returns
            // 12289 when any SOP failed or when the skipped SOPs equal the performer's completion
            // count, otherwise 0.
            int returnStatus = 0;

            if (sessionStoreID != null)
            {
                this.AccumulateStoreResponses(sessionStoreID);

                if ((newStatus == 3) || (newStatus == 4))
                {
                    IDataObject outParams = performer.OutParameters;
                    if (outParams == null)
                    {
                        outParams = DataItemsFactoryUtil.CreateIDataObject(null);
                        outParams.Init(null);
                    }


                    if (successSOPs.Count > 0)
                    {
                        string[] storedSOPsArray = new string[successSOPs.Count];
                        successSOPs.CopyTo(storedSOPsArray);
                        DAIUtil.SetStringArrayValue(outParams, AssociatedSOPsTag, storedSOPsArray);
                    }

                    if (failedSOPs.Count > 0)
                    {
                        string[] failedSOPsArray = new string[failedSOPs.Count];
                        failedSOPs.CopyTo(failedSOPsArray);
                        DAIUtil.SetStringArrayValue(outParams, FailedSOPInstanceUIDListTag, failedSOPsArray);
                    }

                    if (warningSOPs.Count > 0)
                    {
                        string[] warningSOPsArray = new string[warningSOPs.Count];
                        warningSOPs.CopyTo(warningSOPsArray);
                        DAIUtil.SetStringArrayValue(outParams, ReportWarningSOPInstanceUIDListTag, warningSOPsArray);
                    }

                    if (pushScheduler != null)
                    {
                        var skippedSendSOPs = (skippedSOPs.Count > 0) || (pushScheduler != null && pushScheduler.ObjectsSkipped);
                        if (skippedSendSOPs)
                        {
                            var otherSkippedInstanceCount = 0;
                            if (pushScheduler.SkippedInstances != null && pushScheduler.SkippedInstances.Count > 0)
                            {
                                otherSkippedInstanceCount = pushScheduler.SkippedInstances.Count;
                            }

                            // Skipped instances are the session's invalid responses followed by
                            // the push scheduler's skipped ones: 2 invalid plus 3 skipped by the
                            // scheduler give an array of 5 with the invalid ones first. Result
                            // code 4107 is set whenever something was skipped.
                            var totalSkippedInstances = (skippedSOPs.Count + otherSkippedInstanceCount);

                            string[] skippedSOPsArray = new string[totalSkippedInstances];
                            skippedSOPs.CopyTo(skippedSOPsArray);
                            if (pushScheduler.ObjectsSkipped && otherSkippedInstanceCount != 0)
                            {
                                pushScheduler.SkippedInstances.CopyTo(skippedSOPsArray, skippedSOPs.Count);
                            }
                            DAIUtil.SetStringArrayValue(outParams, ReportSkippedSOPInstanceUIDListTag, skippedSOPsArray);
                            DAIUtil.SetInt32Value(outParams, ResultCodeTag, 4107);
                        }
                    }

                    performer.DetermineOutParameters(outParams, 0);
                    if ((failedSOPs != null && failedSOPs.Count > 0) || (skippedSOPs != null && skippedSOPs.Count > 0 && skippedSOPs.Count == performer.Completion))
                    {
                        returnStatus = 12289;
                    }
                }
            }

            return returnStatus;
        }

        private void AccumulateStoreResponses(string sessionStoreID)
        {
            // Reads the response list under key 1 of the session dictionary and sorts each
            // response's SOP Instance UID by status. The list is locked while read; results are
            // appended to the member lists, so each call adds them again.
            Dictionary<int, object> sessionDictionary = SessionStore.Instance[sessionStoreID];
            if (sessionDictionary != null)
            {
                object associationResponseList = null;
                sessionDictionary.TryGetValue(1, out associationResponseList);

                ArrayList responseList = (ArrayList)associationResponseList;
                DICOMResponse response;
                if (responseList != null)
                {
                    lock (responseList)
                    {
                        for (int i = 0; i < responseList.Count; i++)
                        {
                            response = (DICOMResponse)responseList[i];

                            if (response != null)
                            {
                                switch (response.GetStatusType())
                                {
                                    case DICOMResponse.DICOMStatus.Success:
                                        successSOPs.Add(response.SOPInstanceUID);
                                        break;
                                    case DICOMResponse.DICOMStatus.Warning:
                                        warningSOPs.Add(response.SOPInstanceUID);
                                        break;
                                    case DICOMResponse.DICOMStatus.Failure:
                                        failedSOPs.Add(response.SOPInstanceUID);
                                        break;
                                    case DICOMResponse.DICOMStatus.Invalid:
                                        skippedSOPs.Add(response.SOPInstanceUID);
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Audits the begin of storing the instances of the selected ROIDs.
        /// </summary>
        /// <param name="selectedROIDs"></param>
        public void SendBeginStoringInstances(string[] selectedROIDs)
        {
            // Audits only when auditing is enabled, against the accepted association of the
            // target.
            if (AuditTrailUtil.IsAuditEnabled)
            {
                //Construct a new AuditTrailRecordGenerator for the ImageTransferObject
                var beginStoringInstancesGen = new AuditTrailRecordGenerator("BeginStoringInstancesObject");

                beginStoringInstancesGen.ObjectAction = "Access";
                beginStoringInstancesGen.RNodeConfigParameters = acceptedAssociationObject;

                AuditBeginStoringInstances(beginStoringInstancesGen, selectedROIDs);
            }
        }

        public bool BeginStoringInstanceRequired { get { return beginStoringInstances; } }

        /// <summary>
        /// Copies the given tags from all levels of the last processed hierarchy.
        /// </summary>
        /// <param name="tags"></param>
        /// <returns></returns>
        public IDataObject CopyTagsFromHierachy(uint[] tags)
        {
            // Copies the given tags from each of the five last processed levels into one new data
            // object; empty levels add nothing.
            IDataObject cookie = DataItemsFactoryUtil.CreateIDataObject(null);
            cookie.Init(null);
            IDataObjectModify target = (IDataObjectModify)cookie;
            for (int i = 0; i < lastProcessedHierarchy.Length; i++)
            {
                CopyTagsFromObject(target, tags, i);
            }
            return cookie;
        }

        /// <summary>
        /// Returns a fresh object holding the tags copied from one level.
        /// </summary>
        private IDataObject CopyTagsFromObject(uint[] tags, int index)
        {
            IDataObject cookie = DataItemsFactoryUtil.CreateIDataObject(null);
            cookie.Init(null);
            CopyTagsFromObject((IDataObjectModify)cookie, tags, index);
            return cookie;
        }

        /// <summary>
        /// Each present tag is copied as a new value with the source's internal and DICOM
        /// representations; absent tags and an empty slot are skipped.
        /// </summary>
        private void CopyTagsFromObject(IDataObjectModify target, uint[] tags, int index)
        {
            IDataObject group = lastProcessedHierarchy[index];
            for (int t = 0; t < tags.Length && group != null; t++)
            {
                uint tag = tags[t];
                IDataAttributeValue value = DAIUtil.GetAttributeValue(group, tag);
                if (value != null)
                {
                    int rep = DAIUtil.GetDORLELIOValueRepresentation(group, tag);
                    IDataAttributeValue copyvalue = DataItemsFactoryUtil.CreateIDataAttributeValue(rep, null);
                    copyvalue.InitFrom(value);
                    ((IDataObjectAttributeModify)target).SetAttributeValue(tag, rep, DAIUtil.GetDicomValueRepresentation(group, tag), copyvalue);
                }
            }
        }

        private void ShowLeaf(IDataObject aLeaf)
        {
            // Counts and logs a leaf; called only when transfer logging is on.
            nrOfLeavesSent++;
            if (LogEvent.imageTransfer.isOn)
            {
                Log.LogInfo(LogEvent.imageTransfer, "*** TRANSFERRED LEAF nr " + nrOfLeavesSent);
            }
        }

        /// <summary>
        /// Determines whether the data object is a leaf object.
        /// </summary>
        /// <param name="dataObject"></param>
        /// <returns></returns>
        public bool IsLeaf(IDataObject dataObject)
        {
            // Known leaf types are checked by kind; any other object counts as a leaf when it
            // carries a SOP Instance UID, after a log message when performer logging is on.
            bool isLeaf = dataObject.IsKindOfType("Image")
                      || dataObject.IsKindOfType("EnhancedSpectroscopy")
                      || dataObject.IsKindOfType("RTDose")
                      || dataObject.IsKindOfType("RTPlan")
                      || dataObject.IsKindOfType("RTStructureSet")
                      || dataObject.IsKindOfType("PresentationState")
                      || dataObject.IsKindOfType("SRDocument")
                      || dataObject.IsKindOfType("KOSDocument")
                      || dataObject.IsKindOfType("RawData")
                      || dataObject.IsKindOfType("EncapsulatedPDF")
                      || dataObject.IsKindOfType("EmbeddedDocument")
                      || dataObject.IsKindOfType("VolumeSet")
                      || dataObject.IsKindOfType("ECG")
                      || dataObject.IsKindOfType("SpatialRegistration");
            if (!isLeaf)
            {
                if (LogEvent.performer.isOn)
                {
                    Log.LogInfoAlways(LogEvent.performer, "This message is not expected. " + dataObject.Type);
                }
                // Primary station scenario uses "unknown" object types , and eventual updates are queued.
                isLeaf = dataObject.HasAttribute(SOPInstanceUIDTag);
            }
            return isLeaf;
        }

        /// <summary>
        /// Filters a level's default tags plus configured tags against the dictionary's object
        /// type. The level is first set to an empty array; defaults are kept only when the type
        /// defines them, then configured tags are appended unless they repeat a default or are
        /// undefined. If any survive they become the level's tags and cookieRootIndex moves here.
        /// Five series defaults with four defined give four tags and root series; with no tags at
        /// all the level stays untouched.
        /// </summary>
        private void FilterTags(string objectType, int index, uint[] tags, uint[] additionalTags, IDataDictionary dictionary)
        {
            var count = tags.Length;
            if (additionalTags != null)
            {
                count += additionalTags.Length;
            }
            if (count > 0)
            {
                var final = new uint[count];
                cookieTags[index] = new uint[0];
                IDataObjectTypeDefinition def = dictionary.GetObjectTypeDefinition(objectType);
                if (def != null)
                {
                    int i = 0;
                    for (int t = 0; t < tags.Length; t++)
                    {
                        if (def.HasAttributeDefinition(tags[t]))
                        {
                            final[i++] = tags[t];
                        }
                    }
                    if (additionalTags != null && additionalTags.Length > 0)
                    {
                        for (int at = 0; at < additionalTags.Length; at++)
                        {
                            // A configured tag that repeats a default is dropped; only such
                            // repeats are logged.
                            bool append = true;
                            for (int t = 0; append && t < tags.Length; t++)
                            {
                                append = additionalTags[at] != tags[t];
                            }
                            if (append && def.HasAttributeDefinition(additionalTags[at]))
                            {
                                final[i++] = additionalTags[at];
                            }
                            else if (!append && LogEvent.MPPSCookie.isOn)
                            {
                                Log.LogInfo(LogEvent.MPPSCookie, "Configured TransferredCookieAttributes " + Tag.ToString(additionalTags[at]) + " already included by default");
                            }
                        }
                    }
                    if (i != 0)
                    {
                        tags = new uint[i];
                        for (int a = 0; a < i; a++)
                        {
                            tags[a] = final[a];
                        }
                        cookieTags[index] = tags;
                        cookieRootIndex = index; // this is bumping until the 'aggregate root' is reached...
                    }
                }
                else
                {
                    tags = new uint[0];
                }
                StringBuilder sb = new StringBuilder("Filtered attributes for ");
                sb.Append(objectType).Append(SystemConstants.eol);
                if (LogEvent.MPPSCookie.isOn && tags != null)
                {
                    for (int k = 0; k < tags.Length; k++)
                    {
                        sb.Append(Tag.ToString(tags[k])).Append("\t").Append(SystemConstants.eol);
                    }
                    sb.Append("Bumped root level to " + cookieRootIndex);
                    Log.LogInfo(LogEvent.MPPSCookie, sb.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the hierarchy index by object type, using the static cache for exact types seen
        /// before. On a miss, leaf types are tested first, then Patient, Study, Examination and
        /// Series by kind, then frame-like and voxel types. An unknown type is logged and throws
        /// with error code 2 and is not cached, so it fails again each time.
        /// </summary>
        private int DetermineIndex(IDataObject dataObject)
        {
            int index = 0;
            string type = dataObject.Type;
            // first checking the most common exact objecttypes by string key in a dictionary!
            if (!objectIndex.TryGetValue(type, out index))
            {
                if (IsLeaf(dataObject))
                {
                    index = leafIndex;
                    if (LogEvent.imageTransfer.isOn)
                    {
                        ShowLeaf(dataObject);
                    }
                }
                else
                {
                    if (IsKindOfCache.IsKindOf("Patient", dataObject))
                    {
                        index = patientIndex;
                    }
                    else
                        if (IsKindOfCache.IsKindOf("Study", dataObject))
                        {
                            index = studyIndex;
                        }
                        else
                            if (IsKindOfCache.IsKindOf("Examination", dataObject))
                            {
                                index = examinationIndex;
                            }
                            else
                                if (IsKindOfCache.IsKindOf("Series", dataObject))
                                {
                                    index = seriesIndex;
                                }
                                else
                                {
                                    if (IsKindOfCache.IsKindOf("Frame", dataObject) || IsKindOfCache.IsKindOf("SpectroscopyFrame", dataObject) || IsKindOfCache.IsKindOf("VolumeDefinition", dataObject))
                                    {
                                        index = frameIndex;
                                    }
                                    else if (IsKindOfCache.IsKindOf("Voxel", dataObject))
                                    {
                                        index = voxelIndex;
                                    }
                                    else
                                    {
                                        string why = "Unknown object type Encountered (" + dataObject.Type + ") ignored for progress tracking.";
                                        Log.LogUserRecoverableError(LogEvent.imageTransfer, why);
                                        FailException exc = new FailException(why);
                                        exc.ErrorCode = 2;
                                        throw exc;
                                    }
                                }
                }
                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "index = " + index + " type = " + dataObject.Type);
                }
                objectIndex[type] = index;
            }
            return index;
        }

        //////Accumulate cookiedata
        private void AccumulateCookieData(int index, IDataObject dataObject)
        {
            // Builds cookies bottom-up. A leaf adds an excerpt of its own attributes to
            // instanceReferences; a series closes the pending leaves into a series cookie; an
            // examination, only when examination tags exist, closes pending leaves and then
            // pending series cookies into an examination cookie. Other levels add nothing.
            if (!produceCookies)
            {
                return;
            }
            if (index == leafIndex)
            {
                IDataObject instanceCookie = DataItemsFactoryUtil.CreateIDataObject(null);
                instanceCookie.Init(null);
                uint[] tags = cookieTags[index];
                int numberOfCookieTags = tags == null ? 0 : tags.Length;

                IDataObject cookie = CopyTagsFromObject(cookieTags[index], index);
                if (LogEvent.MPPSCookie.isOn)
                {
                    Log.LogInfo(LogEvent.MPPSCookie, "Copied tags " + cookie);
                }
                for (int t = 0; t < numberOfCookieTags; t++)
                {
                    if (dataObject is IDataObjectDictionaryAccess)
                    {
                        int rep = ((IDataObjectDictionaryAccess)dataObject).GetDORLELIORepresentation(tags[t]);
                        int drep = ((IDataObjectDictionaryAccess)dataObject).GetDICOMRepresentation(tags[t]);
                        // Dictionary-aware objects copy each tag with its representations; others
                        // copy the whole attribute; absent tags add nothing.
                        DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess)dataObject, tags[t], rep, drep, (IDataObjectWriteAccess)instanceCookie, instanceCookie as IDataObjectAttributeModify);
                    }
                    else
                    {
                        IDataAttribute dataAttribute = DAIUtil.GetAttribute(dataObject, tags[t]);
                        if (dataAttribute != null)
                        {
                            IDataAttribute copyDataAttribute = DataItemsFactoryUtil.CreateIDataAttribute(null);
                            copyDataAttribute.InitFrom(dataAttribute);
                            ((IDataObjectModify)instanceCookie).AddAttribute(copyDataAttribute);
                        }
                    }
                }
                instanceReferences.Add(instanceCookie);
                // Remembers the first series UID seen since the last series cookie;
                // AccumulateCookieChildren writes it into the next series cookie.
                if (cookieOverrulingDicomSeriesInstanceUid == null && dataObject != null && dataObject.HasAttribute(SeriesInstanceUIDTag))
                {
                    cookieOverrulingDicomSeriesInstanceUid = DAIUtil.GetStringValue(dataObject, SeriesInstanceUIDTag);
                }
            }
            else if (index == seriesIndex)
            {
                AccumulateCookieChildren(seriesReferences, instanceReferences, index);
            }
            else if (index == examinationIndex && cookieTags[index] != null)
            {
                AccumulateCookieChildren(seriesReferences, instanceReferences, index - 1);
                AccumulateCookieChildren(examinationReferences, seriesReferences, index);
            }
        }

        /// <summary>
        /// Wraps all pending children into a cookie of the given level built from that level's last
        /// processed object, stores them under CookieReferenceSequence, adds the cookie to the
        /// parent list and clears the children. With no children nothing happens, so a series
        /// without leaves yields no cookie. Three leaf excerpts become one series cookie holding a
        /// sequence of three.
        /// </summary>
        private void AccumulateCookieChildren(IList parents, IList children, int index)
        {
            int count = children.Count;
            if (count > 0)
            {
                IDataObject seriesCookie = CopyTagsFromObject(cookieTags[index], index);
                // For series cookies the remembered leaf series UID overrides the copied one and
                // is then used up.
                if (index == seriesIndex && cookieOverrulingDicomSeriesInstanceUid != null)
                {
                    DAIUtil.SetStringValue(seriesCookie, SeriesInstanceUIDTag, cookieOverrulingDicomSeriesInstanceUid);
                    cookieOverrulingDicomSeriesInstanceUid = null;
                }
                if (LogEvent.MPPSCookie.isOn)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(level[index]).Append(" Excerpt: ").Append(seriesCookie.ToString()).Append(SystemConstants.eol).Append("Collected " + count).Append("sequence of " + level[index - 1]);
                    Log.LogInfo(LogEvent.MPPSCookie, sb.ToString());
                }
                IDataObject[] childrenArray = new IDataObject[count];
                for (int c = 0; c < count; c++)
                {
                    childrenArray[c] = (IDataObject)children[c];
                }
                ((IDataObjectWriteAccess)seriesCookie).SetDataObject(CookieReferenceSequenceTag, 20, 17, childrenArray);
                if (LogEvent.MPPSCookie.isOn)
                {
                    Log.LogInfo(LogEvent.MPPSCookie, "Complete " + level[index] + " Excerpt: " + seriesCookie);
                }
                parents.Add(seriesCookie);
                children.Clear();
            }
        }

        /// <summary>
        /// Depth-first collection of descendants of the given type; the search does not descend
        /// below a match.
        /// </summary>
        private ISet GetAllChildrenofType(IHierarchicalDataObject data, string type, ISet childrenSet)
        {
            var children = data.Children;
            for (int ctr = 0; ctr < data.NumberOfChildren; ctr++)
            {
                IDataObject temp = (IDataObject)children[ctr];
                if (temp.IsKindOfType(type))
                {
                    childrenSet.Add(temp);
                }
                else
                {
                    childrenSet = GetAllChildrenofType((IHierarchicalDataObject)temp, type, childrenSet);
                }
            }
            return childrenSet;
        }
        /// <summary>
        /// Compares the object's level with the annotation level by position in allLevels, Patient
        /// first. Returns 0 for the same level, 1 when the object is below it or not a listed level
        /// such as an image, and -1 when above it. A Study against Series gives -1, so its series
        /// are collected; any Series subtype counts as Series.
        /// </summary>
        private int CompareObjectHierarchy(IHierarchicalDataObject data, string type)
        {
            string objType = ((IDataObject)data).Type;
            if (((IDataObject)data).IsKindOfType("Series"))
                objType = "Series";
            if (!allLevels.Contains(objType))
                return 1;
            if (allLevels.IndexOf(type) == allLevels.IndexOf(objType))
                return 0;
            else if (allLevels.IndexOf(type) < allLevels.IndexOf(objType))
                return 1;
            else if (allLevels.IndexOf(type) > allLevels.IndexOf(objType))
                return -1;
            else
                return 999;
        }

        /// <summary>
        /// This overloaded functions annotates the Statustag with value failed, when exception occurs at the push scheduler.
        /// </summary>
        /// <param name="transferStatusTag"></param>
        public void AnnotateStatusTag(uint transferStatusTag)
        {
            // Annotates the in-parameters' selection as FAILED.
            AnnotateStatusTag(transferStatusTag, inParam);
        }

        /// <summary>
        /// Resolves each selected ROID, original ROIDs preferred, to objects at the annotation
        /// level and marks them FAILED. A closed source is reconnected from the data object's
        /// SourceRepositoryId. Same-level objects are taken as they are, lower ones through their
        /// ancestor of that type, each once by ROID, higher ones through all descendants of that
        /// type. Every error is logged and swallowed.
        /// </summary>
        private void AnnotateStatusTag(uint transferStatusTag, IDataObject dataObject)
        {
            try
            {

                string[] selectedROIs = null;
                ISet annotationSet = new Set();
                if (dataObject.HasAttribute(OriginalROIDsTag))
                {
                    selectedROIs = DAIUtil.GetDataROIDArrayValue(dataObject, OriginalROIDsTag);
                }
                else
                {
                    selectedROIs = DAIUtil.GetDataROIDArrayValue(dataObject, ROIDsTag);
                }
                if (selectedROIs == null)
                {
                    return;
                }
                var selectedROIsLength = selectedROIs.Length;
                if (selectedROIsLength == 0)
                {
                    return;
                }
                if (sourceConnection == null)
                {

                    string sourceRepoId = DAIUtil.GetStringValue(dataObject, SourceRepositoryIdTag);
                    var factory = Factory.DataRepositoryFactory;
                    this.sourceRepository = factory.CreateDataRepository(sourceRepoId);
                    this.sourceConnection = sourceRepository.ConnectToRepository();
                }
                //Pull of objects specified by the selected roids ... find out the highest level of pulled objects among selected roids
                string annotationLevel = StatusTagAnnotater.GetAnnotationLevel(transferStatusTag, sourceConnection, sourceConfig);

                if (annotationLevel == null)
                {
                    Log.LogNonRecoverableError(LogEvent.performer, "Annotation level not specified");
                    return;
                }

                var roidStringHashSet = new StringHashSet();

                for (int i = 0; i < selectedROIsLength; i++)
                {

                    IHierarchicalDataObject selectedDataObj = ((IDataAccess)sourceConnection).AccessObject(selectedROIs[i]);

                    int model = CompareObjectHierarchy(selectedDataObj, annotationLevel);
                    switch (model)
                    {
                        case 0: // Object Hierarchy is the same
                            annotationSet.Add(selectedDataObj);
                            break;
                        case 1://Object selected is a different hierarchy/roid
                            IHierarchicalDataObject parent = DAIUtil.FindObjectTypeInHierarchy(selectedDataObj, annotationLevel);
                            if (parent == null)
                            {
                                Log.LogWarning(LogEvent.performer, "Parent of type" + annotationLevel + "not found, Error while annotating PerformerStatusTag value to 'failed'");
                                break;
                            }
                            String roid = ((IPersistentDataObject)parent).ROID;
                            if (!roidStringHashSet.Contains(roid))
                            {
                                roidStringHashSet.Add(roid);
                                annotationSet.Add(parent);
                            }
                            break;
                        case -1: // annotationlevel is below the highest
                            ISet children = new Set();
                            children = GetAllChildrenofType(selectedDataObj, annotationLevel, children);
                            annotationSet.AddAll((ICollection)children);
                            break;
                        default:
                            Log.LogNonRecoverableError(LogEvent.performer, "Error while annotating PerformerStatusTag value to 'failed'");
                            return;
                    }
                }
                StatusTagAnnotater.AnnotateSet(annotationSet, transferStatusTag, "FAILED");
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.performer, "Error while annotating PerformerStatusTag value to 'failed'" + e, e);
            }
        }

        /// <summary>
        /// Status 2 and, for interactive transfers, status 1 only suspend the push scheduler so
        /// AcquireResources can resume it. Any other status releases everything: stop scheduling,
        /// write audit records, finalize unless initialization failed, close the target, commit,
        /// close the source and clean up; a recorded failure is thrown only after the cleanup.
        /// </summary>
        public void ReleaseResources(bool initDone, bool initFailed, int newStatus)
        {
            FailException fe = null;
            bool downloadTransfer = true;

            // Only targets that are not virtual repositories get their additional files here;
            // virtual ones got them in Initialize.
            if ((targetConfig != null) && (targetConfig.IsKindOfType("DICOMVirtualRepository") != true))
            {
                downloadTransfer = false;
                //Normal upload scenario
            }

            if (!downloadTransfer)
            {
                //Handle additional files
                try
                {
                    TransferAdditionalFiles();
                }
                catch (Exception e)
                {
                    if (LogEvent.performer.IsOn)
                    {
                        Log.LogStackTrace(LogEvent.performer, e);
                    }
                    fe = new FailException("Transfer of Additional Files failed, Caught exception: " + e.GetType().FullName, e);
                }
            }

            if (newStatus != 2) // either stop after transfer, or initialization problems stop all, ie also releasing
            {
                if (!(interactive && newStatus == 1))
                {
                    try
                    {
                        // A push scheduler failure replaces an earlier additional-files failure.
                        ReleasePushScheduler(newStatus);
                    }
                    catch (FailException e)
                    {
                        if (LogEvent.performer.IsOn)
                        {
                            Log.LogStackTrace(LogEvent.performer, e);
                        }
                        fe = e;
                    }

                    if (auditTrailOn && auditRecordGenerator != null)
                    {
                        // Status 4 is audited with outcome 8, every other status with 0.
                        switch (newStatus)
                        {
                            case 3:
                                auditRecordGenerator.EventOutcomeIndicator = 0;
                                break;
                            case 4:
                                auditRecordGenerator.EventOutcomeIndicator = 8;
                                break;
                            default:
                                auditRecordGenerator.EventOutcomeIndicator = 0;
                                break;
                        }

                        // Non-virtual targets send the records to the audit trail; virtual targets
                        // return them in the out-parameters instead.
                        if (!downloadTransfer)
                        {
                            AuditTrailUtil.Audit(auditTrailComponent, auditRecordGenerator.ConstructAuditTrailRecords());
                        }
                        else
                        {
                            IDataObject[] auditRecords = auditRecordGenerator.ConstructAuditTrailRecords();
                            if (auditRecords != null)
                            {
                                ((IDataObjectWriteAccess)((IPerformer)performer).OutParameters).SetDataObject(OutputDataObjectsTag,
                                    20, 17, auditRecords);
                            }
                        }
                    }
                    if (interactive)
                    {
                        if (initDone)
                        {
                            pullScheduler.SetInteractiveDone();
                        }
                    }

                    try
                    {
                        if (!initFailed)
                        {
                            FinalizeTransfer(newStatus);
                        }
                        CloseTargetConnection();
                        // Images are committed as successful unless the status is 4.
                        performer.CommitTransferredImages(newStatus != 4);
                        CloseSourceConnection();
                    }
                    catch (FailException e)
                    {
                        if (LogEvent.performer.IsOn)
                        {
                            Log.LogStackTrace(LogEvent.performer, e);
                        }
                        // An earlier failure takes precedence over one from finalizing or closing.
                        fe = (fe == null) ? e : fe;
                    }
                    catch (Exception e)
                    {
                        if (LogEvent.performer.IsOn)
                        {
                            Log.LogStackTrace(LogEvent.performer, e);
                        }
                        if (fe == null)
                        {
                            fe = LogException("Exception caught:" + e.GetType().FullName, e, fe);
                        }
                    }

                    CleanUp();

                    if (fe != null)
                    {
                        throw fe;
                    }
                    return;
                }
            }

            if (pushScheduler != null)
            {
                ((ISuspendable)pushScheduler).Suspend();
            }
        }

        /// <summary>
        /// Copies extras into the target home directory, creating it when missing: each additional
        /// file under the write policy, noting whether the inserted media is a CD, then the DICOM
        /// viewer and IHE media files when enabled. Targets without a home directory get nothing.
        /// </summary>
        internal void TransferAdditionalFiles()
        {
            IDICOMHomeDir targetRepositoryAsIDicomHomeDir = targetRepository as IDICOMHomeDir;
            if (targetRepositoryAsIDicomHomeDir != null)
            {
                string targetDir = ((IDICOMHomeDir)targetRepository).DICOMHomeDir;
                //Create Folder if it does not exists!!
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir, FileUtil.DirSecurityForEveryoneWithFullControl);

                //Copy Additional Files to the target location
                if (additionalFilesSourceDir != null)
                {
                    bool insertedMediaIsCD = FileCopyUtils.InsertedMediaIsCD(targetConnection);

                    for (int count = 0; count < fileNames.Count; count++)
                    {
                        FileCopyUtils.TransferFile(targetConnection, targetDir, additionalFilesSourceDir, additionalFilesTargetDir, writePolicy, (string)fileNames[count], insertedMediaIsCD);
                    }
                }
                if (copyDicomViewer)
                {
                    CopyDicomViewer(targetDir);
                }
                if (mediaIheEnabled)
                {
                    this.CopyIHEMediaFiles(targetDir);
                }
            }
        }

        //At a certain point one could do a target repository commit, although actual
        //write to the target might happen/complete somewhat later
        private void ReleasePushScheduler(int status)
        {
            // Stops scheduling with the final status; any failure is logged and rethrown wrapped
            // in a FailException.
            try
            {
                if (pushScheduler != null)
                {
                    pushScheduler.StopScheduling(status);
                }
            }
            catch (Exception x)
            {
                FailException fe = null;
                fe = LogException("Error while stopping the push scheduler", x, fe);
                throw new FailException("Error while stopping the push scheduler, Caught exception: " + fe.GetType().FullName, fe);
            }
        }

        /// <summary>
        /// Keeps the data objects of the set and drops the lists of image UIDs that Series-level
        /// status queries add.
        /// </summary>
        private ISet RemoveImageSopInstances(ISet objectList)
        {
            ISet returnDataObjects = new Set();
            var objListEnumerator = objectList.GetEnumerator();
            while (objListEnumerator.MoveNext())
            {
                if (!(objListEnumerator.Current is IList))
                {
                    returnDataObjects.Add(objListEnumerator.Current);
                }
            }
            return returnDataObjects;
        }
        /// <summary>
        /// to determine whether the target/storage SCP is capable of storing SF-8 bit
        /// 1- check whether the source could provide 8bits SF Selects Series
        /// and matches the condition to satisfy the CLINICAL CONDITIONS
        /// 2-Check if Storage SCP Supports 8bits SC 1.2.840.10008.5.1.4.1.1.7 and MR 8bits 1.2.840.10008.5.1.4.1.1.4
        /// 3-check inParam has an attribute of sf2mf tag which is check for
        /// </summary>
        /// <param name="transferSettings"></param>
        /// <param name="configurationData"></param>
        /// <returns></returns>
        private bool MR8BitsAllowed(ITransferSettings transferSettings, IDataObject configurationData)
        {
            // Returns true only when the CheckSF2MFIomForDestination in-parameter is TRUE, the MR
            // automapping rule has an original and a transformed SOP class, and the transformed
            // class is among the destination's SOP classes. Those come, in order of preference,
            // from the AE title configuration, the target connection's accepted association, or
            // the MFS facility mapping.
            IList sopPairs = null;
            string mrsc_8bits = null;
            string checkSf2mfIomForDTS = null;

            if (inParam != null && inParam.HasAttribute(CheckSF2MFIomForDestinationTag))
            {
                checkSf2mfIomForDTS = DAIUtil.GetStringValue(inParam, CheckSF2MFIomForDestinationTag);
            }
            if ((string.Compare(checkSf2mfIomForDTS, "TRUE", true) == 0) && (transferSettings != null))
            {
                mrsc_8bits = transferSettings.GetStringValue("MRImage", "1.2.840.10008.5.1.4.1.1.4", OriginalSOPClassBasedOnAutomappingTag);
            }
            if (!(String.IsNullOrEmpty(mrsc_8bits)))
            {
                String autoMappingRuleTargetSOPClass = transferSettings.GetStringValue("MRImage", "1.2.840.10008.5.1.4.1.1.4", TransformedSOPClassBasedOnAutomappingTag);
                if (autoMappingRuleTargetSOPClass != null)
                {
                    if (configurationData.HasAttribute(DestinationAETitleMappingTag) || configurationData.HasAttribute(DestinationAETitleTag))
                    {
                        sopPairs = ConfigUtil.AllSopsInPairs(configurationData, DestinationAETitleTag, DestinationAETitleMappingTag);
                    }
                    else if ((targetConnection != null) && (targetConnection is IGetAcceptedAssociation))
                    {
                        sopPairs = (((IGetAcceptedAssociation)targetConnection).AssociatedSOPs);
                    }
                    else if (configurationData.HasAttribute(MFSFacilitySopMappingTag))
                    {
                        sopPairs = ConfigUtil.AllSopsInPairs(configurationData, MFSFacilitySopMappingTag, OffLineFacilitySopMappingKeywordTag);
                    }


                    if ((sopPairs != null) && (sopPairs.Contains(autoMappingRuleTargetSOPClass)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Status 4 first records the failed patient's name and ID. A present status tag that
        /// cannot be annotated fails the execution with code 4; otherwise, except for status 4,
        /// out-parameters are assembled in order: service session status, cookies, file names, then
        /// the performer's own, and a non-zero session status fails with code 1.
        /// </summary>
        private void FinalizeTransfer(int newStatus)
        {
            bool success = false;
            if ((newStatus == 4) && (pullClient != null))
            {
                ExtractFailedPatientInfo();
            }

            int performerStatusTag = DAIUtil.GetInt32Value(inParam, PerformerStatusTagAttribute, ref success);
            if (success && !AnnotateStatusTags(performerStatusTag, newStatus))
            {
                performer.FailExecution(4);
            }
            else
            {
                if (newStatus != 4)
                {
                    int[] errorCode = new Int32[1];


                    IDataObject currentOutParams = performer.OutParameters;

                    IDataObject outParams = GetServiceSessionStatus(currentOutParams, errorCode);
                    outParams = AddCookieAttribute(outParams);
                    outParams = AddFileNames(outParams, this.TargetConnection);
                    outParams = performer.DetermineOutParameters(outParams, newStatus);
                    if (errorCode[0] != 0)
                    {
                        performer.FailExecution(1);
                    }
                }
            }
        }

        /// <summary>
        /// Walks from the first failed object up to its Patient and copies patient name and ID into
        /// the performer's out-parameters, creating a container when there are none.
        /// </summary>
        private void ExtractFailedPatientInfo()
        {
            ISet annotationSet = new Set(10);
            ISet skippedObjectSet = new Set(10);
            GetAnnotationInfo(FailedSOPInstanceUIDStatusTag,
                               out annotationSet, out skippedObjectSet);
            if (!skippedObjectSet.Empty)
            {
                var enumerator = skippedObjectSet.GetEnumerator();
                string failedObjectRoid = null;

                if (enumerator.MoveNext())
                {
                    if (enumerator.Current is IPersistentDataObject)
                    {
                        failedObjectRoid = ((IPersistentDataObject)enumerator.Current).ROID;
                    }
                    else
                    {
                        failedObjectRoid = ((IStorableObject)enumerator.Current).ROID;
                    }
                }

                IPersistentDataObject failedObject = null;
                try
                {
                    failedObject = ((IDataAccess)sourceConnection).AccessObject(failedObjectRoid);
                }
                catch (Exception e)
                {
                    if (LogEvent.imageTransfer.isOn)
                    {
                        Log.LogInfo(LogEvent.imageTransfer, "Accessing object from source with roid:'" + failedObjectRoid + "' failed", e);
                    }
                }


                while (failedObject != null && string.Compare(((IDataObject)failedObject).Type, "Patient", true) != 0)
                {
                    failedObject = (IPersistentDataObject)((IHierarchicalDataObject)failedObject).Parent;
                }


                //Set the patient ID and patient name bacause this is the least and most available info in the failed patient query
                var containerObject = ((IPerformer)performer).OutParameters;

                if (containerObject == null)
                {
                    containerObject = DataItemsFactoryUtil.CreateIDataObject(null);
                    containerObject.Init(null);
                }

                string patientName = DAIUtil.GetStringValue((IDataObject)failedObject, PatientNameTag);
                string patientId = DAIUtil.GetStringValue((IDataObject)failedObject, PatientIDTag);
                DAIUtil.SetStringValue(containerObject, PatientNameTag, patientName);
                DAIUtil.SetStringValue(containerObject, PatientIDTag, patientId);
            }
        }
        /// <summary>
        /// Gets the earliest ancestor whose objecttype is Patient
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private IPersistentDataObject GetPatientObject(IPersistentDataObject obj)
        {
            // Follows Parent links until the type is Patient, ignoring case; null in gives null.
            if (obj == null)
            {
                return null;
            }
            while (string.Compare(((IDataObject)obj).Type, "Patient", true) != 0)
            {
                obj = (IPersistentDataObject)((IHierarchicalDataObject)obj).Parent;
            }

            return obj;
        }

        /// <summary>
        /// Closes through the repository client and drops the client and connection, so later calls
        /// do nothing.
        /// </summary>
        private void CloseSourceConnection()
        {
            if (sourceRepositoryClient != null)
            {
                sourceRepositoryClient.Close();
                sourceRepositoryClient = null;
                sourceConnection = null;
            }
        }

        /// <summary>
        /// Closes the sink, disposes the connection plugins and drops both target references; a
        /// NullReferenceException is ignored and other failures are wrapped into a FailException.
        /// </summary>
        private void CloseTargetConnection()
        {
            try
            {
                if (sinkConnection != null)
                {
                    sinkConnection.CloseSinkConnection();
                }
                if (iConPlugIns != null)
                {
                    PluginUtil.DisposePlugins(iConPlugIns);
                }
                sinkConnection = null;
                targetConnection = null;
            }
            catch (NullReferenceException)
            {
            }
            catch (Exception x)
            {
                FailException fe = null;
                fe = LogException("Error while closing target connection", x, fe);
                throw new FailException("Error while closing target connection, Caught exception: " + fe.GetType().FullName, fe);
            }
        }

        /// <summary>
        /// Adds the root level's cookies under OutputDataObjects: series root uses series cookies,
        /// examination root examination cookies, and any other root only logs a warning.
        /// Out-parameters are created when missing.
        /// </summary>
        private IDataObject AddCookieAttribute(IDataObject outParams)
        {
            if (produceCookies)
            {
                if (outParams == null)
                {
                    outParams = DataItemsFactoryUtil.CreateIDataObject(null);
                    outParams.Init(null);
                }
                object[] references = null;
                switch (cookieRootIndex)
                {
                    case seriesIndex:
                        references = seriesReferences.ToArray();
                        break;
                    case examinationIndex:
                        references = examinationReferences.ToArray();
                        break;
                    default:
                        Log.LogWarning(LogEvent.MPPSCookie, "Cannot produce Cookie Data at level " + cookieRootIndex);
                        break;
                }
                int count = references == null ? 0 : references.Length;
                if (count > 0)
                {
                    IDataObject[] cookies = new IDataObject[count];
                    for (int i = 0; i < count; i++)
                    {
                        cookies[i] = (IDataObject)references[i];
                    }
                    ((IDataObjectWriteAccess)outParams).SetDataObject(OutputDataObjectsTag, 20, 17, cookies);
                    if (LogEvent.MPPSCookie.isOn)
                    {
                        Log.LogInfo(LogEvent.MPPSCookie, "Cookie inserted in " + SystemConstants.eol + outParams);
                    }
                }
            }
            return outParams;
        }

        /// <summary>
        /// Only multi-format targets report file name objects; out-parameters are created only when
        /// there are some.
        /// </summary>
        private IDataObject AddFileNames(IDataObject outParams, IDataRepositoryConnection targetConnection)
        {
            if (targetConnection is IMultiFormatConnection)
            {
                IList fileNameObjects = ((IMultiFormatConnection)targetConnection).FileNameObjectCollection;
                if (fileNameObjects != null)
                {
                    if (outParams == null)
                    {
                        outParams = DataItemsFactoryUtil.CreateIDataObject(null);
                        outParams.Init(null);
                    }
                    SetFileNameObjectArray(outParams, fileNameObjects);
                }
            }
            return outParams;
        }

        /// <summary>
        /// Merges the service session delegate's final out-parameters into the current ones and
        /// reports its status through statusOut[0]. Without a delegate the current out-parameters
        /// come back unchanged; a FailException from the delegate yields null.
        /// </summary>
        private IDataObject GetServiceSessionStatus(IDataObject currentOutParams, int[] statusOut)
        {
            IDataObject sessionOutParams = currentOutParams;
            if (serviceSessionDelegate != null)
            {
                try
                {
                    sessionOutParams = serviceSessionDelegate.FinalizeTransfer();
                }
                catch (FailException)
                {
                    return null;
                }
                if (sessionOutParams != null)
                {
                    short status = DAIUtil.GetInt16Value(sessionOutParams, ServiceSessionStatusTag);
                    if (currentOutParams != null)
                    {
                        IList attributes = sessionOutParams.Attributes;
                        int count = attributes.Count;
                        for (int i = 0; i < count; i++)
                        {
                            ((IDataObjectModify)currentOutParams).AddAttribute((IDataAttribute)attributes[i]);
                        }
                        sessionOutParams = currentOutParams;
                    }
                    statusOut[0] = status;
                }
            }
            return sessionOutParams;
        }

        #endregion

        #region Properties - object model exposure - handled on member basis...
        public uint[] ProgressAttribute
        {
            get
            {
                return progressAttributes;
            }
        }

        public IPullClient PullClient
        {
            get
            {
                return pullClient;
            }
        }

        public IDataObject TargetConfig
        {
            get
            {
                return targetConfig;
            }
        }

        public IDataObject SourceConfig
        {
            get
            {
                return sourceConfig;
            }
        }

        public IDataRepository TargetRepository
        {
            get
            {
                return targetRepository;
            }
        }

        public IDataRepository SourceRepository
        {
            get
            {
                return sourceRepository;
            }
        }

        public IDataRepositoryConnection SourceConnection
        {
            get
            {
                return sourceConnection;
            }
        }

        public IDataRepositoryConnection TargetConnection
        {
            get
            {
                return targetConnection;
            }
        }

        /// <summary>
        /// Closes the lazy bulk data of a leaf when no multiformat converter is configured for its type.
        /// </summary>
        /// <param name="dataObject"></param>
        public void ProcessLeaf(IDataObject dataObject)
        {
            // Closes a leaf's lazy bulk data when the target's store settings configure no
            // multi-format converter for its type and SOP class. The answer is cached per type, so
            // the first leaf of a type decides for all later ones.
            var lazyDataObject = dataObject as IDataObjectLazyBulk;
            if (lazyDataObject != null)
            {
                if (mfConverterConfigCache == null)
                {
                    mfConverterConfigCache = new Dictionary<string, bool>(30);
                }
                string type = dataObject.Type;
                bool noConverterConfigured = false;
                if (!mfConverterConfigCache.TryGetValue(type, out noConverterConfigured))
                {
                    if (this.storeSettings == null)
                    {
                        this.storeSettings = DAIUtil.GetDataObjectValue(targetConfig, StoreSettingsTag);
                    }
                    string converterClassName = null;
                    if (storeSettings != null)
                    {
                        string sopClassUid = DAIUtil.GetStringValue(dataObject, SOPClassUIDTag);
                        var transferSettings = new TransferSettings(storeSettings);
                        converterClassName = transferSettings.GetStringValue(type, sopClassUid, MultiFormatConverterTag);
                    }
                    noConverterConfigured = string.IsNullOrEmpty(converterClassName);
                    mfConverterConfigCache[type] = noConverterConfigured;
                }

                if (noConverterConfigured)
                {
                    lazyDataObject.CloseLazyBulkData();
                }
            }
        }

        #endregion



        /// <summary>
        /// Resumes the push scheduler.
        /// </summary>
        public void AcquireResources()
        {
            // Undoes the suspension that ReleaseResources applies for status 2 or an interactive
            // status 1.
            if (pushScheduler != null)
            {
                ((ISuspendable)this.pushScheduler).Resume();
            }
        }

        /// <summary>
        /// Cancels the pull and push schedulers and the target connection.
        /// </summary>
        public void CancelRequest()
        {
            // Cancels pulling and pushing, and the target connection when it is a DICOM repository
            // connection.
            Log.LogUserRecoverableError(LogEvent.imageTransfer, "Canceling the Image Transfer ");
            if (pullScheduler != null)
            { pullScheduler.Cancel(); }
            if (pushScheduler != null)
            { pushScheduler.Cancel(); }
            if (targetConnection != null && targetConnection is IDICOMDataRepositoryConnection)
            {
                ((IDICOMDataRepositoryConnection)targetConnection).Cancel();
            }
        }

        /// <summary>
        /// Aborts the target connection or cancels the push scheduler.
        /// </summary>
        public void ExecuteAbort()
        {
            // Aborts a DICOM target connection; for other targets cancels the push scheduler.
            // Nothing happens without a target connection.
            if (targetConnection != null)
            {
                if (targetConnection is IDICOMDataRepositoryConnection)
                {
                    ((IDICOMDataRepositoryConnection)targetConnection).Abort();
                }
                else if (pushScheduler != null)
                {
                    pushScheduler.Cancel();
                }
            }
        }

        /// <summary>
        /// Logs the exception and returns the given FailException when set, otherwise the exception
        /// itself when it is a FailException, otherwise a new wrapper.
        /// </summary>
        private static FailException LogException(string msg, Exception any, FailException fe)
        {
            Log.LogUserRecoverableError(LogEvent.imageTransfer, msg, any); //swallow exception, inform ui
            if (fe == null)
            {
                if (any is FailException)
                {
                    fe = any as FailException;
                }
                else
                {
                    fe = new FailException("Caught exception: " + any.GetType().FullName, any);
                }
            }
            return fe;
        }

        /// <summary>
        /// Drops repositories, configurations, schedulers and the hierarchy, and closes the pull
        /// client. ExecuteStep and the cookie code must not run afterwards, since
        /// lastProcessedHierarchy is null.
        /// </summary>
        private void CleanUp()
        {
            this.targetRepository = null;
            this.targetConfig = null;
            this.sourceRepository = null;
            this.sourceConfig = null;
            if (pullClient != null)
            { // use pullclient
                pullClient.Close();
                pullClient = null;
            }

            serviceSessionDelegate = null;
            lastProcessedHierarchy = null;
            pushScheduler = null;
            pullScheduler = null;

            auditTrailComponent = null;

            GarbageCollector.SuggestGC();
        }

        //Auditing for recording the set of roids that are send out
        private void AuditBeginStoringInstances(AuditTrailRecordGenerator beginStoringInstancesGen, string[] selectedROIDs)
        {
            // Extracts attributes from each selected object's hierarchy into one generator and
            // writes all records in a single audit call.
            for (int i = 0; i < selectedROIDs.Length; i++)
            {
                IHierarchicalDataObject dataObject = sourceRepositoryClient.AccessStorableObjectForROID(selectedROIDs[i]);

                beginStoringInstancesGen.ExtractAttributesInHierarchy(dataObject);
            }

            AuditTrailUtil.Audit(auditTrailComponent, beginStoringInstancesGen.ConstructAuditTrailRecords());
        }

        #region ProgressWeight

        /// <summary>
        /// Initializes progress tracker leveraging all available progress information,
        /// including information on the target side (when too available).
        /// </summary>
        public void InitializeProgressTracker(IPushExtension pushExtension)
        {
            // Builds the progress tree: a root reporting to the performer, an optional UID-to-ROID
            // child weighted 0.1 when the push extension accepts a listener and the target
            // configuration sets GetUIDToROIDMappingOnActualPush to TRUE, and the transfer child
            // with the remaining weight. Its completion is the pull's progress units plus the
            // number of additional files, e.g. 120 + 3 = 123.
            IProgressListener progressListener = new ProgressListener(this.performer);
            performerProgressTracker = new PerformerProgressTracker(progressListener);

            if ((pushExtension != null) && (pushExtension is ISetProgressListener))
            {
                Boolean enableProgressForUIDToROIDMappingFiltering = false;
                if (targetConfig != null)
                {
                    string strGetUidToRoiDAttrValue = ConfigUtil.GetConfigStringValue(targetConfig, GetUIDToROIDMappingOnActualPushTag, false);
                    if ((!String.IsNullOrEmpty(strGetUidToRoiDAttrValue)) && (strGetUidToRoiDAttrValue.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        enableProgressForUIDToROIDMappingFiltering = true;
                    }
                }
                if (enableProgressForUIDToROIDMappingFiltering)
                {
                    uidToRoidProgressTracker = new GeneralProgressTracker(performerProgressTracker);
                    ((ISetProgressListener)pushExtension).ProgressListener = uidToRoidProgressTracker;
                    weightForTransfer -= weightForUIDToROID;
                    performerProgressTracker.SetChildTrackerWeight(uidToRoidProgressTracker, weightForUIDToROID);
                }
            }

            ISetProgressListener targetProgressComponent = null;
            int pullEstimation = 0;
            if (pullClient != null)
            {
                pullEstimation = ((IGetNrOfLeaves)pullClient).ProgressUnitCount;
            }
            if (targetConnection is ISetProgressListener)
            {
                targetProgressComponent = (ISetProgressListener)targetConnection;
            }

            transferProgressTracker = new TransferProgressTracker(performerProgressTracker,
                                                                  targetProgressComponent != null);
            transferProgressTracker.Completion = pullEstimation + fileNames.Count; // these are the percentages that need to be accredited...

            if (transferProgressTracker is IProgressListener) // event driven or isActive option bound
            {
                //Get progress of transfer scheduler as whole.
                IProgressListener pullSchedulerProgressListener = (IProgressListener)transferProgressTracker;
                // A target connection that reports progress feeds the transfer tracker directly.
                if (targetProgressComponent != null) // associated push extension notif
                {
                    targetProgressComponent.ProgressListener = pullSchedulerProgressListener;
                }
                performerProgressTracker.SetChildTrackerWeight(pullSchedulerProgressListener, weightForTransfer);
            }
        }

        #endregion //ProgressWeight

        #region Throttling

        /// <summary>
        /// Throttles the pull client and the throttled connection to the given rate.
        /// </summary>
        /// <param name="theThrottlingRateInKbps"></param>
        public void Throttle(int theThrottlingRateInKbps)
        {
            // Stores the rate and applies it to the pull client and to the connection on the
            // throttle side; before those exist only the rate is stored, and Initialize and
            // PreparePullClient apply it later.
            lock (lockObjForThrottling)
            {
                throttlingRate = theThrottlingRateInKbps;
                var pullClientThrottle = pullClient as IThrottleConnection;
                if (pullClientThrottle != null)
                {
                    pullClientThrottle.Throttle(throttleType, throttlingRate);
                }

                IDataRepositoryConnection throttledConnection = null;
                if (throttleType == ThrottleType.DestinationThrottle)
                {
                    throttledConnection = targetConnection;
                }
                else if (throttleType == ThrottleType.SourceThrottle)
                {
                    throttledConnection = sourceConnection;
                }

                var connectionThrottle = throttledConnection as IThrottleConnection;
                if (connectionThrottle != null)
                {
                    connectionThrottle.Throttle(throttleType, theThrottlingRateInKbps);
                }
            }
        }

        /// <summary>
        /// Removes the throttling of the pull client and the throttled connection.
        /// </summary>
        public void Unthrottle()
        {
            // Resets the rate to -1 and lifts throttling on the pull client and on the connection
            // on the throttle side.
            lock (lockObjForThrottling)
            {
                throttlingRate = -1;
                var pullClientThrottle = pullClient as IThrottleConnection;
                if (pullClientThrottle != null)
                {
                    pullClientThrottle.Unthrottle();
                }

                IDataRepositoryConnection throttledConnection = null;
                if (throttleType == ThrottleType.DestinationThrottle)
                {
                    throttledConnection = targetConnection;
                }
                else if (throttleType == ThrottleType.SourceThrottle)
                {
                    throttledConnection = sourceConnection;
                }

                var connectionThrottle = throttledConnection as IThrottleConnection;
                if (connectionThrottle != null)
                {
                    connectionThrottle.Unthrottle();
                }
            }
        }

        #endregion

        /// <summary>
        /// Reports the overall progress to the transfer performer.
        /// </summary>
        private class ProgressListener : IProgressListener
        {
            private ITransferPerformer transferPerformer;

            public ProgressListener(ITransferPerformer transPerformer)
            {
                transferPerformer = transPerformer;
            }

            /// <summary>
            /// Forwards overall progress from the root tracker to the performer's UserProgress.
            /// </summary>
            public void ReportProgress(float progress)
            {
                transferPerformer.UserProgress = progress;
            }
        }
    }
}
