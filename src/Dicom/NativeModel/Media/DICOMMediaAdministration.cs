namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    using System;
    using System.Collections;
    using Convert = System.Convert;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Zentevik.EvvaVex.Private.Base.DataAccess.Streamer;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Viewing;
    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.InformationModels.Dicom;
    /// <summary>
    /// One instance serves the whole file set: it answers data access by ROID, evaluates queries
    /// and holds the record tree that AddObject and DeleteObject change. Every query-building
    /// method except AlwaysTrue throws, and EvaluateRestrictedDomain matches on the query's object
    /// type alone.
    /// </summary>
    public class DICOMMediaAdministration : IDICOMMediaAdministration, IDataAccess, ISetDictionary, IConfiguration, IDataQueryExpressionFactory, IDataQueryEvaluate, IRepositoryUpdatedEvent
    {
        /// <summary>
        /// ROID of the synthetic root record. AccessObject answers it straight from the root field,
        /// and the root is never registered in roidTable because LoadSupplementaryInfo skips it, so
        /// table-driven lookups and deletions cannot reach the root.
        /// </summary>
        public const string DICOMMediaRootDataObjectROID = "MEDIADICOM-ROOT";

        #region MEDIADICOM DATA RECORD TYPES

        /// <summary>
        /// Directory record type strings. They are written as the record type of new records and
        /// compared with case-sensitive Equals in DetermineRoidValue, IsLeaf, CreateImageFileName
        /// and EvaluateDomainObject, but case-insensitively in CreateHierarchicalDataObject and
        /// IsIconImageNeeded, so a changed spelling must match everywhere.
        /// </summary>
        internal const string DRT_PATIENT = "PATIENT";

        internal const string DRT_STUDY = "STUDY";

        internal const string DRT_SERIES = "SERIES";

        internal const string DRT_IMAGE = "IMAGE";

        internal const string DRT_PRESENTATION = "PRESENTATION";

        internal const string DRT_OVERLAY = "OVERLAY";

        internal const string DRT_MODALITY_LUT = "MODALITY LUT";

        internal const string DRT_VOI_LUT = "VOI LUT";

        internal const string DRT_CURVE = "CURVE";

        internal const string DRT_VISIT = "VISIT";

        internal const string DRT_RESULTS = "RESULTS";

        internal const string DRT_INTERPRETATION = "INTERPRETATION";

        internal const string DRT_STUDY_COMPONENT = "STUDY COMPONENT";

        internal const string DRT_FILM_SESSION = "FILM SESSION";

        internal const string DRT_FILM_BOX = "FILM BOX";

        internal const string DRT_IMAGE_BOX = "IMAGE BOX";

        internal const string DRT_PRIVATE = "PRIVATE";

        internal const string DRT_SRDOCUMENT = "SR DOCUMENT";

        internal const string DRT_KOSDOCUMENT = "KEY OBJECT DOC";

        internal const string DRT_WAVEFORM = "WAVEFORM";

        internal const string DRT_RAWDATA = "RAW DATA";

        internal const string DRT_ENCAPDOC = "ENCAP DOC";

        internal const string DRT_RTPLAN = "RT PLAN";

        internal const string DRT_RTDOSE = "RT DOSE";

        internal const string DRT_RTSTRUCTURESET = "RT STRUCTURE SET";

        internal const string DRT_RTTREATRECORD = "RT TREAT RECORD";

        internal const string DRT_SPECTROSCOPY = "SPECTROSCOPY";

        internal const string DRT_REGISTRATION = "REGISTRATION";

        /// <summary>
        /// Profile UID that IsIconImageNeeded compares with the preferred profile's UID; when they
        /// are equal, every IMAGE record gets an icon image regardless of frame count, frame size
        /// or image type.
        /// </summary>
        internal const string MediaProfileXA = "STD-XABC";

        #endregion

        #region STATIC ATTRIBUTES

        /// <summary>
        /// Matches any character outside 0-9, so IsMatch is false only for all-digit strings:
        /// "0042" passes, while "12-A" and "-5" are rejected. Used to screen directory names and
        /// file numbers before Int32.Parse.
        /// </summary>
        private static readonly Regex nonDigit = new Regex("[^0-9]");

        /// <summary>
        /// How many tree levels LoadInitialLevels reads eagerly when a DICOMDIR is loaded; with the
        /// default 2, the root's direct children and their children are fully in memory and deeper
        /// levels stay lazy.
        /// </summary>
        private static int noOfLevelsToPreload = Wall.RootGetInt("DICOMMediaAdministration", "nrLevelsToPreload", 2);

        /// <summary>
        /// Highest file number per directory before IsPathChanged moves to another directory. It is
        /// static and writable, so the constructor's clamp to 1 applies to every instance in the
        /// process.
        /// </summary>
        private static int nrFilesCutoffPerDir = Wall.RootGetInt("DICOMMediaAdministration", "nrFilesCutoffPerDir", 2048);

        /// <summary>
        /// Highest number a single directory level may reach in FindNextDirectory before the count
        /// carries over to the level above.
        /// </summary>
        private static readonly int MaxNrOfSubDirectories = Wall.RootGetInt("DICOMMediaAdministration", "maxNrSubdirectories", 2048);

        /// <summary>
        /// When false, GenerateROIDFromObject checks the disk and keeps drawing file numbers until
        /// the candidate name does not yet exist below the DICOM home directory.
        /// </summary>
        internal static readonly bool OverWriteExistingFile = Wall.RootGetBoolean("DICOMMediaAdministration", "OverWriteExistingFile", false);

        private static Wall iconImages = Wall.RootGetWall("IconImages");

        /// <summary>
        /// Frame count above which a multi-frame IMAGE record gets an icon; with the default 1, any
        /// image reporting 2 or more frames qualifies.
        /// </summary>
        private static int framesThreshold = Wall.GetInt(iconImages, "FramesThreshold", 1);

        /// <summary>
        /// Frame size, as computed by MultiFrameUtils.GetFrameSize, at or above which a multi-frame
        /// image with few frames still gets an icon.
        /// </summary>
        private static long bulkThreshold = Wall.GetInt(iconImages, "BulkThreshold", 8388608);

        #endregion

        private const ushort recordNotUsed = 0;

        /// <summary>
        /// Separator used both to build generated ROIDs and to split stored ROIDs in
        /// CalculateFileNumber, so the two sides only agree while both use this value.
        /// </summary>
        protected string fileSeparator;

        /// <summary>
        /// Factory for the "DICOM_MEDIA" context; creates the hierarchical record objects, the data
        /// object verifier, bulk data windows, image processors and codec controls used below.
        /// </summary>
        private Broker contextBroker;

        private PropertyBundle properties;

        /// <summary>
        /// When true, duplicate SOP Instance UIDs are detected across the whole media through
        /// uidTable; when false, only among the existing leaves of the target series.
        /// </summary>
        private bool wholeMediaUniqueSOPInstUID = true;

        /// <summary>
        /// When true, CreateHierarchicalDataObject turns missing or empty type 1 attributes into a
        /// FailException instead of only logging warnings. The constructor unboxes it without a
        /// null check, so the property must be present.
        /// </summary>
        private bool strictDicomCompliance;

        /// <summary>
        /// Enables the patient identity check in AddObjectToTree, which compares the identifying
        /// keys of objects that share a Patient ID.
        /// </summary>
        private bool safetyCheckMediaWrite;

        private IDataObject configurationData;

        /// <summary>
        /// Accepted SOP Class UIDs, each stored as both key and value. Null means every SOP class
        /// is accepted, which is also the result when any configured medium profile has an empty
        /// list.
        /// </summary>
        private Dictionary<string, string> storeSOPs;

        /// <summary>
        /// Starts from the system-wide default and can be replaced by the configuration flag read
        /// in ConfigurationData and AddObject. It loosens transfer syntax checks, dummy value
        /// insertion and ROID clash handling during initial load.
        /// </summary>
        private bool allowIllegalDICOM = SystemConstants.AllowIllegalDICOM;

        protected IDataDictionary dataDictionary;

        /// <summary>
        /// Maps a SOP Class UID to record info; index 1 holds the record type and index 2 a private
        /// record UID or null. The Medium setter adds definitions from the preferred profile.
        /// </summary>
        protected DICOMDIRRecordTypes dicomDirRecordTypes = new DICOMDIRRecordTypes();

        private IDataObject dicomDirObjectMetaHeader;

        private IDataObject dicomDirObject;

        /// <summary>
        /// Record sequence value last installed by RecreateDicomDir.
        /// </summary>
        private IDataAttributeValue recordSeqAttribute;

        /// <summary>
        /// Synthetic top record; its children are the patient-level records, held in a lazy
        /// collection that reads records from the DICOMDIR on demand.
        /// </summary>
        private IHierarchicalDataObject root;

        /// <summary>
        /// SOP Instance UID to record ROID for every registered record with such a UID; drives the
        /// whole-media duplicate check and loses its entry on delete.
        /// </summary>
        private Dictionary<string, string> uidTable;

        /// <summary>
        /// Record ROID to parent ROID. An entry means the record is registered, which
        /// ExtractSupplementaryInfo uses to register each record only once.
        /// </summary>
        private Dictionary<string, string> roidTable;

        /// <summary>
        /// Parent ROID to the ROIDs of its registered children; records without an entry are
        /// treated as leaves by AccumulateLeafLevelRefRoids.
        /// </summary>
        private Dictionary<string, IList<string>> childRoidTable;

        /// <summary>
        /// Upper-cased referenced file ID to record ROID. AddObject, DeleteObject and ROID
        /// generation look file names up here, and callers upper-case before looking up.
        /// </summary>
        private Dictionary<string, string> refRoidTable;

        /// <summary>
        /// Reverse of refRoidTable: record ROID to upper-cased referenced file ID, read when
        /// collecting the file references of leaves.
        /// </summary>
        private Dictionary<string, string> roidvsRefRoidTable;

        /// <summary>
        /// Referenced file ID to its multi-referenced directory record container; DeleteObject by
        /// file ROID refuses files found here.
        /// </summary>
        private Dictionary<string, IDICOMDirectoryRecordContainer> mrdrRefRoidTable;

        /// <summary>
        /// Identifying patient key values per Patient ID, cached when a patient record is created
        /// and compared on later adds; the matching tag array for the same ID is kept in
        /// identifyingAttributeTagsTable.
        /// </summary>
        private Dictionary<string, IDataAttributeValue[]> identifyingAttributeTable;

        private Dictionary<string, uint[]> identifyingAttributeTagsTable;

        /// <summary>
        /// True from the first change after a load or rebuild until the DICOMDIR is written or
        /// rebuilt; DicomDirObjectIsUptoDate exposes its inverse.
        /// </summary>
        private bool adminHasChanged;

        /// <summary>
        /// Set from outside; the next UpdateDICOMAdministration re-reads the DICOMDIR file and
        /// clears it again on success.
        /// </summary>
        private bool isInvalid;

        /// <summary>
        /// Highest file number seen directly under the path leader; reused as the starting point
        /// when deeper directories are exhausted.
        /// </summary>
        private int maxNumTopLevel;

        /// <summary>
        /// Path prefix every generated ROID starts with; set by the constructor from
        /// pathLeaderArray or by the ConfigurationData setter.
        /// </summary>
        private string pathLeaderString = "";

        /// <summary>
        /// Set once no further directory can be opened; from then on IsPathChanged only increments
        /// the file number in the current directory.
        /// </summary>
        protected bool filesExhausted;

        /// <summary>
        /// Never changed in this class, so AddObjectToTree also sets the Parent of new patient
        /// records to the root.
        /// </summary>
        private bool rootIsParent = true;

        /// <summary>
        /// Cache from directory name to parsed number, with -1 for names containing non-digits,
        /// kept across CalculateFileNumber calls to avoid reparsing.
        /// </summary>
        private Dictionary<string, int> parsedDirectoryNumbers = new Dictionary<string, int>();

        /// <summary>
        /// File number of the last generated name in currPath; IsPathChanged increments it before
        /// each new name is built.
        /// </summary>
        protected int currFileNum;

        protected string currPath = "";

        /// <summary>
        /// Directory numbers below the path leader that make up currPath, e.g. [3, 12] stands for
        /// the leader, 00000003 and 00000012 joined with fileSeparator.
        /// </summary>
        protected List<int> currDirList = new List<int>();

        /// <summary>
        /// Directory levels still available below the path leader; starts at 7 and loses one per
        /// leader component.
        /// </summary>
        private int maxLevelsDown = 7;

        /// <summary>
        /// When true, AddObjectToTree skips the storeSOPs filter so a DICOMDIR can be rebuilt from
        /// files of any SOP class.
        /// </summary>
        private bool regenerateDicomdirContext;

        /// <summary>
        /// When set, the periodic DICOMDIR write is disabled and the file ROID is also passed to
        /// the Patient ID generator.
        /// </summary>
        private bool createInMemoryDicomdir;

        /// <summary>
        /// Number of adds after which AddObject asks the controller to write the DICOMDIR and
        /// resets the change count.
        /// </summary>
        internal int maxNrOfChangesInMemory = Wall.RootGetInt("DICOMMediaAdministration", "maxNrChangesInMemory", 10000);

        private bool mediaIheEnabled;

        /// <summary>
        /// Verifier applied to each new record with level 2; created on demand when IHE mode is
        /// switched on and kept afterwards.
        /// </summary>
        private IDataObjectVerifier dataobjectFilter;

        /// <summary>
        /// Leaf record created by the most recent AddObjectToTree; UpdateROID can only rename the
        /// file reference of this record.
        /// </summary>
        private IDICOMMediaHierarchicalDataObject cachedLeafObject;

        private int nrChanges;

        /// <summary>
        /// Holds the record objects by ROID; replaced on every InitAdminEmpty and released in
        /// ReleaseResources.
        /// </summary>
        private DICOMMediaDataObjectManager dataObjectManager;

        private IDICOMTransferSyntax transferSyntax;

        /// <summary>
        /// True once LoadSupplementaryInfo has walked the full tree from the root; InitAdminEmpty
        /// resets it so the tables are refilled lazily.
        /// </summary>
        private bool supplInfoLoaded;

        private IDICOMController dicomController;

        /// <summary>
        /// Connection use count kept for callers; negative values are ignored by the setter.
        /// </summary>
        private int referenceCount;

        /// <summary>
        /// Monitor supplied by the owner and handed to every record object and to the data object
        /// manager, so all of them receive the same lock object.
        /// </summary>
        private object readWriteLock;

        /*
        Caching of Studies to verify if the patient ID generated for search studies is same across the categories.
        That is for the same study uid the patient id generated should be same across the patient search studies and DICOMDIR.
        */
        private Dictionary<string, string> studyUIDvsPatientID;

        /// <summary>
        /// Supported profile chosen by the Medium setter; IsIconImageNeeded reads its profile UID,
        /// with "Other" as the default value.
        /// </summary>
        private IDataObject preferredProfile;

        /// <summary>
        /// Both arguments are required. Missing optional properties fall back to defaults, but
        /// strictDicomCompliance is unboxed directly and must be present as a bool.
        /// </summary>
        public DICOMMediaAdministration(PropertyBundle propertyBundle, object readWriteLockObject)
        {
            if (propertyBundle == null || readWriteLockObject == null)
            {
                throw new ArgumentException("Can not instantiate DICOMMediaAdministration.");
            }
            fileSeparator = SystemConstants.fileSeparator;
            this.contextBroker = Broker.GetBroker("DICOM_MEDIA");
            this.properties = propertyBundle;
            // Static setting shared by all instances; a value below 1 would make every file number
            // hit the cutoff at once, so it is raised to 1 for the whole process.
            if (nrFilesCutoffPerDir < 1)
            {
                if (LogEvent.dicomdir.isOn)
                {
                    //// This should only be needed as long as the Wall backup does not handle the change correctly.
                    Log.LogInfo(LogEvent.dicomdir, "nrFilesCutoffPerDir Wall setting reset to min value of 1");
                }
                nrFilesCutoffPerDir = 1;
            }
            // Each leader component uses one directory level: with {"A", "B"} and a backslash
            // separator the leader becomes A\B and maxLevelsDown drops from 7 to 5.
            object val = properties["pathLeaderArray"];
            if (val != null)
            {
                string[] dirNames = (string[])val;
                StringBuilder pathLeader = new StringBuilder("");
                for (int i = 0; i < dirNames.Length; i++)
                {
                    if (i > 0)
                    {
                        pathLeader.Append(fileSeparator);
                    }
                    pathLeader.Append(dirNames[i]);

                    //// One directory level used up as part of the path leaders.
                    this.maxLevelsDown--;
                }
                this.pathLeaderString = pathLeader.ToString();
                if (LogEvent.dicomdir.isOn)
                {
                    Log.LogInfo(LogEvent.dicomdir, "DICOMDIR pathLeaderString is '" + pathLeaderString + "'");
                }
            }
            // More than seven leader components would drive the level count negative; zero leaves
            // no room for numbered subdirectories, so IsPathChanged keeps filling the top
            // directory.
            if (this.maxLevelsDown < 0)
            {
                this.maxLevelsDown = 0;
            }
            // Both safety flags default to true when the property bag lacks them.
            val = properties["safetyCheckMediaWrite"];
            if (val != null)
            {
                this.safetyCheckMediaWrite = (bool)val;
            }
            else
            {
                this.safetyCheckMediaWrite = true;
            }
            val = properties["wholeMediaUniqueSOPInstUID"];
            if (val != null)
            {
                this.wholeMediaUniqueSOPInstUID = (bool)val;
            }
            else
            {
                this.wholeMediaUniqueSOPInstUID = true;
            }
            this.strictDicomCompliance = (bool)properties["strictDicomCompliance"];
            this.readWriteLock = readWriteLockObject;
        }

        #region IDICOMMediaAdministration Members

        /// <summary>
        /// Resets the administration to an empty file set: new DICOMDIR data set, new root and
        /// manager, empty lookup tables and a zero change count. A null controller keeps the
        /// previous one, which the new manager then receives.
        /// </summary>
        public virtual void InitAdminEmpty(IDICOMController controller)
        {
            lock (this.readWriteLock)
            {
                if (controller != null)
                {
                    this.dicomController = controller;
                }
                // Rebuilds the DICOMDIR data set and drops the meta header, so MetaHeader returns
                // null until InitAdminWithDicomDir sets one.
                this.InitDicomDirObject();
                this.adminHasChanged = false;
                this.root = (IHierarchicalDataObject)contextBroker.CreateInstance("IDICOMMediaHierarchicalDataObject");
                ((DICOMMediaHierarchicalDataObject)this.root).Init(null, this.dataDictionary, DICOMMediaRootDataObjectROID, null, true, this.readWriteLock);
                ((IPkgDataObject)this.root).Type = "ROOT";
                // Transfer syntax from the properties; a DICOMException from InitFromUID is
                // rethrown as FailException with the original attached.
                string transferSyntaxUID = (string)this.properties["transferSyntax"];
                try
                {
                    this.transferSyntax = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMTransferSyntax();
                    this.transferSyntax.InitFromUID(transferSyntaxUID);
                    this.transferSyntax.AddGroupLengthAttributes = true;
                    if (this.allowIllegalDICOM)
                    {
                        this.transferSyntax.AllowIllegalDICOM = true;
                        // Unknown character set names are mapped to configured replacements; the
                        // mapping is null when none is configured.
                        this.transferSyntax.ReplaceUnknownCharacterSets = this.GetCharacterSetMapping();
                    }
                }
                catch (DICOMException ex)
                {
                    throw new FailException("Unexpected: Unable to initialize Transfer Settings " + ex.Message, ex);
                }
                // The new manager is attached to the root first; only then is the previous
                // manager, if any, made obsolete and replaced.
                DICOMMediaDataObjectManager tmpDataObjectManager = new DICOMMediaDataObjectManager(this.dicomController, this, this.dataDictionary, this.readWriteLock);
                tmpDataObjectManager.TransferSyntax = this.transferSyntax;
                ((IDICOMMediaHierarchicalDataObject)this.root).DataObjectManager = tmpDataObjectManager;
                if (dataObjectManager != null)
                {
                    dataObjectManager.MakeObsolete();
                }
                this.dataObjectManager = tmpDataObjectManager;
                // All tables compare keys ordinally and case-sensitively; case folding happens on
                // insert, where refRoidTable keys are upper-cased.
                this.uidTable = new Dictionary<string, string>(DICOMMediaDataObjectManager.InitTableSize, StringComparer.Ordinal);
                this.roidTable = new Dictionary<string, string>(DICOMMediaDataObjectManager.InitTableSize, StringComparer.Ordinal);
                this.childRoidTable = new Dictionary<string, IList<string>>(DICOMMediaDataObjectManager.InitTableSize, StringComparer.Ordinal);
                this.refRoidTable = new Dictionary<string, string>(DICOMMediaDataObjectManager.InitTableSize, StringComparer.Ordinal);
                this.roidvsRefRoidTable  = new Dictionary<string, string>(DICOMMediaDataObjectManager.InitTableSize, StringComparer.Ordinal);
                this.mrdrRefRoidTable = new Dictionary<string, IDICOMDirectoryRecordContainer>(StringComparer.Ordinal);
                this.supplInfoLoaded = false;
                this.identifyingAttributeTable = new Dictionary<string, IDataAttributeValue[]>(StringComparer.Ordinal);
                this.identifyingAttributeTagsTable = new Dictionary<string, uint[]>(StringComparer.Ordinal);
                this.nrChanges = 0;
            } 
        }

        /// <summary>
        /// Loads an existing DICOMDIR: resets through InitAdminEmpty, keeps the parsed meta header
        /// and data set, then hands the first record offset to the root's children and preloads the
        /// top levels. Monitor locks are re-entrant, so the nested lock in InitAdminEmpty does not
        /// block.
        /// </summary>
        public virtual void InitAdminWithDicomDir(IDataObject dicomDirMetaHeader, IDataObject dicomDirDataSet, IDICOMController controller)
        {
            lock (readWriteLock)
            {
                this.InitAdminEmpty(controller);
                this.dicomDirObjectMetaHeader = dicomDirMetaHeader;
                this.dicomDirObject = dicomDirDataSet;
                int start = Environment.TickCount;
                try
                {
                    bool present = false;
                    // A DICOMDIR without this offset attribute is rejected with FailException
                    // naming the tag.
                    uint offset = DAIUtil.GetUInt32Value(this.dicomDirObject, 0x00041200u, ref present);
                    if (!present)
                    {
                        //// Should actually be handled more gracefully.
                        throw new FailException("NotPresent: " + Tag.ToString(0x00041200u));
                    }
                    int firstRecordOffset = (int)offset;
                    string transferSyntax = null;
                    // DICOMDIR might have been created without meta header as part of Import.
                    if (dicomDirMetaHeader != null)
                    {
                        transferSyntax = DAIUtil.GetStringValue(dicomDirMetaHeader, DICOMConstants.TransferSyntaxUIDTag);
                    }
                    // When the meta header is missing or names no transfer syntax, the one from
                    // the properties set in InitAdminEmpty stays in use.
                    if (transferSyntax != null)
                    {
                        this.transferSyntax = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMTransferSyntax();
                        this.transferSyntax.InitFromUID(transferSyntax);
                        this.transferSyntax.AddGroupLengthAttributes = true;
                        if (this.allowIllegalDICOM)
                        {
                            this.transferSyntax.AllowIllegalDICOM = true;
                            this.transferSyntax.ReplaceUnknownCharacterSets = this.GetCharacterSetMapping();
                        }
                        dataObjectManager.TransferSyntax = this.transferSyntax;
                    }

                    // The root's children must be a DICOMMediaLazyOrderedCollection, otherwise the
                    // cast throws; the offset tells it where the first record starts.
                    DICOMMediaLazyOrderedCollection administration = (DICOMMediaLazyOrderedCollection)this.root.Children;
                    administration.FirstRecordOffset = firstRecordOffset;
                    // Level 1 is the root's direct children; LoadInitialLevels descends while the
                    // level stays within noOfLevelsToPreload.
                    this.LoadInitialLevels(administration, 1);
                    if (LogEvent.timing.isOn)
                    {
                        int stop = Environment.TickCount;
                        Log.LogInfo(LogEvent.timing, "Loaded administration's initial levels in " + (stop - start) + " msec.");
                    }
                }
                catch (DICOMException ex)
                {
                    //// Should actually be handled more gracefully.
                    throw new FailException(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// To read and store the supported profiles for the meta header as well as the preferred profile available in the medium profile.
        /// </summary>
        public virtual IDataObject Medium
        {
            // Picks the preferred profile: the supported profile whose UID equals the preferred
            // UID, else the first supported profile. A null medium or an empty profile list
            // returns early and leaves the previous choice and record types untouched.
            set
            {
                if (value == null)
                {
                    return;
                }

                IDataObjectArray supportedProfilesAttr = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(value, 0x3001107Du, false);
                int nrOfSupportedProfiles = 0;
                if (supportedProfilesAttr != null)
                {
                    nrOfSupportedProfiles = supportedProfilesAttr.NrOfElements;
                }

                if (nrOfSupportedProfiles <= 0)
                {
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "No SupportedProfiles in Medium");
                    }
                    return;
                }

                string preferredProfileUID = ConfigUtil.GetConfigStringValue(value, 0x30011075u, false);
                if (preferredProfileUID == null)
                {
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "No PreferredProfile attribute set in Medium");
                    }
                }

                // Cleared before the search so a missing or unmatched preferred UID falls through
                // to the first supported profile.
                preferredProfile = null;
                if (preferredProfileUID != null)
                {
                    for (int i = 0; i < nrOfSupportedProfiles && preferredProfile == null; i++)
                    {
                        IDataObject supportedProfile = supportedProfilesAttr.get_Element(i);
                        string profileUID = ConfigUtil.GetConfigStringValue(supportedProfile, 0x30011023u, false);
                        if (profileUID != null && profileUID.Equals(preferredProfileUID))
                        {
                            preferredProfile = supportedProfile;
                        }
                    }
                }

                if (preferredProfile == null)
                {
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "PreferredProfile not found in SupportedProfiles, fallback to the first one");
                    }
                    preferredProfile = supportedProfilesAttr.get_Element(0);
                }
                // Adds the record type definitions carried by the chosen profile to the SOP-class
                // mapping.
                this.dicomDirRecordTypes.LoadMoreDefinitions(preferredProfile);
            }
        }

        /// <summary>
        /// Installs a new, empty record sequence tied to the root into the DICOMDIR data set, sets
        /// the file-set ID from the volume label when the connection provides one, and marks the
        /// administration as up to date.
        /// </summary>
        public virtual IDataObject RecreateDicomDir()
        {
            //// When main flow adapts to a valid type two only encodation of empty it could simplify...:
            //// Set recordSeqAttribute defined as lazy array if this must actually be done also for empty..
            int start = Environment.TickCount;
            // The array starts with zero elements and only records the root; initialising it from
            // root.Children would force the lazy children to load.
            IDataAttributeValue recordSeqAttrVal = this.CreateRecordSeqAttribute();

            //// File-set ID should have component-separator but not limited to 8 chars even with Spec Character set change...
            //// File-set ID could be set...
            string fileSetID = "";
            //// Try to get the file set ID from the volume label...
            IDICOMConnection dicomConnection = this.dicomController.Connection;
            // The SetString call sits inside the try, so when reading the volume label throws
            // IOException the previous file-set ID is kept.
            try
            {
                if (dicomConnection is IGetVolumeLabel)
                {
                    fileSetID = ((IGetVolumeLabel)dicomConnection).VolumeLabel;
                }
                ((IDataObjectWriteAccess)this.dicomDirObject).SetString(DICOMConstants.FileSetIDTag, 15, -1, new string[1] { fileSetID });
            }
            catch (System.IO.IOException ioe)
            {
                Log.LogWarning(LogEvent.dicomMedia, "Unable to get volume label: " + ioe.Message, ioe);
            }
            ((IDataObjectAttributeModify)this.dicomDirObject).SetAttributeValue(0x00041220u, (byte)20, -1, recordSeqAttrVal);
            this.recordSeqAttribute = recordSeqAttrVal;
            // Rebuilding counts as a write: the change flag and the periodic write counter both
            // restart.
            this.adminHasChanged = false;
            this.nrChanges = 0;
            if (LogEvent.timing.isOn)
            {
                long stop = Environment.TickCount;
                Log.LogInfo(LogEvent.timing, "Rebuilt DICOMDIR object in " + (stop - start) + " msec.");
            }

            return this.dicomDirObject;
        }

        public virtual IDataObject MetaHeader
        {
            get
            {
                return dicomDirObjectMetaHeader;
            }
        }

        /// <summary>
        /// Adds an object whose file ROID is generated. An invalidated administration is reloaded
        /// first, outside the lock; the tree change and counter update then happen under it.
        /// </summary>
        public virtual string AddObject(IDataObject metaHeader, IDataObject dataObject)
        {
            this.UpdateDICOMAdministration();
            string addedObjectRoid;
            lock (this.readWriteLock)
            {
                addedObjectRoid = this.AddObjectToTree(metaHeader, dataObject, null);
                this.adminHasChanged = true;
                this.nrChanges++;
                // Periodic flush: with the default limit of 10000, every 10000th add writes the
                // DICOMDIR through the controller, which must be a DICOMMediaReadWriteController,
                // and clears the change state.
                if (this.nrChanges >= maxNrOfChangesInMemory)
                {
                    ((DICOMMediaReadWriteController)this.dicomController).WriteDicomDir();
                    this.nrChanges = 0;
                    this.adminHasChanged = false;
                }
            } 
            return addedObjectRoid;
        }

        /// <summary>
        /// Adds an object stored under a caller-chosen file ROID. The ROID is checked upper-cased
        /// against known file references before anything else, so a clash fails without touching
        /// the tree.
        /// </summary>
        public virtual void AddObject(IDataObject metaHeader, IDataObject dataObject, string roid)
        {
            if (roid != null && refRoidTable.ContainsKey(roid.ToUpper()))
            {
                throw new OutAlreadyPresentException("ROID '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' already in data repository.");
            }
            // An empty meta header is accepted only when allowAbsentMetaHeader or illegal DICOM is
            // allowed; the header is then passed on as null, so the leaf record gets no referenced
            // transfer syntax.
            if ((metaHeader).NumberOfAttributes == 0)
            {
                /* Metaheader is not present , we are retaining dicomdir creation. But we ought to give a flexiblity where in
                dataobject to be added even when metaheader is an Illegal DICOM Object */
                object val = this.properties["allowAbsentMetaHeader"];
                bool allowAbsentMetaHeader = false;
                // The configuration flag is re-read here and overrides allowIllegalDICOM for all
                // later calls as well.
                string allowIllegalString = DAIUtil.GetStringValue(this.configurationData, 0x3001141Au);
                if (allowIllegalString != null)
                {
                    this.allowIllegalDICOM = string.Compare(allowIllegalString, "TRUE", true, CultureInfo.InvariantCulture) == 0;
                }
                if (val != null)
                {
                    allowAbsentMetaHeader = (bool)val;
                }
                if (this.allowIllegalDICOM)
                {
                    allowAbsentMetaHeader = true;
                }
                if (allowAbsentMetaHeader)
                {
                    //// Log warning for incomplete DICOMDIR...
                    Log.LogWarning(LogEvent.dicomdir, "No File Meta Information header in file '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "', DICOMDIR will be incomplete.");
                    metaHeader = null;
                }
                else
                {
                    throw new FailException("File '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' has no File Meta Information header.");
                }
            }
            this.UpdateDICOMAdministration();
            lock (this.readWriteLock)
            {
                // Unlike the other overload, the change flag is set before the add, so it remains
                // set even when AddObjectToTree throws.
                this.adminHasChanged = true;
                this.AddObjectToTree(metaHeader, dataObject, roid);
                this.nrChanges++;
                if (this.nrChanges >= maxNrOfChangesInMemory)
                {
                    ((DICOMMediaReadWriteController)this.dicomController).WriteDicomDir();
                    this.nrChanges = 0;
                    this.adminHasChanged = false;
                }
            } 
        }

        /// <summary>
        /// Renames the file reference of the leaf created by the latest add. oldROID must equal
        /// that leaf's stored file ID exactly and be a key of refRoidTable, where keys are upper
        /// case, or the lookup throws; the three places holding the reference are then updated
        /// together.
        /// </summary>
        public virtual void UpdateROID(IDataObject metaHeader, IDataObject dataObject, string oldROID, string newROID)
        {
            string mrdrRefRoid = refRoidTable[oldROID];
            string retrievedRefRoidValue = DAIUtil.GetStringValue(cachedLeafObject.DirectoryRecord, DICOMConstants.RefFileIDTag);
            if (string.CompareOrdinal(retrievedRefRoidValue, oldROID) == 0)
            {
                // Re-keys the file lookup: the new file ID maps to the same record, the old key is
                // dropped, and the reverse table points at the new ID.
                refRoidTable[newROID] = mrdrRefRoid;
                refRoidTable.Remove(oldROID);
                roidvsRefRoidTable[mrdrRefRoid] = newROID;
                DAIUtil.SetStringValue(cachedLeafObject.DirectoryRecord, DICOMConstants.RefFileIDTag, newROID);
                DICOMMediaHierarchicalDataObject da = (cachedLeafObject as DICOMMediaHierarchicalDataObject);
                if (da != null)
                {
                    da.UpdateRefROID(newROID);
                }
            }
            else
            {
                string message = "ROID cannot be updated in the DICOMDIR as Directory Record is not found." + "Old ROID:" + Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.PatientAnonymization.AnonymizePatientInfoForDeployment(oldROID) + " New ROID:" + Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.PatientAnonymization.AnonymizePatientInfoForDeployment(newROID);
                Log.LogFatalError(LogEvent.dicomdir, message);
                throw new FailException(message);
            }
        }

        /// <summary>
        /// Reloads an invalidated DICOMDIR before handing out the root, so callers see the records
        /// of the current file.
        /// </summary>
        public virtual IHierarchicalDataObject Root
        {
            get
            {
                this.UpdateDICOMAdministration();
                IHierarchicalDataObject returnRoot;
                lock (this.readWriteLock)
                {
                    returnRoot = this.root;
                } 
                return returnRoot;
            }
        }

        public virtual bool DicomDirObjectIsUptoDate
        {
            get
            {
                return !this.adminHasChanged;
            }
            set
            {
                this.adminHasChanged = !value;
            }
        }

        public bool RegenerateDicomdirContext
        {
            set
            {
                this.regenerateDicomdirContext = value;
            }
        }

        public bool MediaIheEnabled
        {
            set
            {
                this.mediaIheEnabled = value;
                if (mediaIheEnabled && dataobjectFilter == null)
                {
                    this.dataobjectFilter = (IDataObjectVerifier)contextBroker.CreateInstance("IDataObjectVerifier");
                    this.dataobjectFilter.DataDictionary = this.dataDictionary;
                }
            }
        }

        /// <summary>
        /// Switching in-memory mode on raises the change limit to int.MaxValue, so AddObject no
        /// longer triggers writes; switching it off does not restore the limit.
        /// </summary>
        public bool CreateInMemoryDicomdir
        {
            get
            {
                return this.createInMemoryDicomdir;
            }
            set
            {
                this.createInMemoryDicomdir = value;
                if (this.createInMemoryDicomdir)
                {
                    this.maxNrOfChangesInMemory = int.MaxValue;
                }
            }
        }

        public bool Invalid
        {
            get
            {
                return this.isInvalid;
            }
            set
            {
                this.isInvalid = value;
            }
        }

        /// <summary>
        /// Deletes the record referencing a file ROID. The full tables are loaded first so the file
        /// is found even if its record was never read; files shared through a multi-referenced
        /// record are refused, unknown files raise NotPresentException, and null or empty ROIDs do
        /// nothing.
        /// </summary>
        public virtual void DeleteObject(string roid)
        {
            //// Reload always as read from stream needed in order to decrease
            //// reference counts for mrdr's!!!
            this.UpdateDICOMAdministration();
            lock (this.readWriteLock)
            { 
                if (!this.supplInfoLoaded)
                {
                    this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)this.root);
                }
                if (!string.IsNullOrEmpty(roid))
                {
                    roid = roid.ToUpper();
                    //// As specified only supported for non-MRDR records ...
                    if (this.mrdrRefRoidTable.ContainsKey(roid))
                    {
                        throw new FailException("Ambiguous delete request: '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' belongs to a MRDR record.");
                    }
                    if (this.refRoidTable.ContainsKey(roid))
                    {
                        this.adminHasChanged = true;
                        string roidValue = this.refRoidTable[roid];
                        // Resolves the record ROID to the record object, loading it through the
                        // manager when needed.
                        IHierarchicalDataObject objectToDelete = (IHierarchicalDataObject)this.AccessObject(roidValue);
                        this.DeleteObject(objectToDelete);
                    }
                    else
                    {
                        throw new NotPresentException("No such object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' in data repository.");
                    }
                }
            }
        }

        /// <summary>
        /// Tells the file repository service that the DICOM home directory changed; a FailException
        /// while obtaining or notifying the service is swallowed.
        /// </summary>
        public void FireRepositoryUpdatedEvent()
        {
            // need to call RepositoryUpdated for the file repository service only on the userhost
            try
            {
                Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media.IRepositoryService fileRepositoryService = (Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media.IRepositoryService)Zentevik.EvvaVex.Public.Services.Foundation.Access.ServiceCreation.GetService(this.GetType().Name, "FileRepositoryService");
                if (fileRepositoryService != null)
                {
                    fileRepositoryService.RepositoryUpdated(this.DicomHomeDirectory);
                }
            }
            catch (FailException)
            {
                return;
            }
        }

        /// <summary>
        /// Home directory of the controller's connection, or an empty string when there is no
        /// controller or the connection does not expose one.
        /// </summary>
        internal string DicomHomeDirectory
        {
            get
            {
                string dicomHomeDirectory = "";
                if (this.ReadWriteController != null
                    && this.ReadWriteController.Connection is Zentevik.EvvaVex.Private.Interfaces.Dicom.IDICOMHomeDir)
                {
                    dicomHomeDirectory = ((Zentevik.EvvaVex.Private.Interfaces.Dicom.IDICOMHomeDir)this.ReadWriteController.Connection).DICOMHomeDir;
                }
                return dicomHomeDirectory;
            }
        }

        /// <summary>
        /// Reserves a file ROID without adding an object: the SOP class selects the file name
        /// prefix through its record type, and an unknown or null class gives the generic FF_
        /// prefix.
        /// </summary>
        public virtual string GenerateROID(string sopClassUID)
        {
            string objectType = null;
            if (sopClassUID != null)
            {
                string[] recordInfo = this.dicomDirRecordTypes.GetDicomDirRecordInfo(sopClassUID);
                if (recordInfo != null)
                {
                    objectType = recordInfo[1];
                }
            }
            //// Always UpdateDicomAdministration to get filechanges. Otherwise user will get undetectable conflicts
            //// Persistence cache needs to be touched before we start for being 
            //// able to calculate correct current file number if not already done...
            //// because ROID generation should be on upto date administration
            this.UpdateDICOMAdministration();
            lock (this.readWriteLock)
            {
                if (!this.supplInfoLoaded)
                {
                    this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)this.root);
                }

                return GenerateROIDFromObject(null, objectType);
            }
        }

        /// <summary>
        /// Draws file names until one is usable. Each pass advances the counters through
        /// IsPathChanged and builds currPath, separator, prefix and number, e.g. currPath
        /// L\00000001 with IM_ and number 7 gives L\00000001\IM_0007, then upper-cases the result.
        /// </summary>
        protected virtual string GenerateROIDFromObject(IDataObject dataObject, string objectType)
        {
            string root = DicomHomeDirectory;
            string newFileName = "";
            bool fileExists = false;
            do
            {
                if (IsPathChanged())
                {
                    currPath = GetPath(this.currDirList);
                }

                StringBuilder fileNameBuilder = new StringBuilder(50);
                fileNameBuilder.Append(currPath).Append(fileSeparator);
                CreateImageFileName(objectType, ref fileNameBuilder);
                newFileName = fileNameBuilder.ToString().ToUpper();
                // A name already referenced in the DICOMDIR means the counters lag behind the
                // tables; CalculateFileNumber resyncs them and a nested call draws again.
                if (this.refRoidTable.ContainsKey(newFileName))
                {
                    CalculateFileNumber();
                    newFileName = GenerateROIDFromObject(dataObject, objectType);
                }
                if (LogEvent.dicomdir.isOn)
                {
                    if (this.filesExhausted)
                    {
                        Log.LogInfo(LogEvent.dicomdir, "No more file numbers available, Generated File number exceeds limit: " + newFileName);
                    }
                    else
                    {
                        Log.LogInfo(LogEvent.dicomdir, "New ROID generated: " + newFileName);
                    }
                }
                if (!OverWriteExistingFile)
                {
                    // Files already on disk are skipped as well; each loop pass consumes another
                    // number.
                    fileExists = System.IO.File.Exists(root + "\\" + newFileName);
                }
            } while (fileExists);
            return newFileName;
        }

        /// <summary>
        /// Advances currFileNum for the next name and reports whether currPath must be rebuilt.
        /// Below the cutoff it just increments; at the cutoff it opens the first subdirectory,
        /// moves to the next numbered directory, adding a level only below maxLevelsDown, or marks
        /// the files as exhausted.
        /// </summary>
        internal bool IsPathChanged()
        {
            bool pathChanged = false;
            if (!this.filesExhausted)
            {
                int dirDepth = this.currDirList.Count;
                if (this.currFileNum >= nrFilesCutoffPerDir)
                {
                    //// At cutoff...
                    if (dirDepth == 0)
                    {
                        // At the top with levels left: with cutoff 2048 and currFileNum 2048, the
                        // result is currDirList [1], currFileNum 1 and path leader\00000001.
                        if (this.maxLevelsDown > 0)
                        {
                            this.currFileNum = 1;
                            this.currDirList.Add(1);
                            pathChanged = true;
                        }
                        else
                        {
                            // No level may be added at all, so the top directory keeps filling
                            // past the cutoff.
                            this.filesExhausted = true;
                            //// Allowing overfill of this directory as per specifications...  
                            this.currFileNum++;
                        }
                    }
                    //// We need more in dir list when not yet at maxdepth...
                    else if (dirDepth < this.maxLevelsDown)
                    {
                        // Moves the deepest directory number on, carrying upwards; a carry past
                        // the first level may add one more level because the depth is still below
                        // the limit.
                        if (!this.FindNextDirectory(this.currDirList, dirDepth - 1, true))
                        {
                            this.filesExhausted = true;
                            //// We will not write any more files...
                            this.currDirList.Clear();
                            // When no directory is left, naming drops back to the path leader and
                            // continues after the highest top-level number, e.g. maxNumTopLevel 40
                            // gives file number 41.
                            this.currFileNum = this.maxNumTopLevel = this.maxNumTopLevel + 1;
                        }
                        else
                        {
                            this.currFileNum = 1;
                        }
                        pathChanged = true;
                    }
                    //// When at max depth search existing numbers but do not create higher level
                    else if (dirDepth == this.maxLevelsDown)
                    {
                        // At full depth the carry may not add a level, so only the existing depth
                        // is searched.
                        if (!this.FindNextDirectory(this.currDirList, dirDepth - 1, false))
                        {
                            this.filesExhausted = true;
                            //// We will not write any more files...
                            this.currDirList.Clear();
                            this.currFileNum = this.maxNumTopLevel = this.maxNumTopLevel + 1;
                        }
                        else
                        {
                            this.currFileNum = 1;
                        }
                        pathChanged = true;
                    }
                }
                else
                {
                    // Normal case: next number in the same directory; at the top level the running
                    // maximum follows it.
                    this.currFileNum++;
                    if (dirDepth == 0)
                    {
                        //// Update max Num top level...
                        this.maxNumTopLevel = this.currFileNum;
                    }
                }
            }
            else
            {
                //// Allowing overfill of this directory as per specifications...
                this.currFileNum++;
            }
            return pathChanged;
        }

        /// <summary>
        /// Appends the type prefix and the file number padded to at least four digits: IMAGE with
        /// number 7 gives IM_0007, number 12345 gives IM_12345.
        /// </summary>
        internal void CreateImageFileName(string objectType, ref StringBuilder roid)
        {
            if (objectType == null)
            {
                //// Generic file ID element 4 uppercase letters ending with underscore...
                roid.Append("FF_");
            }
            else if (objectType.Equals(DICOMMediaAdministration.DRT_IMAGE))
            {
                roid.Append("IM_");
            }
            else if (objectType.Equals(DICOMMediaAdministration.DRT_PRESENTATION))
            {
                roid.Append("PS_");
            }
            else if (objectType.Equals(DICOMMediaAdministration.DRT_SRDOCUMENT))
            {
                roid.Append("SR_");
            }
            else if (objectType.Equals(DICOMMediaAdministration.DRT_KOSDOCUMENT))
            {
                roid.Append("KS_");
            }
            else
            {
                roid.Append("XX_");
            }
            string fileNumberStr = currFileNum.ToString("0000");
            roid.Append(fileNumberStr);
        }

        public virtual string FileSetPathLeader
        {
            get
            {
                return pathLeaderString;
            }
        }

        public virtual IDICOMController ReadWriteController
        {
            get
            {
                return this.dicomController;
            }
        }

        /// <summary>
        /// Returns the referenced file IDs of all leaves below each given record, in tree order;
        /// null entries are skipped and unknown ROIDs throw NotPresentException from AccessObject.
        /// </summary>
        public virtual IList GetRefObjectROIDs(string[] roids)
        {
            IList leafLevelRoids = new ArrayList();
            for (int i = 0; i < roids.Length; i++)
            {
                if (roids[i] != null)
                {
                    IHierarchicalDataObject observationOrStudy = (IHierarchicalDataObject)AccessObject(roids[i]);
                    // Registers the subtree in the lookup tables first, since
                    // AccumulateLeafLevelRefRoids reads only the tables.
                    this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)observationOrStudy);
                    AccumulateLeafLevelRefRoids(roids[i], ref leafLevelRoids);
                }
            }
            return leafLevelRoids;
        }

        /// <summary>
        /// Depth-first over childRoidTable: a ROID without a child list counts as a leaf and
        /// contributes its file ID, so a study gives the file IDs of all leaves of all its series.
        /// </summary>
        private void AccumulateLeafLevelRefRoids(string roid, ref IList leafLevelRoids)
        {
            IList<string> children = null;
            childRoidTable.TryGetValue(roid, out children);
            if (children == null)
            {
                leafLevelRoids.Add(roidvsRefRoidTable[roid]);
            }
            else
            {
                for (int i = 0; i < children.Count; i++)
                {
                    string childRoid = children[i];
                    AccumulateLeafLevelRefRoids(childRoid, ref leafLevelRoids);
                }
            }
        }

        /// <summary>
        /// Releases the controller and then the manager. When a manager exists, the fields are
        /// cleared in finally blocks so a throwing release still detaches them; a second call
        /// returns at once because the controller is then null.
        /// </summary>
        public virtual void ReleaseResources()
        {
            lock (this.readWriteLock)
            {
                if (this.dicomController == null)
                {
                    return;
                }
                try
                {
                    ((DICOMMediaReadWriteController)this.dicomController).ReleaseResources();
                }
                finally
                {
                    if (this.dataObjectManager != null)
                    {
                        try
                        {
                            // This may be called several times...
                            this.dataObjectManager.ReleaseResources();
                        }
                        finally
                        {
                            this.root = null;
                            this.dataObjectManager = null;
                            this.dicomController = null;
                            this.dicomDirObject = null;
                            this.dicomDirObjectMetaHeader = null;
                        }
                    }
                }
            }
        }

        #endregion

        #region IConnectionUser Members

        public virtual int ReferenceCount
        {
            get
            {
                return referenceCount;
            }
            set
            {
                // Negative counts are ignored and leave the previous value.
                if (value >= 0)
                {
                    this.referenceCount = value;
                }
            }
        }

        #endregion

        private ArrayList repositoryUpdatedEventListeners = new ArrayList();

        /// <summary>
        /// Builds an empty DICOMDIR data set: the file-set ID from the properties, empty when
        /// absent, the first record offset and two further numeric attributes at zero, and an empty
        /// record sequence.
        /// </summary>
        private void InitDicomDirObject()
        {
            this.dicomDirObjectMetaHeader = null;
            this.dicomDirObject = new DICOMDataObject();
            IDataObjectWriteAccess writeAccess = this.dicomDirObject as IDataObjectWriteAccess;
            ((IPkgDataObject)this.dicomDirObject).Init(null, this.dataDictionary);
            IDataAttributeValue recordSeqAttrVal = null;
            string fileSetID = "";
            object val = this.properties["fileSetID"];
            if (val != null)
            {
                fileSetID = (string)val;
            }
            writeAccess.SetString(DICOMConstants.FileSetIDTag, 15, -1, new string[1] { fileSetID });
            writeAccess.SetUInt32(0x00041200u, 7, -1, new uint[1]);
            writeAccess.SetUInt32(0x00041202u, 7, -1, new uint[1]);
            writeAccess.SetUInt16(0x00041212u, 3, -1, new ushort[1]);
            recordSeqAttrVal = new DICOMDataObjectArray();
            ((IDataObjectArray)recordSeqAttrVal).Init(0);
            ((IDataObjectAttributeModify)this.dicomDirObject).SetAttributeValue(0x00041220u, (byte)20, -1, recordSeqAttrVal);
        }

        #region IDataAccess Members

        /// <summary>
        /// Returns the record for a record ROID. The root is answered directly; an unknown ROID
        /// triggers one lazy full load of the tables; a manager result that is not hierarchical is
        /// rebuilt through its parent, which is fetched recursively in the same way.
        /// </summary>
        public virtual IPersistentDataObject AccessObject(string roid)
        {
            IDataObject result;
            lock (this.readWriteLock)
            {
                result = null;
                if (roid.Equals(DICOMMediaRootDataObjectROID))
                {
                    return (IPersistentDataObject)this.root;
                }
                //// Lazy loading when needed only for backward compatibility
                //// not assessed at every access...
                if (!roidTable.ContainsKey(roid) && !this.supplInfoLoaded)
                {
                    // The full load happens at most once per initialisation, because
                    // supplInfoLoaded stays set afterwards.
                    this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)this.root);
                }
                if (roidTable.ContainsKey(roid))
                {
                    result = dataObjectManager.GetObject(roid);
                    if (result != null && !(result is IHierarchicalDataObject))
                    {
                        string parentROID = roidTable[roid];
                        DICOMMediaHierarchicalDataObject parent = null;
                        try
                        {
                            parent = (DICOMMediaHierarchicalDataObject)this.AccessObject(parentROID);
                        }
                        catch (NotPresentException)
                        {
                            //// Can happen. Ignore...
                        }
                        // A parent that is itself gone makes the child unreachable, so the result
                        // becomes null and NotPresentException follows.
                        if (parent != null)
                        {
                            //// object is also hierarchical so it has been inserted into 
                            //// alist and must be resynchronized...
                            result = parent.ConvertChild(result);
                        }
                        else
                        {
                            result = null;
                        }
                    }
                }
                if (result == null)
                {
                    throw new NotPresentException("No such object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' in data repository.");
                }
            }
            return (IPersistentDataObject)result;
        }

        public virtual IList AccessObjects(IList roidCltn)
        {
            throw new FailException("'accessObjects' not implemented.");
        }

        public virtual IDataDictionary Dictionary
        {
            set
            {
                this.dataDictionary = value;
            }
        }

        #endregion

        #region IConfiguration Members

        /// <summary>
        /// Applies configuration: the illegal-DICOM flag, the accepted SOP classes from medium
        /// profiles or from the flat list, and the path leader.
        /// </summary>
        public virtual IDataObject ConfigurationData
        {
            get
            {
                return this.configurationData;
            }
            set
            {
                this.configurationData = value;
                string allowIllegalString = DAIUtil.GetStringValue(this.configurationData, 0x3001141Au);
                if (allowIllegalString != null)
                {
                    allowIllegalDICOM = string.Compare(allowIllegalString, "TRUE", true, CultureInfo.InvariantCulture) == 0;
                }
                bool isStoreAll = false;
                IDataObject[] mediaProfilesArray = DAIUtil.GetDataObjectArrayValue(this.configurationData, 0x300110BAu);
                int nrOfMediumProfiles;
                if (mediaProfilesArray == null)
                {
                    nrOfMediumProfiles = 0;
                }
                else
                {
                    nrOfMediumProfiles = mediaProfilesArray.Length;
                }

                // Union of the SOP lists of all profiles; the first profile without a list means
                // store everything, clears the set and ends the loop, e.g. profiles {A, B} then {}
                // accept all classes.
                for (int i = 0; i < nrOfMediumProfiles; i++)
                {
                    IDataObject mediaProfile = mediaProfilesArray[i];
                    string[] storeSOPsProfile = DAIUtil.GetStringArrayValue(mediaProfile, 0x3001100Eu);
                    int nrOfsop = storeSOPsProfile == null ? 0 : storeSOPsProfile.Length;
                    if (nrOfsop == 0)
                    {
                        this.storeSOPs = null;
                        isStoreAll = true;
                        break;
                    }

                    if (storeSOPs == null)
                    {
                        storeSOPs = new Dictionary<string, string>(100, StringComparer.Ordinal);
                    }
                    for (int j = 0; j < nrOfsop; j++)
                    {
                        storeSOPs[storeSOPsProfile[j]] = storeSOPsProfile[j];
                    }
                }
                // The flat list may not be combined with a profile array, even an empty one; the
                // check runs after the profile loop has already filled storeSOPs.
                string[] storeSOPsOldStyle = DAIUtil.GetStringArrayValue(this.configurationData, 0x3001100Eu);
                if (mediaProfilesArray != null && storeSOPsOldStyle != null)
                {
                    throw new FailException("Illegal mix oldstyle and newstyle sopClass config");
                }
                if (!isStoreAll && (storeSOPsOldStyle != null) && storeSOPsOldStyle.Length > 0)
                {
                    if (this.storeSOPs == null)
                    {
                        this.storeSOPs = new Dictionary<string, string>(100, StringComparer.Ordinal);
                    }
                    for (int i = 0; i < storeSOPsOldStyle.Length; i++)
                    {
                        storeSOPs[storeSOPsOldStyle[i]] = storeSOPsOldStyle[i];
                    }
                }
                //// Only supported as settable once on creation. On re-init it will 
                //// be ignored and reverted to it's original setting until restart...
                string PathLeader = DAIUtil.GetStringValue(this.configurationData, 0x300110BBu);
                // Path leader from configuration: doubled separators are collapsed, then the
                // string is split on either / or \ into at most 7 parts. E.g. A//B becomes A/B,
                // two parts, so maxLevelsDown is 5, and both separators are finally replaced by
                // fileSeparator.
                if (PathLeader != null)
                {
                    this.pathLeaderString = PathLeader;
                    //// First remove possible double file separators...
                    this.pathLeaderString = pathLeaderString.Replace("//", "/");
                    this.pathLeaderString = pathLeaderString.Replace("\\\\", "\\");
                    string fileSep = "/\\";
                    char[] charSet = fileSep.ToCharArray();
                    string[] dirNames = this.pathLeaderString.Split(charSet, 7); // MaxLevelsDown = 7
                    this.maxLevelsDown = 7 - dirNames.Length;
                    //// Replace further private file separators...
                    this.pathLeaderString = pathLeaderString.Replace("/", fileSeparator);
                    this.pathLeaderString = pathLeaderString.Replace("\\", fileSeparator);
                }
            }
        }

        #endregion

        #region IDataQueryExpressionFactory Members

        /// <summary>
        /// Returns a placeholder expression whose ToString is .TRUE.; it is the only expression
        /// this factory can build.
        /// </summary>
        public virtual IDataQueryExpression AlwaysTrue()
        {
            return new FakeDataQueryExpression();
        }

        /// <summary>
        /// Combining expressions is not supported here; callers get a FailException.
        /// </summary>
        public virtual IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Not(IDataQueryExpression expression)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        /// <summary>
        /// Unlike its siblings this throws SystemException rather than FailException, so a handler
        /// for FailException does not catch it.
        /// </summary>
        public virtual IDataQueryExpression Contains(uint tag,
                                                     IDataQueryExpression subExpression)
        {
            throw new SystemException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Exists(uint tag)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Equals(uint tag,
                                                   IDataAttributeValue val)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Less(uint tag,
                                                 IDataAttributeValue val)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression LessEqual(uint tag,
                                                      IDataAttributeValue val)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Greater(uint tag,
                                                    IDataAttributeValue val)
        {
            throw new FailException("DORLELIO level will do this query function.");

        }

        public virtual IDataQueryExpression GreaterEqual(uint tag,
                                                         IDataAttributeValue val)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        public virtual IDataQueryExpression Matches(uint tag,
                                                    string wildcardString)
        {
            throw new FailException("DORLELIO level will do this query function.");
        }

        #endregion

        #region IDataQueryEvaluate Members

        /// <summary>
        /// Evaluates a query over the whole tree by copying the root's children as the domain; if
        /// reading them fails, the warning is logged and whatever was collected is evaluated.
        /// </summary>
        public virtual IList Evaluate(IDataQuery dataQuery)
        {
            OrderedCollection retrievedObjects = new OrderedCollection(0);
            IList children;
            lock (this.readWriteLock)
            {
                try
                {
                    children = root.Children;
                    if (children != null)
                    {
                        int nrRecords = children.Count;
                        retrievedObjects = new OrderedCollection(nrRecords);
                        for (int i = 0; i < nrRecords; i++)
                        {
                            retrievedObjects.Add(children[i]);
                        }
                    }
                }
                catch (NotPresentException ex)
                {
                    Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                }
                return this.EvaluateRestrictedDomain(dataQuery, retrievedObjects);
            } 
        }

        /// <summary>
        /// Collects every record of the query's object type below the given domain records, in
        /// domain order; any requested sorting is refused with FailException.
        /// </summary>
        public virtual IList EvaluateRestrictedDomain(IDataQuery dataQuery, IList domain)
        {
            OrderedCollection resultCollection;
            lock (this.readWriteLock)
            {
                string objectType = dataQuery.ObjectType;
                IDataQueryExpression expression = dataQuery.Expression;
                int nrInDomain = domain.Count;
                resultCollection = new OrderedCollection(nrInDomain);
                //// Starting tests at root are used to describe arbitrary matches and 
                //// make sure tat all objects of the searched type is matched. 
                for (int i = 0; i < nrInDomain; i++)
                {
                    this.EvaluateDomainObject((IHierarchicalDataObject)domain[i], objectType, expression, resultCollection);
                }
                IList sortAttributes = dataQuery.SortAttributes;
                if (sortAttributes != null && sortAttributes.Count > 0)
                {
                    throw new FailException("DORLELIO level will do the sorting.");
                }
                //// No post processing of the resultCollection is done,...
            }
            return resultCollection;
        }

        /// <summary>
        /// Adds the record when its type equals the query type and does not descend below a match;
        /// non-matching records are searched recursively. PRIVATE queries also descend below
        /// matched PRIVATE records, so nested private records are found; a SERIES query walks
        /// patient, study and series and stops there.
        /// </summary>
        private void EvaluateDomainObject(IHierarchicalDataObject domainObject,
                                          string queryObjectType,
                                          IDataQueryExpression expression,
                                          IList resultCollection)
        {
            string objectType = domainObject.Type;
            bool isResultObject = objectType != null && objectType.Equals(queryObjectType);
            if (isResultObject)
            {
                //// Add matched object to result ...
                ((IOrderedCollection)resultCollection).Add(domainObject);
            }
            if (!isResultObject || ((objectType.Equals(DICOMMediaAdministration.DRT_PRIVATE)) && (queryObjectType.Equals(DICOMMediaAdministration.DRT_PRIVATE))))
            {
                //// Continue down tree if matching defintions
                //// or dictionary is missing or the interesting
                //// query level is private as this might contain class defined 
                //// children
                try
                {
                    IList children = domainObject.Children;
                    if (children != null)
                    {
                        int nrInDomain = children.Count;
                        for (int i = 0; i < nrInDomain; i++)
                        {
                            IHierarchicalDataObject nextObject = (IHierarchicalDataObject)children[i];
                            this.EvaluateDomainObject(nextObject, queryObjectType, expression, resultCollection);
                        }
                    }
                }
                catch (NotPresentException ex)
                {
                    Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                }
            }
        }

        #endregion

        #region IRepositoryUpdatedEvent Members

        public event RepositoryUpdatedEventHandler RepositoryUpdated
        {
            add
            {
                this.repositoryUpdatedEventListeners.Add(value);
            }
            remove
            {
                this.repositoryUpdatedEventListeners.Remove(value);
            }
        }

        #endregion

        public virtual DICOMMediaDataObjectManager DataObjectManager
        {
            get
            {
                return this.dataObjectManager;
            }
        }

        /// <summary>
        /// Copies every attribute with a tag of 0x00050000 or above that is not a group length, so
        /// attributes of groups 0000 to 0004 stay only in the directory record.
        /// </summary>
        public virtual void SetAttributesFrom(IDataObject setDataObject, IDataObject fromDataObject)
        {
            IList attributes = fromDataObject.Attributes;
            if (attributes != null)
            {
                int size = attributes.Count;
                for (int i = 0; i < size; i++)
                {
                    IDICOMDataAttribute inputAttribute = (IDICOMDataAttribute)attributes[i];
                    if (inputAttribute.Tag >= 0x00050000u
                        && !inputAttribute.IsGroupLengthAttribute)
                    {
                        ((IDataObjectModify)setDataObject).AddAttribute(inputAttribute);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the type-prefixed identity of a directory record: a PATIENT record with ID P1
        /// gives &lt;PATIENT&gt;P1, and leaves use their SOP Instance UID. Secondary types without
        /// a UID get the placeholder text, and unknown types return null.
        /// </summary>
        public virtual string DetermineRoidValue(IDataObject recordEntry, string recordType)
        {
            string roidValue = null;
            if (recordType.Equals(DICOMMediaAdministration.DRT_PATIENT))
            {
                roidValue = DICOMMediaDataObjectManager.GetString(recordEntry, DICOMConstants.PatientIDTag);
            }
            else if (recordType.Equals(DICOMMediaAdministration.DRT_STUDY))
            {
                roidValue = DICOMMediaDataObjectManager.GetString(recordEntry, DICOMConstants.StudyInstanceUIDTag);
            }
            else if (recordType.Equals(DICOMMediaAdministration.DRT_SERIES))
            {
                roidValue = DICOMMediaDataObjectManager.GetString(recordEntry, DICOMConstants.SeriesInstanceUIDTag);
            }
            else if (this.IsLeaf(recordType))
            {
                roidValue = DICOMMediaDataObjectManager.GetString(recordEntry, DICOMConstants.SOPInstanceUIDTag);
            }
            else if (recordType.Equals(DICOMMediaAdministration.DRT_OVERLAY)
                     || recordType.Equals(DICOMMediaAdministration.DRT_MODALITY_LUT)
                     || recordType.Equals(DICOMMediaAdministration.DRT_VOI_LUT)
                     || recordType.Equals(DICOMMediaAdministration.DRT_CURVE)
                     || recordType.Equals(DICOMMediaAdministration.DRT_VISIT)
                     || recordType.Equals(DICOMMediaAdministration.DRT_RESULTS)
                     || recordType.Equals(DICOMMediaAdministration.DRT_INTERPRETATION)
                     || recordType.Equals(DICOMMediaAdministration.DRT_STUDY_COMPONENT)
                     || recordType.Equals(DICOMMediaAdministration.DRT_FILM_SESSION)
                     || recordType.Equals(DICOMMediaAdministration.DRT_FILM_BOX)
                     || recordType.Equals(DICOMMediaAdministration.DRT_IMAGE_BOX)
                     || recordType.Equals(DICOMMediaAdministration.DRT_PRIVATE)
                     )
            {
                roidValue = DICOMMediaDataObjectManager.GetString(recordEntry, DICOMConstants.SOPInstanceUIDTag);
                if (roidValue == null)
                {
                    roidValue = "<<No-SOP-INSTANCE_UID>>";
                }
            }
            if (roidValue != null)
            {
                roidValue = "<" + recordType + ">" + roidValue;
            }
            return roidValue;
        }

        /// <summary>
        /// Leaf types are those that reference a stored object; they get a file ID, a referenced
        /// SOP class and a SOP instance key.
        /// </summary>
        private bool IsLeaf(string recordType)
        {
            //// This function detects wether an object with a certain
            //// type must be added as a leaf node ...
            bool isLeaf = false;
            if (recordType != null)
            {
                if (recordType.Equals(DICOMMediaAdministration.DRT_IMAGE)
                    || recordType.Equals(DICOMMediaAdministration.DRT_PRESENTATION)
                    || recordType.Equals(DICOMMediaAdministration.DRT_SRDOCUMENT)
                    || recordType.Equals(DICOMMediaAdministration.DRT_KOSDOCUMENT)
                    || recordType.Equals(DICOMMediaAdministration.DRT_WAVEFORM)
                    || recordType.Equals(DICOMMediaAdministration.DRT_RAWDATA)
                    || recordType.Equals(DICOMMediaAdministration.DRT_ENCAPDOC)
                    || recordType.Equals(DICOMMediaAdministration.DRT_RTDOSE)
                    || recordType.Equals(DICOMMediaAdministration.DRT_RTPLAN)
                    || recordType.Equals(DICOMMediaAdministration.DRT_RTSTRUCTURESET)
                    || recordType.Equals(DICOMMediaAdministration.DRT_RTTREATRECORD)
                    || recordType.Equals(DICOMMediaAdministration.DRT_SPECTROSCOPY)
                    || recordType.Equals(DICOMMediaAdministration.DRT_REGISTRATION)
                    )
                {
                    isLeaf = true;
                }
            }
            return isLeaf;
        }

        ////
        //// Protected implementation
        ////

        private IDataAttributeValue CreateRecordSeqAttribute()
        {
            //// Don't call Init with root.Children, this causes the problem of lazy init.. 
            DICOMDataObjectArray recordArray = new DICOMDataObjectArray();
            // Zero elements; the root set below is where the record content is tied in.
            recordArray.Init(0);
            recordArray.RootObject = (INavigableHierarchy)this.root;
            IDataAttributeValue recordArrayValue = recordArray;
            return recordArrayValue;
        }

        /// <summary>
        /// Recomputes currFileNum, currPath and currDirList from every referenced file ID below the
        /// path leader. Files directly under the leader raise maxNumTopLevel; files in numbered
        /// subdirectories compete for the deepest, then numerically highest directory path, whose
        /// file numbers become the current maximum.
        /// </summary>
        private void CalculateFileNumber()
        {
            int localCurrFileMax = 0;
            IEnumerator cacheRefsEnum = this.refRoidTable.Keys.GetEnumerator();
            string currPPath = this.pathLeaderString;
            List<int> indexesList = new List<int>();
            List<int> maxIndexesList = new List<int>();
            bool maxIndexesListModified = false;
            // Trace with leader L in this order: L\IM_0005 sets 5 at the top; L\00000001\IM_0010
            // adopts [1] with 10; L\00000002\IM_0003 beats it with [2] and sets 3;
            // L\00000002\IM_0009 is then in the current path and raises it to 9, giving currPath
            // L\00000002 and currFileNum 9.
            while (cacheRefsEnum.MoveNext())
            {
                //// initialize the indexesList only once as the standard notation fileregime will become corrupted.
                if (!maxIndexesListModified)
                {
                    indexesList.Clear();
                }
                else
                {
                    // The previous key's list was adopted as maxIndexesList; allocating a new one
                    // keeps that maximum intact instead of clearing it.
                    indexesList = new List<int>();
                    maxIndexesListModified = false;
                }
                string fileName = (string)cacheRefsEnum.Current;
                //// First find out if the ROID is above or below the pathLeaderString...
                if (fileName.StartsWith(this.pathLeaderString))
                {
                    //// Classify and add at appropriate level...
                    int localFileSeparatorPos = fileName.LastIndexOf(fileSeparator);
                    string localPPath = fileName.Substring(0, localFileSeparatorPos);
                    //// Below, above or the interesting path...
                    if (localPPath.Equals(this.pathLeaderString))
                    {
                        //// One level below, top level...
                        int fileNumber = this.GetFileNumber(fileName);
                        // The top-level number only feeds localCurrFileMax while no deeper
                        // directory has become the current path.
                        this.maxNumTopLevel = Math.Max(this.maxNumTopLevel, fileNumber);
                        if (fileNumber != -1 && this.pathLeaderString.Equals(currPPath))
                        {
                            localCurrFileMax = this.maxNumTopLevel;
                        }
                    }
                    else if (localPPath.Equals(currPPath))
                    {
                        //// Right leaf ..., maxFileIndexOverride
                        int fileNumber = this.GetFileNumber(fileName);
                        // Another file in the directory already chosen as the maximum raises the
                        // file number.
                        localCurrFileMax = localCurrFileMax > fileNumber ? localCurrFileMax : fileNumber;
                    }
                    else
                    {
                        //// Below ...
                        string currSub = fileName.Substring(this.pathLeaderString.Length + 1);
                        int localFileSeparatorIndex = currSub.IndexOf(fileSeparator);
                        int nrOfIndexes = 0;
                        while (localFileSeparatorIndex > 0)
                        {
                            nrOfIndexes++;
                            string numberStr = currSub.Substring(0, localFileSeparatorIndex);
                            int number = -1;
                            if (!this.parsedDirectoryNumbers.TryGetValue(numberStr, out number))
                            {
                                number = ToInteger(numberStr);
                                this.parsedDirectoryNumbers.Add(numberStr, number);
                            }
                            // A non-numeric directory name aborts this key without changing the
                            // maximum.
                            if (number < 0)
                            {
                                //// We detect a serious error and cancel all...
                                maxIndexesListModified = false;
                                break;
                            }
                            indexesList.Add(number);
                            currSub = currSub.Substring(localFileSeparatorIndex + 1);
                            localFileSeparatorIndex = currSub.IndexOf(fileSeparator);
                            if (!maxIndexesListModified)
                            {
                                //// Only update maxIndexesList if more indexes were found
                                //// or at the same length only if number is higher at one of the indexes...
                                if (nrOfIndexes > maxIndexesList.Count)
                                {
                                    maxIndexesList = indexesList;
                                    maxIndexesListModified = true;
                                }
                                else if (nrOfIndexes == maxIndexesList.Count && localFileSeparatorIndex < 0)
                                {
                                    // Same depth at the last directory level: compare level by
                                    // level and adopt on the first higher number, so [1, 5] loses
                                    // to [2, 1].
                                    for (int i = 0; i < nrOfIndexes; i++)
                                    {
                                        int maxIndex = maxIndexesList[i];
                                        int index = indexesList[i];
                                        if (index > maxIndex)
                                        {
                                            maxIndexesList = indexesList;
                                            maxIndexesListModified = true;
                                            break;
                                        }
                                        else if (index < maxIndex)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        if (maxIndexesListModified)
                        {
                            //// This is the last leaf directory that was found to be max in the
                            //// entire tree...
                            try
                            {
                                // File number after the last underscore of the winning file; a
                                // non-digit suffix leaves the previous value.
                                int underscoreLocation = fileName.LastIndexOf("_");
                                if (underscoreLocation != -1)
                                {
                                    underscoreLocation++;
                                    if (underscoreLocation < fileName.Length)
                                    {
                                        string mfnIndex = fileName.Substring(underscoreLocation);
                                        //// '-' can not be sorted correctly with the above implementation and it is not specified in the filename,
                                        //// therefore we will assume that such filename can not be DICOM.
                                        if (!nonDigit.IsMatch(mfnIndex))
                                        {
                                            localCurrFileMax = Int32.Parse(mfnIndex, CultureInfo.InvariantCulture);
                                        }

                                    }
                                }
                                currPPath = GetPath(maxIndexesList);
                            }
                            catch (FormatException)
                            {
                            }
                        }
                    }
                }
            }
            if (LogEvent.dicomDetails.isOn)
            {
                Log.LogInfo(LogEvent.dicomDetails, "Set current highest filenumber to " + localCurrFileMax + ".");
            }
            // The directory list becomes the same list instance as maxIndexesList, which later
            // IsPathChanged and FindNextDirectory calls modify in place.
            this.currFileNum = localCurrFileMax;
            this.currPath = currPPath;
            this.currDirList = maxIndexesList;
        }

        /// <summary>
        /// Returns -1 for names containing non-digits, e.g. 00000012 gives 12 and 0000001A gives
        /// -1.
        /// </summary>
        private int ToInteger(string s)
        {
            if (nonDigit.IsMatch(s))
            {
                return -1;
            }
            // Parse as Int32 in invariant culture, no exceptions possible
            return Int32.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the digits after the last underscore: L\IM_0042 gives 42, while a trailing
        /// underscore, no underscore or a non-digit suffix gives -1.
        /// </summary>
        private int GetFileNumber(string roidValue)
        {
            int fileNumber = -1;
            int underscoreLocation = roidValue.LastIndexOf("_");
            if (underscoreLocation != -1)
            {
                underscoreLocation++;
                //// Scan string for occurences of non-digits...
                if (underscoreLocation < roidValue.Length)
                {
                    string mfnIndex = roidValue.Substring(underscoreLocation);
                    try
                    {
                        //// '-' can not be sorted correctly with the above implementation and it is not specified in the filename, therefore we will assume that 
                        //// such filename can not be DICOM.
                        if (!nonDigit.IsMatch(mfnIndex))
                        {
                            fileNumber = Int32.Parse(mfnIndex, CultureInfo.InvariantCulture);
                        }
                    }
                    catch (FormatException)
                    {
                        //// Indicate not found...
                        fileNumber = -1;
                    }
                }
            }
            return fileNumber;
        }

        #region RecreatePatientGroupOfFiles

        /// <summary>
        /// Builds the directory path below the path leader for the given directory numbers.
        /// </summary>
        /// <returns></returns>
        internal string GetPath(List<int> dirList)
        {
            // Each directory number is padded to eight digits: leader L and [3, 12] give
            // L\00000003\00000012 with a backslash separator; an empty list gives the leader
            // alone.
            StringBuilder fileNameBuilder = new StringBuilder(pathLeaderString);
            for (int i = 0; i < dirList.Count; i++)
            {
                int index = dirList[i];
                string thisDirectory = Convert.ToString(index);
                thisDirectory = thisDirectory.PadLeft(8, '0');
                fileNameBuilder.Append(fileSeparator).Append(thisDirectory);
            }
            return fileNameBuilder.ToString();
        }

        #endregion

        #region AddObject
        /// <summary>
        /// Validates the object's key attributes, resolves or creates the patient, study and series
        /// records, checks duplicates and patient identity, then links the new leaf; returns the
        /// file ROID, generated when none was given.
        /// </summary>
        private string AddObjectToTree(IDataObject metaHeader, IDataObject dataObject, string roid)
        {
            int start = Environment.TickCount;

            //// Lazy loading a must for all add object calls
            //// Load supplementary info for the dataobject...
            if (!this.supplInfoLoaded)
            {
                // The tables must be complete before searching for existing records and checking
                // duplicates.
                this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)this.root);
            }

            //// Extract needed values.
            IDataAttributeValue patientIDvalue = null;
            IDataAttributeValue studyUIDvalue = null;
            IDataAttributeValue seriesUIDvalue = null;
            string sopClassUIDvalue = null;
            IDataAttributeValue sopInstanceUIDvalue = null;
            IDataAttributeValue transferSyntaxUIDvalue = null;
            // Default transfer syntax; replaced by the meta header's value when one is present.
            string transferSyntax = (string)properties["transferSyntax"];
            StringBuilder missingTags = null;
            bool someMissing = false;
            //// check of patientIDvalue is absent
            if (dataObject.HasAttribute(DICOMConstants.PatientIDTag))
            {
                //// get if patientIDvalue is not absent in any dataobject..                
                patientIDvalue = DAIUtil.GetAttributeValue(dataObject, DICOMConstants.PatientIDTag);
                // A Patient ID present but empty is replaced by a generated one; an absent one is
                // reported as missing below.
                if (patientIDvalue == null || ((IString)patientIDvalue).Value.Equals(string.Empty))
                {
                    patientIDvalue = GeneratePatientId(dataObject, roid);
                }
            }
            else
            {
                //// patientIDvalue is absent
                if (missingTags == null)
                {
                    missingTags = new StringBuilder();
                }
                missingTags.Append(" 'Patient ID'");
                someMissing = true;
            }

            // All missing keys are collected first and reported in one FailException, e.g. Missing
            // 'Study Instance UID value' 'SOP Class UID value', cannot add 'object' to repository.
            studyUIDvalue = DAIUtil.GetAttributeValue(dataObject, DICOMConstants.StudyInstanceUIDTag);
            if (studyUIDvalue == null)
            {
                if (missingTags == null)
                {
                    missingTags = new StringBuilder();
                }
                missingTags.Append(" 'Study Instance UID value'");
                someMissing = true;
            }

            seriesUIDvalue = DAIUtil.GetAttributeValue(dataObject, DICOMConstants.SeriesInstanceUIDTag);
            if (seriesUIDvalue == null)
            {
                if (missingTags == null)
                {
                    missingTags = new StringBuilder();
                }
                missingTags.Append(" 'Series Instance UID value'");
                someMissing = true;
            }

            sopClassUIDvalue = DAIUtil.GetStringValue(dataObject, DICOMConstants.SOPClassUIDTag);
            if (sopClassUIDvalue == null)
            {
                if (missingTags == null)
                {
                    missingTags = new StringBuilder();
                }
                missingTags.Append(" 'SOP Class UID value'");
                someMissing = true;
            }
            sopInstanceUIDvalue = DAIUtil.GetAttributeValue(dataObject, DICOMConstants.SOPInstanceUIDTag);
            if (sopInstanceUIDvalue == null)
            {
                if (missingTags == null)
                {
                    missingTags = new StringBuilder();
                }
                missingTags.Append(" 'SOP Instance UID value'");
                someMissing = true;
            }
            if (metaHeader != null)
            {
                transferSyntaxUIDvalue = DAIUtil.GetAttributeValue(metaHeader, DICOMConstants.TransferSyntaxUIDTag);
                if (transferSyntaxUIDvalue == null)
                {
                    if (missingTags == null)
                    {
                        missingTags = new StringBuilder();
                    }
                    missingTags.Append(" 'Transfer Syntax UID value'");
                    someMissing = true;
                }
            }
            if (transferSyntaxUIDvalue != null)
            {
                transferSyntax = ((IString)transferSyntaxUIDvalue).Value;
            }
            if (someMissing)
            {
                missingTags.Append(", cannot add '");
                missingTags.Append(roid == null ? "object" : roid);
                missingTags.Append("' to repository.");
                throw new FailException("Missing" + missingTags.ToString());
            }

            string sopClass = sopClassUIDvalue;
            // The SOP class filter applies only outside DICOMDIR regeneration.
            if (this.storeSOPs != null && !this.regenerateDicomdirContext && !this.storeSOPs.ContainsKey(sopClass))
            {
                throw new InConstraintException("Media store not supported for SOPClass " + sopClass);
            }
            string[] recordInfo = this.dicomDirRecordTypes.GetDicomDirRecordInfo(sopClass);
            if (recordInfo == null)
            {
                throw new InConstraintException("No DICOMDIR record info for SOPClass " + sopClass);
            }
            string tmpObjectType = recordInfo[1];
            string privateRecordUID = recordInfo[2];
            if (LogEvent.dicomdir.isOn)
            {
                StringBuilder logBuilder = new StringBuilder();
                logBuilder.Append("SOPClass ").Append(sopClass)
                          .Append(" --> ").Append(tmpObjectType);
                if (privateRecordUID != null)
                {
                    logBuilder.Append(" (privateRecordUID ").Append(privateRecordUID).Append(")");
                }
                Log.LogInfo(LogEvent.dicomdir, logBuilder.ToString());
            }

            //// Create new top if not present and create new study,series directory and 
            //// leaf if leaf not present.
            IDICOMMediaHierarchicalDataObject recentMediaTop = null;
            // recentMediaTop is the highest record this call creates and recentMediaParent the
            // existing record it belongs under; lower new records are linked to it at once, and
            // the new branch joins the tree only after the leaf is built.
            IDICOMMediaHierarchicalDataObject recentMediaParent = null;
            // Patients are matched by comparing Patient ID values among the root's children; a new
            // patient record gets the ROID <PATIENT> followed by the ID.
            IDICOMMediaHierarchicalDataObject mediaTop = this.FindDataObject(this.root, DICOMConstants.PatientIDTag, patientIDvalue);
            if (mediaTop == null)
            {
                string recordType = DICOMMediaAdministration.DRT_PATIENT;
                mediaTop = this.CreateHierarchicalDataObject(recordType, dataObject, sopClassUIDvalue, null, null, null,
                                                             "<" + recordType + ">" + ((IString)patientIDvalue).Value,
                                                             null);
                //// Null is fillin for non used objects...
                recentMediaTop = mediaTop;
                recentMediaParent = (IDICOMMediaHierarchicalDataObject)this.root;
            }
            IDICOMMediaHierarchicalDataObject mediaStudy = this.FindDataObject(mediaTop, DICOMConstants.StudyInstanceUIDTag, studyUIDvalue);
            // The study's 0x00080062 list is filled here with SOP Class UIDs; a class not yet
            // listed is appended to the existing study.
            string[] modalitiesInStudy = DAIUtil.GetStringArrayValue(mediaStudy, 0x00080062u);
            if (modalitiesInStudy != null && !modalitiesInStudy.Contains(sopClass))
            {
                string[] modalitiesInStudyNew = new string[modalitiesInStudy.Length + 1];
                Array.Copy(modalitiesInStudy, modalitiesInStudyNew, modalitiesInStudy.Length);
                modalitiesInStudyNew[modalitiesInStudy.Length] = sopClass;
                ((IDataObjectWriteAccess)mediaStudy).SetString(0x00080062u, 16, 21, modalitiesInStudyNew);
            }
            if (mediaStudy == null)
            {
                string recordType = DICOMMediaAdministration.DRT_STUDY;
                // Child ROIDs extend the parent's, e.g. <PATIENT>P1<STUDY>1.2.3, followed later by
                // <SERIES> and the leaf type.
                mediaStudy = this.CreateHierarchicalDataObject(recordType, dataObject, sopClassUIDvalue, null, null, null,
                                                               mediaTop.ROID + "<" + recordType + ">" + ((IString)studyUIDvalue).Value,
                                                               null);
                ((IDataObjectWriteAccess)mediaStudy).SetString(0x00080062u, 16, 21, new string[1] { sopClass });
                if (recentMediaTop == null)
                {
                    recentMediaTop = mediaStudy;
                    recentMediaParent = mediaTop;
                }
                else
                {
                    ((IHierarchicalDataObjectModify)mediaTop).AddChild(mediaStudy);
                    ((IHierarchicalDataObjectModify)mediaStudy).Parent = mediaTop;
                }
            }
            IDICOMMediaHierarchicalDataObject mediaSeries = this.FindDataObject(mediaStudy, DICOMConstants.SeriesInstanceUIDTag, seriesUIDvalue);
            if (mediaSeries == null)
            {
                string recordType = DICOMMediaAdministration.DRT_SERIES;
                mediaSeries = this.CreateHierarchicalDataObject(recordType, dataObject, sopClassUIDvalue, null, null, null,
                                                                mediaStudy.ROID + "<" + recordType + ">" + ((IString)seriesUIDvalue).Value,
                                                                null);
                if (recentMediaTop == null)
                {
                    recentMediaTop = mediaSeries;
                    recentMediaParent = mediaStudy;
                }
                else
                {
                    ((IHierarchicalDataObjectModify)mediaStudy).AddChild(mediaSeries);
                    ((IHierarchicalDataObjectModify)mediaSeries).Parent = mediaStudy;
                }
            }
            //// Add icon image to an existing series without one...
            else if (!mediaSeries.DirectoryRecord.HasAttribute(0x00880200u))
            {
                // An existing series lacking an icon takes one from this object, either carried by
                // it or generated from its pixel data.
                IDataAttributeValue iconImageSeqAttrVal = null;
                this.DetermineIconImageSequence(dataObject, out iconImageSeqAttrVal);
                if (iconImageSeqAttrVal != null)
                {
                    ((IDataObjectAttributeModify)mediaSeries.DirectoryRecord).SetAttributeValue(0x00880200u, (byte)20, -1, iconImageSeqAttrVal);
                }
            }
            // someMissing is reused from here on as the duplicate flag.
            if (this.wholeMediaUniqueSOPInstUID)
            {
                string tmp;
                //// We assume that we are working with __normal__ DICOMDIRs. Normal DICOMDIRs must not be mixed with combinations...
                this.uidTable.TryGetValue(((IString)sopInstanceUIDvalue).Value, out tmp);
                someMissing = tmp != null;
            }
            else
            {
                someMissing = this.FindDataObject(mediaSeries, DICOMConstants.SOPInstanceUIDTag, sopInstanceUIDvalue) != null;
            }
            if (someMissing)
            {
                string message = "Already present in data repository: SOP Instance " + ((IString)sopInstanceUIDvalue).Value;
                if (LogEvent.dicomMedia.isOn)
                {
                    Log.LogInfo(LogEvent.dicomMedia, message);
                }
                // Duplicates are logged and allowed only when the allowDuplicateSOPInstance
                // property is true.
                object val = this.properties["allowDuplicateSOPInstance"];
                bool allowDuplicateSOPInstances = false;
                if (val != null)
                {
                    allowDuplicateSOPInstances = (bool)val;
                }
                if (allowDuplicateSOPInstances)
                {
                    Log.LogWarning(LogEvent.dicomMedia, "Allowed duplicate SOP Instance " + ((IString)sopInstanceUIDvalue).Value);
                }
                else
                {
                    throw new OutAlreadyPresentException(message);
                }
            }

            // A generated ROID needs up-to-date counters, so a pending reload and the table load
            // run before a name is drawn.
            if (roid == null)
            {
                ////Always UpdateDicomAdministration to get filechanges. Otherwise user will get undetectable conflicts
                ////Persistence cache needs to be touched before we start for being ...
                ////... able to calculate correct current file number if not already done...
                this.UpdateDICOMAdministration();
                lock (this.readWriteLock)
                {
                    if (!this.supplInfoLoaded)
                    {
                        this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)this.root);
                    }
                }
                roid = this.GenerateROIDFromObject(dataObject, tmpObjectType);
            }
            // The leaf's record ROID is built from the series ROID and SOP Instance UID, while
            // roid becomes its referenced file ID.
            IDICOMMediaHierarchicalDataObject dataObjectDICOMDirRecord =
                this.CreateHierarchicalDataObject(tmpObjectType, dataObject, sopClassUIDvalue, sopInstanceUIDvalue,
                                                  transferSyntaxUIDvalue, privateRecordUID,
                                                  mediaSeries.ROID + "<" + tmpObjectType + ">" + ((IString)sopInstanceUIDvalue).Value,
                                                  roid);
            this.cachedLeafObject = dataObjectDICOMDirRecord;
            ((IHierarchicalDataObjectModify)mediaSeries).AddChild(dataObjectDICOMDirRecord);
            ((IHierarchicalDataObjectModify)dataObjectDICOMDirRecord).Parent = mediaSeries;
            // recentMediaTop equals mediaTop only when this call created the patient; then its
            // identifying keys are cached, otherwise this object's keys are compared with the
            // cached ones and a mismatch throws.
            if (this.safetyCheckMediaWrite)
            {
                if (recentMediaTop == mediaTop)
                {
                    //// A new PATIENT_ID object has been added to the DICOMDIR. Cache the values of the identifying keys of DICOMDIR PATIENT_ID object.
                    this.CacheIdentifyingAttributes(patientIDvalue, dataObject);
                }
                else
                {
                    //// PATIENT_ID is already existing. Hence need to compare the keys of the COMPOSITE with the cached values of DICOMDIR.
                    this.EnsureSamePatient(patientIDvalue, mediaTop, dataObject);
                }
            }
            // Attaching the branch and registering it: LoadSupplementaryInfo walks the new subtree
            // and enters every new record in the tables; when only a leaf was created, just the
            // leaf is registered.
            if (recentMediaTop != null)
            {
                ((IHierarchicalDataObjectModify)recentMediaParent).AddChild(recentMediaTop);
                if (recentMediaParent != this.root || this.rootIsParent)
                {
                    ((IHierarchicalDataObjectModify)recentMediaTop).Parent = recentMediaParent;
                }
                this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)recentMediaTop);
            }
            else
            {
                this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)dataObjectDICOMDirRecord);
            }
            if (LogEvent.timing.isOn)
            {
                int stop = Environment.TickCount;
                Log.LogInfo(LogEvent.timing, "Added object '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "' in " + (stop - start) + " msec.");
            }
            this.FireTestCaseEvent();
            return roid;
        }

        /// <summary>
        /// Linear search of the parent's children for the first one whose attribute compares Ok
        /// with the value; unreadable children are logged and treated as no match, so the caller
        /// creates a new record.
        /// </summary>
        private IDICOMMediaHierarchicalDataObject FindDataObject(IHierarchicalDataObject parentObject,
                                                                 uint attrTag,
                                                                 IDataAttributeValue attrValue)
        {
            if (LogEvent.dicomDetails.isOn)
            {
                GenericSet<uint> filterTags = DataObjectStreamerConstants.GetFilterTags();
                if (filterTags.Contains(attrTag))
                {
                    Log.LogInfo(LogEvent.dicomDetails, "findDataObject " + Tag.ToString(attrTag) + " Filtered");
                }
                else
                {
                    Log.LogInfo(LogEvent.dicomDetails, "findDataObject " + Tag.ToString(attrTag) + " " + attrValue);
                }
            }
            IList children = null;
            try
            {
                children = parentObject.Children;
            }
            catch (NotPresentException ex)
            {
                Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                return null;
            }

            if (children != null)
            {
                int nrInDomain = children.Count;
                for (int i = 0; i < nrInDomain; i++)
                {
                    IDataObject domainObject = (IDataObject)children[i];
                    IDataAttributeValue domainValue = domainObject.GetAttributeValue(attrTag);
                    if (domainValue != null)
                    {
                        CompareResult compResult = domainValue.Compare(attrValue);
                        if (compResult == CompareResult.Ok)
                        {
                            return (IDICOMMediaHierarchicalDataObject)domainObject;
                        }
                    }
                    else if (LogEvent.dicomDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomDetails, "findDataObject: no tag " + Tag.ToString(attrTag));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks one level into attribute values: sequence items and nested data objects of exactly
        /// the classes DICOMDataObjectArray and DICOMDataObject; the first item holding the tag
        /// wins.
        /// </summary>
        private IDataAttributeValue FindAttributeInChildAttributes(IDataObject parentObject, uint attrTag)
        {
            IList attributes = parentObject.Attributes;
            for (int i = 0; i < attributes.Count; i++)
            {
                IDataAttributeValue value = ((IDataAttribute)attributes[i]).Value;
                if (value != null)
                {
                    if (value.GetType() == typeof(DICOMDataObjectArray))
                    {
                        IDataObjectArray seqValue = (IDataObjectArray)value;
                        for (int j = 0; j < seqValue.NrOfElements; j++)
                        {
                            IDataObjectReadAccess item = (IDataObjectReadAccess)seqValue.get_Element(j);
                            if (item.HasAttribute(attrTag))
                            {
                                return item.GetAttributeValue(attrTag);
                            }
                        }
                    }
                    else if (value.GetType() == typeof(DICOMDataObject))
                    {
                        IDataObject dataObjectValue = (IDataObject)value;
                        if (dataObjectValue.HasAttribute(attrTag))
                        {
                            return dataObjectValue.GetAttributeValue(attrTag);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a directory record for the given type and wraps it in a record object. Structural
        /// fields come first, then leaf references, an optional icon, and one attribute per
        /// definition of the record type, copied from the object, generated, dummy-filled or left
        /// empty depending on mandatoriness.
        /// </summary>
        private IDICOMMediaHierarchicalDataObject CreateHierarchicalDataObject(string dataObjectType,
                                                                               IDataObject dataObject,
                                                                               string sopClassUIDvalue,
                                                                               IDataAttributeValue sopInstanceUIDvalue,
                                                                               IDataAttributeValue transferSyntaxUIDvalue,
                                                                               string privateRecordUID,
                                                                               string roidValue,
                                                                               string refRoidValue)
        {
            IDataObject dicomDirRecord = new DICOMDataObject();
            ((IPkgDataObject)dicomDirRecord).Init(null, dataDictionary);
            ((IDataObjectWriteAccess)dicomDirRecord).SetUInt32(DICOMConstants.SQItemOffsetOfNextRecordTag, 7, -1, new uint[1]);
            ((IDataObjectWriteAccess)dicomDirRecord).SetUInt16(DICOMConstants.SQItemRecordInUseFlagTag, 3, -1, new ushort[1] { 65535 }); //// All 'ON'...
            ((IDataObjectWriteAccess)dicomDirRecord).SetUInt32(DICOMConstants.SQItemOffsetOfRefLowerLevelDirEntityTag, 7, -1, new uint[1]);
            ((IDataObjectWriteAccess)dicomDirRecord).SetString(DICOMConstants.SQItemRecordTypeTag, 15, -1, new string[1] { dataObjectType });
            // Only leaf records carry a referenced file ID; upper records are created with null
            // here.
            if (refRoidValue != null)
            {
                //// Extension of dicom dir records...
                DataItemsFactoryUtil.SetIStringArray((IDataObjectWriteAccess)dicomDirRecord, DICOMConstants.RefFileIDTag, new string[1] { refRoidValue });
            }
            // The referenced SOP class goes only into leaf and PRIVATE records.
            if (sopClassUIDvalue != null)
            {
                if (this.IsLeaf(dataObjectType) || String.Compare(dataObjectType, DRT_PRIVATE, true, CultureInfo.InvariantCulture) == 0)
                {
                    ((IDataObjectWriteAccess)dicomDirRecord).SetString(DICOMConstants.SQItemReferencedSOPClassUIDTag, 15, -1, new string[1] { sopClassUIDvalue });
                }
            }
            if (sopInstanceUIDvalue != null)
            {
                ((IDataObjectWriteAccess)dicomDirRecord).SetString(DICOMConstants.SQItemReferencedSOPInstanceUIDTag, 15, -1, new string[1] { ((IString)sopInstanceUIDvalue).Value });
            }
            if (transferSyntaxUIDvalue != null)
            {
                ((IDataObjectWriteAccess)dicomDirRecord).SetString(DICOMConstants.SQItemReferencedTransferSyntaxUIDTag, 15, -1, new string[1] { ((IString)transferSyntaxUIDvalue).Value });
            }
            if (privateRecordUID != null)
            {
                ((IDataObjectWriteAccess)dicomDirRecord).SetString(DICOMConstants.SQItemPrivateRecordUIDTag, 15, -1, new string[1] { privateRecordUID });
            }
            // The record type must be defined in the data dictionary; otherwise the error is
            // logged as non-recoverable and FailException is thrown.
            IDataObjectTypeDefinition typeDef = this.dataDictionary.GetObjectTypeDefinition(dataObjectType);
            if (typeDef == null)
            {
                string msg = " Object definition not present: " + dataObjectType;
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.dicomdir, msg);
                throw new FailException(msg);
            }

            // An IOException while building the icon only costs the icon; the record is still
            // created.
            if (IsIconImageNeeded(dataObjectType, typeDef, dataObject))
            {
                try
                {
                    IDataAttributeValue iconImageSQAttribute = GetIconImageForDataObject(dataObject);
                    if (iconImageSQAttribute != null)
                    {
                        ((IDataObjectAttributeModify)dicomDirRecord).SetAttributeValue(0x00880200u, (byte)20, -1, iconImageSQAttribute);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    Log.LogWarning(LogEvent.dicomdir, "Unable to create ICON IMAGE SEQUENCE KEY", ex);
                }
            }
            
            //// Now iterate through DataObject copying missing attributes...
            IList attrDefs = typeDef.AttributeDefinitions;
            int size = attrDefs.Count;
            bool missingAttributes = false;
            bool noValues = false;
            for (int i = 0; i < size; i++)
            {
                uint tag = ((IDataAttributeDefinition)attrDefs[i]).Tag;
                //// Bulk data cannot be written to the DICOMDIR. If present, this is for sure bulk data...
                if (String.Compare(dataObjectType, DICOMMediaAdministration.DRT_IMAGE, true) == 0 && tag == 0x00880200u)
                {
                    // IMAGE icons were handled above, so the definition loop does not copy the
                    // sequence again.
                    continue;
                }
                string tagName = ((IDataAttributeDefinition)attrDefs[i]).Name;
                int mandatoriness;
                try
                {
                    // Mandatoriness codes as used below: 0 is reported as type 1 and gets a value
                    // if possible, 2 is reported as type 2 and gets an empty attribute.
                    mandatoriness = typeDef.GetMandatoriness(tag);
                }
                catch (NotPresentException ex)
                {
                    throw new FailException(ex.Message, ex);
                }
                IDataAttributeValue attribValue = null;
                IDataAttributeValue toCopy = DAIUtil.GetAttributeValue(dataObject, tag);
                // Absent attribute: code 0 gets a generated or dummy value when possible, code 2
                // an empty one, and other codes are left out.
                if (toCopy == null && ! dataObject.HasAttribute(tag))
                {
                    if (mandatoriness == 0)
                    {
                        bool attributeMissing = true;
                        if (tag != DICOMConstants.SeriesModalityTag)
                        {
                            string dicomUIDNew = null;
                            IDataObjectTypeDefinition tmpTypeDef = null;
                            // Starts at 4, which is not 0, so without a SOP-specific definition
                            // the dummy is allowed; it is refused only when that definition also
                            // gives code 0 and illegal DICOM is not allowed.
                            int tmpMandatoriness = 4;
                            if (!string.IsNullOrEmpty(sopClassUIDvalue))
                            {
                                dicomUIDNew = (string)DICOMSOPConstants.sopToDICOMObjectHash[sopClassUIDvalue];
                                if (!string.IsNullOrEmpty(dicomUIDNew))
                                {
                                    tmpTypeDef = this.dataDictionary.GetObjectTypeDefinition(dicomUIDNew);
                                    if (tmpTypeDef != null)
                                    {
                                        tmpMandatoriness = tmpTypeDef.GetMandatoriness(tag);
                                    }
                                }
                            }
                            if (tmpMandatoriness != 0 || this.allowIllegalDICOM)
                            {
                                try
                                {
                                    if (LogEvent.dicomMedia.isOn)
                                    {
                                        Log.LogInfo(LogEvent.dicomMedia, "Mandatory one attribute " + Tag.ToString(tag) + " is missing. Hence adding the attribute with dummy value.");
                                    }
                                    // A failing dummy is ignored and leaves the attribute counted
                                    // as missing.
                                    AddDummyDataAttribute((IDataObjectWriteAccess)dicomDirRecord, tag, (IDataAttributeDefinition)attrDefs[i]);
                                    attributeMissing = false;
                                }
                                catch (Exception)
                                {
                                    //// Some attributes might not be able to get dummy values.
                                    //// Ignore the error and proceed further.
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // The modality is derived from the SOP class instead of a dummy.
                                attribValue = GenerateModalityValue(sopClassUIDvalue);
                                ((IDataObjectAttributeModify)dicomDirRecord).SetAttributeValue(tag, 15, 3, attribValue);
                                attributeMissing = false;
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (attributeMissing)
                        {
                            missingAttributes = true;
                            Log.LogWarning(LogEvent.dicomdir, "'" + tagName + "' is a type 1 attribute in directory record '" + dataObjectType + "', but is not present.");
                        }
                    }
                    if (mandatoriness == 2)
                    {
                        ((IDataObjectAttributeModify)dicomDirRecord).SetAttributeNoValue(tag, ((IDataAttributeDefinition)attrDefs[i]).Representation, ((IDataAttributeDefinition)attrDefs[i]).DICOMRepresentation);
                        if (LogEvent.dicomDetails.isOn)
                        {
                            Log.LogInfo(LogEvent.dicomDetails, "Inserting type 2 attribute " + (i + 1) + "/" + size + " '" + tagName + "' without value into '" + dataObjectType + "'");
                        }
                    }
                }
                else
                {
                    // Present with a value: copied into a new value of the object's
                    // representation; an empty Patient ID is replaced by a generated one instead.
                    if (toCopy != null)
                    {
                        if (tag == DICOMConstants.PatientIDTag)
                        {
                            //// PatientId could be empty
                            if (((IString)toCopy).Value.Equals(string.Empty))
                            {
                                GenerateValue(tag, out attribValue, tagName, dataObject);
                            }
                            else
                            {
                                attribValue = DataItemsFactoryUtil.CreateIDataAttributeValue(DAIUtil.GetDORLELIOValueRepresentation(dataObject, tag), Broker.GetBroker("DICOM_MEDIA"));
                                attribValue.InitFrom(toCopy);
                            }
                        }
                        else
                        {
                            attribValue = DataItemsFactoryUtil.CreateIDataAttributeValue(DAIUtil.GetDORLELIOValueRepresentation(dataObject, tag), Broker.GetBroker("DICOM_MEDIA"));
                            attribValue.InitFrom(toCopy);
                        }
                    }
                    else if (mandatoriness == 0)
                    {
                        // Present without a value and code 0: GenerateValue fills known tags; for
                        // others attribValue stays null and the attribute is set without a value.
                        if (!GenerateValue(tag, out attribValue, tagName, dataObject))
                        {
                            noValues = true;
                            Log.LogWarning(LogEvent.dicomdir, "'" + tagName + "' is a type 1 attribute in directory record '" + dataObjectType + "', but has no value.");
                        }                        
                    }

                    ((IDataObjectAttributeModify)dicomDirRecord).SetAttributeValue(tag, ((IDataAttributeDefinition)attrDefs[i]).Representation, ((IDataAttributeDefinition)attrDefs[i]).DICOMRepresentation, attribValue);
                    if (LogEvent.dicomDetails.isOn)
                    {
                        GenericSet<uint> filterTags = DataObjectStreamerConstants.GetFilterTags();
                        string valueString;
                        if (filterTags.Contains(tag))
                        {
                            valueString = "{Filtered}";
                        }
                        else
                        {
                            valueString = toCopy == null ? "null" : toCopy.ToString();
                        }
                        Log.LogInfo(LogEvent.dicomDetails, "Copying type " + MandatorinessStrings.dataTypeStrings[mandatoriness] + " attribute " + (i + 1) + "/" + size + " '" + tagName + "' with value " + valueString + " into '" + dataObjectType + "'");
                    }
                }
            }
            //// Only missing attribute message when toggle is off. No exception.
            if (strictDicomCompliance)
            {
                // Only strict compliance turns the collected warnings into one FailException
                // naming which kind of type 1 problem occurred.
                if (missingAttributes || noValues)
                {
                    StringBuilder errorString = new StringBuilder("");
                    if (missingAttributes)
                    {
                        errorString.Append("Object misses type 1 Attribute(s).");
                    }
                    if (noValues)
                    {
                        errorString.Append(" Object has type 1 Attribute(s) without a value.");
                    }
                    throw new FailException(errorString.ToString());
                }
            }
            // The record object gets the type, dictionary, record ROID, file ROID and shared lock;
            // then the record's data attributes are copied onto it and, in IHE mode, the verifier
            // is applied.
            IDICOMMediaHierarchicalDataObject mediaDataObject = (IDICOMMediaHierarchicalDataObject)contextBroker.CreateInstance("IDICOMMediaHierarchicalDataObject");
            ((DICOMMediaHierarchicalDataObject)mediaDataObject).Init(dataObjectType,
                                                  dataDictionary,
                                                  roidValue,
                                                  refRoidValue,
                                                  true,
                                                  this.readWriteLock);
            mediaDataObject.DirectoryRecord = dicomDirRecord;
            this.SetAttributesFrom(mediaDataObject, dicomDirRecord);
            if (dataobjectFilter != null)
            {
                dataobjectFilter.FilterDataObject(mediaDataObject, 2);
            }
            mediaDataObject.DataObjectManager = dataObjectManager;
            return mediaDataObject;
        }

        private void DetermineIconImageSequence(IDataObject dataObject,
                                               out IDataAttributeValue iconImageSeqAttrVal)
        {
            iconImageSeqAttrVal = GetIconImageForDataObject(dataObject);
        }

        /// <summary>
        /// Uses an icon sequence the object already carries, directly or one level nested, and
        /// rewraps its first item's pixel data; otherwise builds one from the object's pixel data.
        /// Generation errors are logged and give null.
        /// </summary>
        private IDataAttributeValue GetIconImageForDataObject(IDataObject dataObject)
        {
            IDataAttributeValue iconImageSeqAttrVal;
            if (dataObject.HasAttribute(0x00880200u))
            {
                iconImageSeqAttrVal = dataObject.GetAttributeValue(0x00880200u);
            }
            else
            {
                iconImageSeqAttrVal = FindAttributeInChildAttributes(dataObject, 0x00880200u);
            }
            if (iconImageSeqAttrVal != null)
            {
                IDataObject iconImagePixelModule = ((IDataObjectArray)iconImageSeqAttrVal).get_Element(0);
                IBulkData[] iconBulks = iconImagePixelModule.GetBulkData(DICOMConstants.PixelDataTag);
                if (iconBulks != null)
                {
                    IBulkData bulkToSet = iconBulks[0];
                    // Stream-access pixel data is wrapped in a window over its full size before
                    // being set back into the icon item.
                    if (bulkToSet is IBulkDataStreamAccess)
                    {
                        IBulkDataWindow bulkDataWindow = (IBulkDataWindow)contextBroker.CreateInstance("IBulkDataWindow");
                        bulkDataWindow.Init(0, bulkToSet.Size, bulkToSet);
                        bulkToSet = bulkDataWindow;
                    }
                    ((IDataObjectAttributeModify)iconImagePixelModule).SetAttributeValue(DICOMConstants.PixelDataTag, 21, 13, (IDataAttributeValue)bulkToSet);
                }
            }
            else if(dataObject.HasAttribute(DICOMConstants.PixelDataTag))
            {
                try
                {
                    iconImageSeqAttrVal = CreateIconImageSequence(dataObject);
                }
                catch (Exception ex)
                {
                    Log.LogInfo(LogEvent.dicomdir, "Exception while generating the ICON IMAGES", ex);
                    iconImageSeqAttrVal = null;
                }
            }
            return iconImageSeqAttrVal;
        }

        /// <summary>
        /// IMAGE records need an icon under the XA profile, or when their type defines the icon
        /// sequence and the image is single-frame, has more than framesThreshold frames, has frames
        /// of at least bulkThreshold, or is a localizer by its third Image Type value. SERIES and
        /// PRIVATE records need one whenever their type defines the sequence.
        /// </summary>
        private bool IsIconImageNeeded(string dataObjectType, 
                                       IDataObjectTypeDefinition objectTypeDef,
                                       IDataObject dataObject)
        {
            bool iconImageRequired = false;
            string tmpString = DAIUtil.GetStringValue(this.preferredProfile, 0x30011023u, "Other");
            if (String.Compare(dataObjectType, DRT_IMAGE, true) == 0)
            {
                if (MediaProfileXA.Equals(tmpString))
                {
                    iconImageRequired = true;
                }
                else if (objectTypeDef.HasAttributeDefinition(0x00880200u))
                {
                    // Objects not of kind ImageComposite are treated as single-frame and always
                    // qualify.
                    bool isKindOfMultiFrame = dataObject.IsKindOfType("ImageComposite");
                    if (!isKindOfMultiFrame)
                    {
                        //// if it is single frame unknown modality, then icon image is required
                        iconImageRequired = true;
                    }
                    else
                    {
                        //// This is a multiframe image...
                        int numFrames = DAIUtil.GetInt32Value(dataObject, DICOMConstants.NumberOfFramesTag, 1);
                        //// Determine if this is a localizer image?
                        if (numFrames > framesThreshold)
                        {
                            iconImageRequired = true;
                        }
                        else
                        {
                            int frameSize = MultiFrameUtils.GetFrameSize(dataObject);
                            //// Determine if this a bulk image
                            if (frameSize >= bulkThreshold)
                            {
                                iconImageRequired = true;
                            }
                            else
                            {
                                // E.g. Image Type ORIGINAL\PRIMARY\LOCALIZER qualifies; fewer than
                                // three values never do.
                                string[] imageType = DAIUtil.GetStringArrayValue(dataObject, DICOMConstants.ImageTypeTag);
                                if (imageType != null && imageType.Length >= 3)
                                {
                                    string imageFlavor = imageType[2];
                                    iconImageRequired = (String.Compare(imageFlavor, "LOCALIZER", StringComparison.InvariantCultureIgnoreCase) == 0);
                                }
                            }
                        }
                    }
                }
            }
            else if (String.Compare(dataObjectType, DICOMMediaAdministration.DRT_SERIES, true) == 0
                && objectTypeDef.HasAttributeDefinition(0x00880200u))
            {
                iconImageRequired = true;
            }
            else if (String.Compare(dataObjectType, DICOMMediaAdministration.DRT_PRIVATE, true) == 0
                && objectTypeDef.HasAttributeDefinition(0x00880200u))
            {
                iconImageRequired = true;
            }
            return iconImageRequired;
        }

        /// <summary>
        /// Increments the directory number at currIndex, carrying to the level above at
        /// MaxNrOfSubDirectories; a carry past the first level adds a new level only when
        /// canCreateNew. With the default 2048, [1, 2048] becomes [2, 1], and [2048, 2048] becomes
        /// [1, 1, 1] if a level may be added, else the call fails.
        /// </summary>
        private bool FindNextDirectory(List<int> dirList,
                                       int currIndex,
                                       bool canCreateNew)
        {
            int currDirectoryNumber = dirList[currIndex];
            if (currDirectoryNumber < MaxNrOfSubDirectories)
            {
                currDirectoryNumber++;
                dirList[currIndex] = currDirectoryNumber;
            }
            else if (currIndex > 0)
            {
                if (this.FindNextDirectory(dirList, currIndex - 1, canCreateNew))
                {
                    currDirectoryNumber = 1;
                    dirList[currIndex] = currDirectoryNumber;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                //// Whenever this else is reached overflow occurs...
                if (canCreateNew)
                {
                    currDirectoryNumber = 1;
                    dirList[currIndex] = currDirectoryNumber;
                    dirList.Add(1);
                    return true;
                }
                return false;
            }
            return true;
        }

        //// return false if not able to intialize the attributeValue
        private bool GenerateValue(uint tag, out IDataAttributeValue attributeValue, string attrName, IDataObject dataObject)
        {
            // Known tags get fallback values: a generated Patient ID, the local date and time as
            // yyyyMMdd and HHmmss, UNKNOWN as Study ID, 1 as Series Number and for tag 0x00200013,
            // and a modality from the SOP class; other tags return false.
            attributeValue = null;
            if (tag == DICOMConstants.PatientIDTag)
            {
                attributeValue = this.GeneratePatientId(dataObject, null);
                return true;
            }
            if (tag == DICOMConstants.StudyDateTag)
            {
                attributeValue = GenerateString(DateTime.UtcNow.ToLocalTime().ToString("yyyyMMdd"), attrName);
                return true;
            }
            if (tag == DICOMConstants.StudyTimeTag)
            {
                attributeValue = GenerateString(DateTime.UtcNow.ToLocalTime().ToString("HHmmss"), attrName);
                return true;
            }
            if (tag == DICOMConstants.StudyIDTag)
            {
                attributeValue = GenerateString("UNKNOWN", attrName);
                return true;
            }
            if (tag == DICOMConstants.SeriesNumberTag)
            {
                attributeValue = GenerateNumber(1, attrName);
                return true;
            }
            //// The modality can be filled in by looking at the SOPClassUID.. 
            if (tag == DICOMConstants.SeriesModalityTag)
            {
                string imageClass = DAIUtil.GetStringValue(dataObject, DICOMConstants.SOPClassUIDTag);
                attributeValue = GenerateModalityValue(imageClass);                
                return true;
            }
            if (tag == 0x00200013u)
            {
                attributeValue = GenerateNumber(1, attrName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up the object type for the SOP class and then its modality, falling back to OT
        /// when none is known.
        /// </summary>
        private IDataAttributeValue GenerateModalityValue(string sopClassUid)
        {
            if (LogEvent.dicomdir.isOn)
            {
                Log.LogInfo(LogEvent.dicomMedia, "DicomModality is null. Deducing its value from based on SOPClassUID. If null, setting the value to OT.");
            }
            //// get the piim object for the given sopclassuid first, 
            //// then get corresponding modality for this piim object.
            Hashtable sopToPiim = DICOMSOPConstants.sopToPIIMObjectHash;
            string piimType = (string)sopToPiim[sopClassUid];
            string piimModality = DICOMSOPConstants.GetModalityValueFromPiimObject(piimType);
            if (piimModality == null)
            {
                piimModality = "OT";
            }
            IString attributeValue = new DICOMStringAttributeValue();
            attributeValue.Value = piimModality;
            return attributeValue;
        }

        private IDataAttributeValue GenerateString(string theValue, string attrName)
        {
            IString attributeValue = new DICOMStringAttributeValue();
            attributeValue.Value = theValue;
            if (LogEvent.dicomdir.isOn)
            {
                Log.LogInfo(LogEvent.dicomdir, "Generated " + attrName + " value '" + theValue + "'");
            }
            return attributeValue;
        }

        private IDataAttributeValue GenerateNumber(int theValue, string attrName)
        {
            IInt32 attributeValue = new DICOMInt32AttributeValue();
            attributeValue.Value = theValue;
            if (LogEvent.dicomdir.isOn)
            {
                Log.LogInfo(LogEvent.dicomdir, "Generated " + attrName + " value '" + theValue + "'");
            }
            return attributeValue;
        }

        #endregion
        #region IconImage

        /// <summary>
        /// Wraps a generated icon item as the single element of a new sequence; null when no item
        /// could be built.
        /// </summary>
        private IDataAttributeValue CreateIconImageSequence(IDataObject imageDataObject)
        {
            IDataObject iconImagePixelModule = this.CreateIconImagePixelModule(imageDataObject);
            if (iconImagePixelModule != null)
            {
                IDataObjectArray iconImageSequence = new DICOMDataObjectArray();
                iconImageSequence.Init(1);
                iconImageSequence.SetElementsRange(0, 0, new IDataObject[1] { iconImagePixelModule });
                return iconImageSequence;
            }
            return null;
        }

        /// <summary>
        /// The values set here, 1, MONOCHROME2, 128, 128, 8, 8, 7 and 0, repeat the settings
        /// requested from the codec in GetIconImage, so the generated pixel data matches this
        /// header.
        /// </summary>
        private IDataObject CreateIconImagePixelModule(IDataObject imageDataObject)
        {
            IDataObject iconImagePixelModule = new DICOMDataObject();
            ((IPkgDataObject)iconImagePixelModule).Init(null, this.dataDictionary);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280002u, 1);
            this.SetString(iconImagePixelModule, 0x00280004u, "MONOCHROME2");
            this.SetUnsignedShort(iconImagePixelModule, 0x00280010u, 128);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280011u, 128);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280100u, 8);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280101u, 8);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280102u, 7);
            this.SetUnsignedShort(iconImagePixelModule, 0x00280103u, 0);
            double pixelAspectRatio = 1d;
            // 1.0 scaled by 1000 gives the integer pair 1000, 1000.
            int[] pixelAspectRatioValues = new int[2] { (int)(pixelAspectRatio * 1000d), 1000 };
            this.SetIntArray(iconImagePixelModule, 0x00280034u, 2, pixelAspectRatioValues);
            this.SetIconPixelData(iconImagePixelModule, imageDataObject);
            return iconImagePixelModule;
        }

        /// <summary>
        /// Builds a copy of the image holding one representative frame: all other attributes are
        /// carried over, the frame count is forced to 1 and the pixel data replaced by a window on
        /// that frame; the image processor renders it and the result's pixel data is added to the
        /// icon item.
        /// </summary>
        private void SetIconPixelData(IDataObject iconImagePixelModule, IDataObject imageDataObject)
        {
            IDataObject iconSource = new DICOMDataObject();
            iconSource.Init(null);
            IList attributes = imageDataObject.Attributes;
            IDataAttribute attribute = null;
            for (int i = 0; i < attributes.Count; i++)
            {
                attribute = (IDataAttribute)attributes[i];
                if (attribute.Tag != DICOMConstants.PixelDataTag && attribute.Tag != DICOMConstants.NumberOfFramesTag)
                {
                    ((IDataObjectModify)iconSource).AddAttribute(attribute);
                }
            }
            if (imageDataObject.HasAttribute(DICOMConstants.NumberOfFramesTag))
            {
                int numberOfFrames = 1;
                ((IDataObjectWriteAccess)iconSource).SetInt32(DICOMConstants.NumberOfFramesTag, 5, 9, new int[1] { numberOfFrames });
            }
            IBulkDataWindow bulkDataWindow = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
            if (imageDataObject.HasAttribute(DICOMConstants.PixelDataTag))
            {
                this.GetIconBulk(imageDataObject, bulkDataWindow);
                IBulkData pixelData = DAIUtil.GetBulkDataValue(imageDataObject, DICOMConstants.PixelDataTag);
                if (pixelData == null)
                {
                    throw new NotPresentException("NotPresent: " + Tag.ToString(DICOMConstants.PixelDataTag));
                }
                ((IDataObjectAttributeModify)iconSource).SetAttributeValue(DICOMConstants.PixelDataTag, 21, DAIUtil.GetDicomValueRepresentation(imageDataObject, DICOMConstants.PixelDataTag), (IDataAttributeValue)bulkDataWindow);
                IDataObject iconImage = this.GetIconImage(iconSource);
                IDataAttribute iconPixelAttribute = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DicomMediaContext);
                IDataAttribute pixelAttribute = DAIUtil.GetAttribute(iconImage, DICOMConstants.PixelDataTag);
                IBulkData iconBulk = (IBulkData)pixelAttribute.Value;
                if (iconBulk is IBulkDataStreamAccess)
                {
                    IBulkDataWindow iconBulkWindow = (IBulkDataWindow)contextBroker.CreateInstance("IBulkDataWindow");
                    iconBulkWindow.Init(0, iconBulk.Size, iconBulk);
                    iconBulk = (IBulkData)iconBulkWindow;
                    ((IDataAttributeModifyValue)pixelAttribute).Value = (IDataAttributeValue)iconBulk;
                }
                if (pixelAttribute == null)
                {
                    throw new NotPresentException("NotPresent: " + Tag.ToString(DICOMConstants.PixelDataTag));
                }
                iconPixelAttribute.InitFrom(pixelAttribute);
                ((IDataObjectModify)iconImagePixelModule).AddAttribute(iconPixelAttribute);
            }
        }

        /// <summary>
        /// Chooses the representative frame: an explicit frame number, with 0 read as 1, or else a
        /// third of the frame count when more than 3, e.g. 30 frames give frame 10 at offset 9
        /// times the frame size. Random-access data is windowed directly; other data is first
        /// wrapped in a full-size window that replaces the image's pixel data.
        /// </summary>
        private void GetIconBulk(IDataObject imageDataObject, IBulkDataWindow bulkDataWindow)
        {
            int frameSize = MultiFrameUtils.GetFrameSize(imageDataObject);
            int representativeFrame = 1;
            if (imageDataObject.HasAttribute(0x00286010u))
            {
                representativeFrame = DAIUtil.GetIntegerValue(imageDataObject, this.dataDictionary, 0x00286010u);
                representativeFrame = representativeFrame == 0 ? 1 : representativeFrame;
            }
            else
            {
                int nrOfFrames = MultiFrameUtils.GetNrOfFrames(imageDataObject, true);
                if (nrOfFrames > 3)
                {
                    representativeFrame = nrOfFrames / 3;
                }
            }
            long frameOffset = (long)frameSize * (representativeFrame - 1);
            IBulkData pixelData = DAIUtil.GetBulkDataValue(imageDataObject, DICOMConstants.PixelDataTag);
            if (pixelData is IBulkDataRandomAccess)
            {
                bulkDataWindow.Init(frameOffset, frameSize, pixelData);
            }
            else if (pixelData is IBulkDataVectorStream)
            {
                // A vector stream may refuse to create the window; the same full-window fallback
                // then applies.
                bool windowCreated = ((IBulkDataVectorStream)pixelData).GetWindow(frameOffset, frameSize, bulkDataWindow);
                if (!windowCreated)
                {
                    IBulkDataWindow fullWindow = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                    fullWindow.Init(0, pixelData.Size, pixelData);
                    ((IDataObjectAttributeModify)imageDataObject).SetAttributeValue(DICOMConstants.PixelDataTag, 21, 13, (IDataAttributeValue)fullWindow);
                    bulkDataWindow.Init(frameOffset, frameSize, (IBulkData)fullWindow);
                }
            }
            else
            {
                IBulkDataWindow fullWindow = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                fullWindow.Init(0, pixelData.Size, pixelData);
                ((IDataObjectAttributeModify)imageDataObject).SetAttributeValue(DICOMConstants.PixelDataTag, 21, 13, (IDataAttributeValue)fullWindow);
                bulkDataWindow.Init(frameOffset, frameSize, (IBulkData)fullWindow);
            }
        }

        /// <summary>
        /// Renders the icon through an image processor configured for 128 by 128 unsigned 8-bit
        /// MONOCHROME2 output.
        /// </summary>
        private IDataObject GetIconImage(IDataObject imageDataObject)
        {
            IImageProcessor imageProcessor = (IImageProcessor)contextBroker.CreateInstance("IImageProcessor");
            ICodecControl codecControl = (ICodecControl)contextBroker.CreateInstance("ICodecControl");
            codecControl.SamplesPerPixel = 1;
            codecControl.PhotometricInterpretation = "MONOCHROME2";
            codecControl.Size = new Size(128, 128);
            codecControl.BitsAllocated = 8;
            codecControl.BitsStored = 8;
            codecControl.HighBit = 7;
            codecControl.PixelAspectRatio = 1d;
            codecControl.SignedPixels = false;
            imageProcessor.Init(imageDataObject, null, codecControl.DataObject);
            return imageProcessor.Image;
        }

        private void SetIntArray(IDataObject dataObject, uint tag, int size, int[] intValues)
        {
            ((IDataObjectWriteAccess)dataObject).SetInt32(tag, 6, 16, intValues);
        }

        private void SetUnsignedShort(IDataObject dataObject, uint tag, ushort unsignedShortValue)
        {
            ushort[] values = new ushort[1] { unsignedShortValue };
            ((IDataObjectWriteAccess)dataObject).SetUInt16(tag, 3, 24, values);
        }

        private void SetString(IDataObject dataObject, uint tag, string stringValue)
        {
            string[] values = new string[1] { stringValue };
            ((IDataObjectWriteAccess)dataObject).SetString(tag, 15, 3, values);
        }

        #endregion
        #region PatientSafety

        /// <summary>
        /// Stores the key attribute values and tags for this Patient ID and returns the values; an
        /// empty ID is not stored, but its values are still returned.
        /// </summary>
        private IDataAttributeValue[] CacheIdentifyingAttributes(IDataAttributeValue dicomdirPatientID, IDataObject composite)
        {
            uint[] keyTags = null;
            IDataAttributeValue[] keyAttributes = PIIMUtils.GetKeyAttributes(composite, "Patient", this.dataDictionary, out keyTags);
            string patientID = ((IString)dicomdirPatientID).Value;
            if (!string.IsNullOrEmpty(patientID))
            {
                this.identifyingAttributeTable[patientID] = keyAttributes;
                this.identifyingAttributeTagsTable[patientID] = keyTags;
            }
            return keyAttributes;
        }

        /// <summary>
        /// Recovers the keys for a patient loaded from disk: walks the first child down study and
        /// series to a leaf, reads the stored object through the controller and caches its keys. An
        /// empty level or unreadable children give null.
        /// </summary>
        private IDataAttributeValue[] EnsureIdentifyingKeys(IDataAttributeValue dicomdirPatientID, IDICOMMediaHierarchicalDataObject patientDicomDir)
        {
            IDataObject composite = null;
            IHierarchicalDataObject current = (IHierarchicalDataObject)patientDicomDir;
            //// Walk down patient, study and series to the first leaf record...
            for (int level = 1; level < 4 && current != null; level++)
            {
                IList children = null;
                try
                {
                    children = current.Children;
                }
                catch (NotPresentException)
                {
                    return null;
                }
                if (children != null && children.Count > 0)
                {
                    current = (IHierarchicalDataObject)children[0];
                }
                else
                {
                    return null;
                }
            }
            string refRoid = null;
            if (current != null)
            {
                refRoid = ((IRefObjectROID)current).RefObjectROID;
            }
            if (refRoid != null)
            {
                composite = ((IDataAccess)this.dicomController).AccessObject(refRoid);
            }
            if (composite != null)
            {
                return this.CacheIdentifyingAttributes(dicomdirPatientID, composite);
            }
            return null;
        }

        /// <summary>
        /// Checks that an object added under an existing Patient ID carries the same identifying
        /// keys. Missing cached keys are recovered from the first stored leaf, or else taken from
        /// this object itself so the check passes; a mismatch is logged as non-recoverable and
        /// thrown as an already-logged FailException.
        /// </summary>
        private void EnsureSamePatient(IDataAttributeValue dicomdirPatientID, IDICOMMediaHierarchicalDataObject patientDicomDir, IDataObject composite)
        {
            IDataAttributeValue[] identifyingAttributes = null;
            string patientID = ((IString)dicomdirPatientID).Value;
            if (!string.IsNullOrEmpty(patientID))
            {
                this.identifyingAttributeTable.TryGetValue(patientID, out identifyingAttributes);
            }
            if (identifyingAttributes == null)
            {
                identifyingAttributes = this.EnsureIdentifyingKeys(dicomdirPatientID, patientDicomDir);
                if (identifyingAttributes == null)
                {
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "Failed to obtain PIIM identifying keys  for already existing Patient " + ((IString)dicomdirPatientID).Value);
                    }
                    this.CacheIdentifyingAttributes(dicomdirPatientID, composite);
                    identifyingAttributes = this.identifyingAttributeTable[((IString)dicomdirPatientID).Value];
                }
            }
            bool samePatient = PIIMUtils.HasEqualAttributeValues(composite, identifyingAttributes, this.identifyingAttributeTagsTable[((IString)dicomdirPatientID).Value]);
            if (!samePatient && this.safetyCheckMediaWrite)
            {
                uint[] keyTags = null;
                StringBuilder message = new StringBuilder("Safety problem: ");
                message.Append("during write, two objects with same PATIENT_ID ");
                message.Append("have different identifying PIIM keys");
                message.Append(SystemConstants.eol);
                // Key values appear in the message only while media logging is on.
                if (LogEvent.dicomMedia.isOn)
                {
                    message.Append("    **FIRST**");
                    message.Append(SystemConstants.eol);
                    message.Append(this.AttributesValueToString(identifyingAttributes));
                    message.Append(SystemConstants.eol);
                    message.Append("    **SECOND**");
                    message.Append(SystemConstants.eol);
                    message.Append(this.AttributesValueToString(PIIMUtils.GetKeyAttributes(composite, "Patient", this.dataDictionary, out keyTags)));
                    message.Append(SystemConstants.eol);
                }
                string errorText = message.ToString();
                Log.LogNonRecoverableError(LogEvent.dicomMedia, errorText);
                FailException failException = new FailException(errorText);
                failException.AlreadyLogged = true;
                failException.ErrorCode = 4099;
                failException.SubErrorCode = 1;
                throw failException;
            }
        }

        private string AttributesValueToString(IDataAttributeValue[] array)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] != null)
                {
                    builder.Append(array[i].ToString());
                    builder.Append("  ");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Generates a Patient ID for objects without one, reusing the ID already generated for the
        /// same trimmed Study UID so all objects of a study land under one patient record; in
        /// in-memory mode the file ROID is also passed to the generator.
        /// </summary>
        private IDataAttributeValue GeneratePatientId(IDataObject composite, string roid)
        {
            string patientID = null;
            if (this.studyUIDvsPatientID == null)
            {
                this.studyUIDvsPatientID = new Dictionary<string, string>(5, StringComparer.Ordinal);
            }
            string studyUID = DAIUtil.GetStringValue(composite, DICOMConstants.StudyInstanceUIDTag);
            if (studyUID != null)
            {
                studyUID = studyUID.Trim();
                if (this.studyUIDvsPatientID.ContainsKey(studyUID))
                {
                    patientID = this.studyUIDvsPatientID[studyUID];
                }
            }
            if (patientID == null)
            {
                if (this.CreateInMemoryDicomdir)
                {
                    patientID = DICOMUtils.GeneratePatientId(composite, roid);
                }
                else
                {
                    patientID = DICOMUtils.GeneratePatientId(composite);
                }
                if (studyUID != null)
                {
                    this.studyUIDvsPatientID[studyUID] = patientID;
                }
            }
            IDataAttributeValue patientIDValue = DAIUtil.GetAttributeValue(composite, DICOMConstants.PatientIDTag);
            if (patientIDValue == null)
            {
                patientIDValue = new DICOMStringAttributeValue();
            }
            ((IString)patientIDValue).Value = patientID;
            return patientIDValue;
        }

        #endregion
        #region CharacterSets

        /// <summary>
        /// Reads unknown-to-replacement character set pairs from configuration, trimming both and
        /// defaulting the replacement to ISO_IR 100; entries without an unknown name are skipped
        /// and a repeated name throws from Hashtable.Add. Null when no mapping is configured.
        /// </summary>
        private Hashtable GetCharacterSetMapping()
        {
            Hashtable characterSetMapping = null;
            IDataObjectArray mappingArray = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(this.ConfigurationData, 0x3001143Eu, false);
            if (mappingArray != null)
            {
                characterSetMapping = new Hashtable(mappingArray.NrOfElements);
                IDataObject mapping = null;
                string unknownCharacterSet = null;
                string replacementCharacterSet = null;
                for (int i = 0; i < mappingArray.NrOfElements; i++)
                {
                    mapping = mappingArray.get_Element(i);
                    unknownCharacterSet = ConfigUtil.GetConfigStringValue(mapping, 0x3001143Fu, false);
                    if (unknownCharacterSet != null)
                    {
                        unknownCharacterSet = unknownCharacterSet.Trim();
                    }
                    replacementCharacterSet = ConfigUtil.GetConfigStringValue(mapping, 0x30011440u, false);
                    if (replacementCharacterSet == null)
                    {
                        replacementCharacterSet = "ISO_IR 100";
                    }
                    else
                    {
                        replacementCharacterSet = replacementCharacterSet.Trim();
                    }
                    if (unknownCharacterSet != null && !unknownCharacterSet.Equals(""))
                    {
                        characterSetMapping.Add(unknownCharacterSet, replacementCharacterSet);
                    }
                }
            }
            return characterSetMapping;
        }

        #endregion
        #region DeleteObject

        /// <summary>
        /// Removes a record and its bookkeeping. The record is flagged not in use first, its file
        /// reference and multi-referenced count released, then it leaves its parent's children; a
        /// parent left empty is deleted recursively before this record's own table entries are
        /// cleared.
        /// </summary>
        private void DeleteObject(IHierarchicalDataObject objectToDelete)
        {
            IHierarchicalDataObject parent = null;

            try
            {
                parent = objectToDelete.Parent;
            }
            catch (NotPresentException ex)
            {
                Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository", ex);
            }

            bool parentIsRoot = (parent == null || parent == this.root);
            if (objectToDelete != root)
            {
                //// Manage possible MRDR references linked to current object...
                //// Do it before unregister in order to be able to access the record...
                IDataObject directoryRecord = ((IDICOMMediaHierarchicalDataObject)objectToDelete).DirectoryRecord;
                ushort recordNotUsed = 0;
                ((IDataObjectWriteAccess)directoryRecord).SetUInt16(DICOMConstants.SQItemRecordInUseFlagTag, 3, 24, new ushort[1] { recordNotUsed });
                string refRoid = ((IRefObjectROID)objectToDelete).RefObjectROID;
                if (refRoid != null)
                {
                    refRoid = refRoid.ToUpper();
                    // The reverse entry is removed through the record ROID stored for this file.
                    roidvsRefRoidTable.Remove(this.refRoidTable[refRoid]);
                    this.refRoidTable.Remove(refRoid);
                }
                //// If refobject is mrdr then decrease reference in mrdr,
                //// this should be even though no object reference out...
                IDICOMDirectoryRecordContainer mrdr = ((IDICOMMediaHierarchicalDataObject)objectToDelete).MrdrRecordContainer;
                if (mrdr != null)
                {
                    DICOMDataObject mrdrReference = (DICOMDataObject)mrdr.DirectoryRecord;
                    bool present = false;
                    uint numberOfReferences = DAIUtil.GetUInt32Value(mrdrReference, DICOMConstants.MrdrDirectoryNumberOfReferencesTag, ref present);
                    if (!present)
                    {
                        //// Should actually be handled more gracefully.
                        throw new FailException("NotPresent: " + Tag.ToString(DICOMConstants.MrdrDirectoryNumberOfReferencesTag));
                    }
                    // One reference fewer on the shared record; at zero it is unregistered by its
                    // stream offset and dropped from mrdrRefRoidTable.
                    numberOfReferences--;
                    ((IDataObjectWriteAccess)mrdrReference).SetUInt32(DICOMConstants.MrdrDirectoryNumberOfReferencesTag, 7, 22, new uint[1] { numberOfReferences });
                    if (LogEvent.dicomDetails.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomDetails, "MRDR: numberOfReferences becomes " + numberOfReferences);
                    }
                    if (numberOfReferences == 0)
                    {
                        ////Remove MRDR link from DataObjectManager...
                        this.dataObjectManager.UnregisterMrdr(mrdrReference.OffsetInStream);
                        //// Remove from all possibly non-purged non-used pointers to this resource:
                        this.mrdrRefRoidTable.Remove(refRoid);
                    }
                }
                try
                {
                    if (parentIsRoot)
                    {
                        OrderedCollection siblings = (OrderedCollection)root.Children;
                        siblings.Remove(objectToDelete);
                    }
                    else
                    {
                        OrderedCollection siblings = (OrderedCollection)parent.Children;
                        siblings.Remove(objectToDelete);
                        // An emptied patient, study or series is not kept: removing the only image
                        // of a series deletes the series, and if it was the study's only series
                        // the study and possibly the patient follow.
                        if (siblings.Count == 0)
                        {
                            //// Our implementation does not allow an empty dicomdir record type in a valid dicomdir.
                            //// Hence for the technical generation of a valid DICOMDIR, we don't allow the provisioning of an empty patient, study and series dicomdir records.
                            //// The delete command is propagated up the tree for the parent nodes.                            
                            DeleteObject(parent);                            
                        }
                    }
                    string sopInstanceUIDvalue = DAIUtil.GetStringValue(objectToDelete, DICOMConstants.SOPInstanceUIDTag);
                    string sopClass = DAIUtil.GetStringValue(objectToDelete, DICOMConstants.SOPClassUIDTag);
                    // The grandparent is taken as the study holding the SOP class list; the list
                    // is updated only when that study is registered.
                    if (sopClass != null)
                    {
                        IHierarchicalDataObject studyObject = parent.Parent;
                        string studyRoid = ((IPersistentDataObject)studyObject).ROID;
                        if (roidTable.ContainsKey(studyRoid))
                        {
                            RemoveFromSopClassesInStudy(sopClass, studyObject);
                        }
                    }
                    if (sopInstanceUIDvalue != null)
                    {
                        uidTable.Remove(sopInstanceUIDvalue);
                    }
                    string roidValue = ((IPersistentDataObject)objectToDelete).ROID;
                    string parentROID = null;
                    if (!string.IsNullOrEmpty(roidValue))
                    {
                        parentROID = roidTable[roidValue];
                    }
                    // The parent's child list loses this ROID so leaf accumulation no longer
                    // reaches it.
                    if (parentROID != null)
                    {
                        IList<string> siblingROIDs = (IList<string>)childRoidTable[parentROID];
                        siblingROIDs.Remove(roidValue);
                    }
                    roidTable.Remove(roidValue);
                    dataObjectManager.Unregister(roidValue);
                }
                catch (NotPresentException ex)
                {
                    Log.LogWarning(LogEvent.unknown, "DataObject is no longer in DataRepository: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Drops a SOP class from the study's list once no remaining leaf uses it, e.g. [A, B]
        /// becomes [A] after the last B; a single remaining entry is never removed.
        /// </summary>
        private void RemoveFromSopClassesInStudy(string sopClass, IHierarchicalDataObject studyObject)
        {
            string[] sopClasses = DAIUtil.GetStringArrayValue(studyObject, 0x00080062u);
            if (sopClasses != null && sopClasses.Length > 1)
            {
                if (!this.SopClassExists(sopClass, studyObject))
                {
                    string[] sopClassesNew = new string[sopClasses.Length - 1];
                    int i = 0;
                    int j = 0;
                    for (; i < sopClasses.Length; i++)
                    {
                        if (String.Compare(sopClasses[i], sopClass, false, CultureInfo.InvariantCulture) != 0)
                        {
                            sopClassesNew[j++] = sopClasses[i];
                        }
                    }
                    ((IDataObjectWriteAccess)studyObject).SetString(0x00080062u, 16, 21, sopClassesNew);
                }
            }
        }

        /// <summary>
        /// Searches two levels below the study, series and then their records, for a matching SOP
        /// Class UID.
        /// </summary>
        private bool SopClassExists(string sopClass, IHierarchicalDataObject studyObject)
        {
            bool exists = false;
            IList seriesList = studyObject.Children;
            int nrOfSeries = seriesList == null ? 0 : seriesList.Count;
            for (int i = 0; i < nrOfSeries && !exists; i++)
            {
                IList imageList = ((IHierarchicalDataObject)seriesList[i]).Children;
                int nrOfImages = imageList == null ? 0 : imageList.Count;
                for (int j = 0; j < nrOfImages && !exists; j++)
                {
                    string sopClassInChild = DAIUtil.GetStringValue((IDataObject)imageList[j], DICOMConstants.SOPClassUIDTag);
                    if (string.CompareOrdinal(sopClassInChild, sopClass) == 0)
                    {
                        exists = true;
                    }
                }
            }
            return exists;
        }
        #endregion
        #region LoadSupplementaryInfo
        //// Needed as the objects created by the dicomdir parser are plain vanilla objects which
        //// needs to be synchronized with internal data:
        private void ExtractSupplementaryInfo(DICOMMediaHierarchicalDataObject dataObject, bool isInitDicomDir)
        {
            // Registers one record in the lookup tables once, keyed by record ROID: parent and
            // child links, file reference and its reverse, multi-referenced container and SOP
            // Instance UID. During initial load with illegal DICOM allowed, a ROID already used by
            // a record at another offset is replaced by a new ROID.
            if (dataObject == null)
            {
                return;
            }

            string roid = dataObject.ROID;
            if (allowIllegalDICOM)
            {
                if (isInitDicomDir && roid != null && this.roidTable.ContainsKey(roid) && !(DataObjectManager.IsRoidPresent(roid, dataObject.DirectoryRecordOffset)))
                {
                    roid = DataObjectManager.GenerateNewRoid(dataObject);
                }
            }
            //// Updating for whole file consistency safety....
            if (roid != null && !this.roidTable.ContainsKey(roid))
            {
                IDataObject dicomdirRecord = (IDataObject)dataObject.DirectoryRecord;
                string refRoid = dataObject.RefObjectROID;
                IDICOMDirectoryRecordContainer mrdrRecordContainer = dataObject.MrdrRecordContainer;
                if (mrdrRecordContainer != null && !string.IsNullOrEmpty(refRoid))
                {
                    this.mrdrRefRoidTable[refRoid] = mrdrRecordContainer;
                }
                if (refRoid != null)
                {
                    refRoid = refRoid.ToUpper();
                    this.refRoidTable[refRoid] = roid;
                    this.roidvsRefRoidTable[roid] = refRoid;
                }
                string parentROID = ((DICOMMediaHierarchicalDataObject)dataObject.Parent).ROID;
                roidTable[roid] = parentROID;
                IList<string> childROIDs = null;
                if (!childRoidTable.TryGetValue(parentROID, out childROIDs))
                {
                    childROIDs = new List<string>();
                    childRoidTable[parentROID] = childROIDs;
                }
                childROIDs.Add(roid);

                dataObjectManager.Register(dataObject);
                string sopInstanceUIDvalue = DAIUtil.GetStringValue(dicomdirRecord, DICOMConstants.SOPInstanceUIDTag);
                if (!string.IsNullOrEmpty(sopInstanceUIDvalue))
                {
                    uidTable[sopInstanceUIDvalue] = dataObject.ROID;
                }
            }
        }

        /// <summary>
        /// Registers a record and, depth first, all its descendants; reading the lazy child lists
        /// loads them. Called with the root, it also recomputes the file counters and marks the
        /// tables complete.
        /// </summary>
        private void LoadSupplementaryInfo(DICOMMediaHierarchicalDataObject dataObject)
        {
            if (dataObject != root)
            {
                this.ExtractSupplementaryInfo(dataObject, false);
            }
            DICOMMediaLazyOrderedCollection children = (DICOMMediaLazyOrderedCollection)dataObject.Children;
            for (int i = 0; i < children.Count; i++)
            {
                this.LoadSupplementaryInfo((DICOMMediaHierarchicalDataObject)children[i]);
            }
            if (dataObject == root)
            {
                //// Root...
                this.CalculateFileNumber();
                this.supplInfoLoaded = true;
            }
        }

        #endregion
        #region LoadInitialLevels

        /// <summary>
        /// Preloads levels up to noOfLevelsToPreload: each collection is switched to all-in-memory,
        /// every child registered, and its children loaded when its lower-level offset is positive.
        /// </summary>
        private void LoadInitialLevels(IList children, int currentLevel)
        {
            if (currentLevel <= noOfLevelsToPreload)
            {
                //// Use non-lazy iterator...
                ((DICOMMediaLazyOrderedCollection)children).AllObjectsInMemory = true;
                int size = children.Count;
                for (int i = 0; i < size; i++)
                {
                    DICOMMediaHierarchicalDataObject child = (DICOMMediaHierarchicalDataObject)children[i];
                    this.ExtractSupplementaryInfo(child, true);
                    IDataObject dicomdirRecord = child.DirectoryRecord;
                    if (dicomdirRecord.HasAttribute(DICOMConstants.SQItemOffsetOfRefLowerLevelDirEntityTag))
                    {
                        int offsetToLowerLevel = DAIUtil.GetIntegerValue(dicomdirRecord, this.dataDictionary, DICOMConstants.SQItemOffsetOfRefLowerLevelDirEntityTag);
                        if (offsetToLowerLevel > 0)
                        {
                            LoadInitialLevels(child.Children, currentLevel + 1);
                        }
                    }
                }
            }
        }

        #endregion
        #region Query objects

        /// <summary>
        /// Placeholder expression whose only behaviour is printing .TRUE..
        /// </summary>
        private class FakeDataQueryExpression : IDataQueryExpression
        {
            public override string ToString()
            {
                return ".TRUE.";
            }
        }

        #endregion

        /// <summary>
        /// Static event raised after every successful add on any instance; handlers stay attached
        /// until removed.
        /// </summary>
        public static event TestCaseEvent ObjectAdded
        {
            add
            {
                testCaseEvent += value;
            }
            remove
            {
                testCaseEvent -= value;
            }
        }

        private static TestCaseEvent testCaseEvent;

        private void FireTestCaseEvent()
        {
            if (testCaseEvent != null)
            {
                testCaseEvent();
            }
        }

        /// <summary>
        /// The finalizer releases resources through the same locked path; an IOException is logged
        /// and not rethrown.
        /// </summary>
        ~DICOMMediaAdministration()
        {
            try
            {
                this.ReleaseResources();
            }
            catch (System.IO.IOException ex)
            {
                Log.LogWarning(LogEvent.dicomdir, "Unexpected: Can not Release Media Administration resources, Caught Exception: " + ex.GetType().FullName, ex);
            }
        }

        /// <summary>
        /// Re-reads the DICOMDIR once per invalidation; any failure sets the flag again so the next
        /// caller retries. Its callers run it outside the lock.
        /// </summary>
        private void UpdateDICOMAdministration()
        {
            if (this.isInvalid)
            {
                this.isInvalid = false;
                try
                {
                    ((DICOMMediaReadWriteController)this.dicomController).ReadDicomDir("DICOMDIR");
                }
                catch (Exception)
                {
                    this.isInvalid = true;
                }
            }
        }

        /// <summary>
        /// Writes a placeholder for a missing mandatory attribute, chosen by the DICOM
        /// representation code, e.g. DA gives 18010101 and UID a freshly generated UID; unlisted
        /// codes get a string.
        /// </summary>
        private void AddDummyDataAttribute(IDataObjectWriteAccess directoryRecord, uint tag, IDataAttributeDefinition definition)
        {
            int valueRepresentation = definition.Representation;
            int dicomValueRepresentation = definition.DICOMRepresentation;
            string dummyValue = null;
            switch (dicomValueRepresentation)
            {
                case 0:
                case 3:
                case 10:
                case 11:
                case 14:
                case 15:
                case 19:
                case 25:
                    dummyValue = "xxxxx";
                    break;

                case 1: //// AS
                    dummyValue = "999D";
                    break;

                case 4: //// DA
                    dummyValue = "18010101";
                    break;

                case 6: //// DT
                    dummyValue = "18010101000000";
                    break;

                case 20: //// TM
                    dummyValue = "000000";
                    break;

                case 21: //// UID
                     dummyValue = Zentevik.EvvaVex.Private.Base.Utilities.DicomUIDGenerator.DicomUID;
                    break;

                case 5:
                case 9:
                    dummyValue = "0";
                    break;

                //// All unhandled data handled as string:
                default:
                    dummyValue = "xxxxx";
                    break;

            }
            Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.SetAttribute(directoryRecord, tag, valueRepresentation, dummyValue);
        }

    }
}
