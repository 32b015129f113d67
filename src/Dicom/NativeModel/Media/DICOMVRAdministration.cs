namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Zentevik.EvvaVex.Private.Base;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// Implements an Item of the DICOM Directory to organise the
    /// physical Image File hierarchy.
    /// </summary>
    /// <remarks>This class also implements the behaviors associated
    /// with the method calls and properties defined by IDataAdministration.
    /// It provides any additional functionality that would otherwise be
    /// defined in a directory implementation combined
    /// with some that would defined in a file implementation.
    /// This gives the child classes the best way to inherit common
    /// behaviors in the streams and datarepositories.
    /// This class and its parent classes are in a 'Is Kind Of' relationship
    /// with the class it implements.
    /// This class is in an aggregate relationship to several other classes.
    ///
    /// <br><b>Responsibilities:</b>
    /// Defines the behaviors and values associated with a directory.
    /// Defines the methods with which to administer the lifecycle of a Dicom
    /// DICOM Directory Item.</br>
    ///
    /// <br><b>Collaborators:</b>
    ///
    /// <br><b>Used BY:</b>
    /// DICOMDataStream</br>
    /// </remarks>
    public class DICOMVRAdministration : DICOMMediaAdministration, IInParamsConfiguration, IMediaFullEvent,
        IPatientSplitInformation
    {
        /// <summary>
        /// Constructs a DICOMVRAdministration object
        /// </summary>
        /// <param name="propertyBundle"> property argument created by an adminstration creator.</param>
        /// <param name="readWriteLockObject"> Object used for read write lock</param>
        public DICOMVRAdministration(PropertyBundle propertyBundle, object readWriteLockObject)
            : base(propertyBundle, readWriteLockObject)
        {
            // Each table maps a lookup key to its folder record: patient name plus ID for
            // patients, patient folder name plus study UID for studies, and study folder name plus
            // series UID for series.
            this.patientDirectoryTable = new Hashtable(3);
            this.studyDirectoryTable = new Hashtable(3);
            this.seriesDirectoryTable = new Hashtable(3);
            this.currentPatDir = null;
            this.currentStudyDir = null;
            this.currentSeriesDir = null;
        }

        /// <summary>
        /// A configured value of zero means no fixed limit, so the media type supplied in the
        /// in-params chooses between the CD and DVD capacities.
        /// </summary>
        private static int maxSizeAllowedinKB =
            Wall.RootGetInt("DICOMVRAdministration", "maxSizeAllowedinKB", 0);

        /// <summary>
        /// Setting configuration data to the data repository
        /// </summary>
        public override IDataObject ConfigurationData
        {
            set
            {
                base.ConfigurationData = value;

                //get Paths
                this.currPath = this.FileSetPathLeader;

                // The store ID gives both the overflow store and the actual store; in each case
                // only the first returned store ID is used.
                string storeId = ConfigUtil.GetConfigStringValue(value, 0x30011059u, true);
                IStoreService storeService = QStoreServiceUtilities.GetStoreService(storeId);
                // The result of this call is discarded here.
                QStoreServiceUtilities.IsExternalDrive(storeId);

                string overFlowStorageId = QStoreServiceUtilities.GetOverFlowStorageId(storeId);
                string[] overflowStoreIds = storeService.GetStoreIDs(overFlowStorageId, Environment.UserName);
                if (overflowStoreIds != null && overflowStoreIds.Length > 0)
                {
                    QStoreStoreInfo overflowStoreInfo = storeService.GetStoreInfo(overflowStoreIds[0]);
                    // The overflow location stays null if no overflow store is returned, and the
                    // path building in SpanPatient then depends on it.
                    overFlowStorageLocation = overflowStoreInfo.AccessPath;
                }

                string storageId = QStoreServiceUtilities.GetStorageId(storeId);
                string[] storeIds = storeService.GetStoreIDs(storageId, Environment.UserName);
                if (storeIds != null && storeIds.Length > 0)
                {
                    QStoreStoreInfo storeInfo = storeService.GetStoreInfo(storeIds[0]);
                    this.storageLocation = storeInfo.AccessPath;
                }
            }
        }

        /// <summary>
        /// Maximum size allowed on the media in bytes
        /// </summary>
        private long maxSizeAllowedinBytes = maxSizeAllowedinKB * 1024L;

        /// <summary>
        /// Buffer space, 10 MB
        /// </summary>
        private long bufferSpace = 10485760;

        /// <summary>
        /// Directory path appended below the series level folder
        /// </summary>
        private string directoryPathToAppend = "";

        /// <summary>
        /// MediaFull event listeners list
        /// </summary>
        private IList mediaFullListeners = new ArrayList();

        /// <summary>
        /// Total size including initial size and overflow size
        /// </summary>
        private long totalSize;

        /// <summary>
        /// Overflow size
        /// </summary>
        private long totalOverFlowSize;

        /// <summary>
        /// Initial size set aside
        /// </summary>
        private long initialSize;

        /// <summary>
        /// Flag to indicate whether media is full
        /// </summary>
        private bool mediaFull;

        /// <summary>
        /// Flag to indicate whether previous PS has been patient split 
        /// This information is used to determine where the statistics has to be written
        /// </summary>
        private bool previousPatientSplit;

        /// <summary>
        /// Flag to indicate whether current PS has been patient split 
        /// This information is used to determine where the statistics has to be written
        /// </summary>
        private bool currentPatientSplit;

        /// <summary>
        /// To keep track on patient folders created in PS folder
        /// </summary>
        private int runningFolderNameCount;

        /// <summary>
        /// To keep track on first level/patient records
        /// </summary>
        private int dicomDirChildrenCount;

        /// <summary>
        /// Flag to indicate whether initial space is already set aside
        /// </summary>
        private bool initialSpaceSetAside;

        /// <summary>
        /// holder for the overflow storage location
        /// </summary>
        private string overFlowStorageLocation;

        /// <summary>
        /// holder for the actual storage location
        /// </summary>
        private string storageLocation;

        /// <summary>
        /// Hashtable to store information for each patient
        /// </summary>
        private Hashtable patientDirectoryTable;

        /// <summary>
        /// Hashtable to store information for each study
        /// </summary>
        private Hashtable studyDirectoryTable;

        /// <summary>
        /// Hashtable to store information for each series
        /// </summary>
        private Hashtable seriesDirectoryTable;

        /// <summary>
        /// holder for the inparams
        /// </summary>
        private IDataObject inParams;

        /// <summary>
        /// Data object which holds information of the patient to which this object belongs
        /// </summary>
        private IDataObject dataObjectForPatientOriented;

        /// <summary>
        /// holds information of current patient level folder
        /// </summary>
        private DirectoryStructureInfo currentPatDir;

        /// <summary>
        /// holds information of current study level folder
        /// </summary>
        private DirectoryStructureInfo currentStudyDir;

        /// <summary>
        /// holds information of current series level folder
        /// </summary>
        private DirectoryStructureInfo currentSeriesDir;

        /// <summary>
        /// Gets or sets the InParams property
        /// </summary>
        public virtual IDataObject InParamsData
        {
            get
            {
                return this.inParams;
            }

            set
            {
                // The media-type lookup only happens when no fixed size is configured; otherwise
                // the configured kilobyte limit stays in force.
                if (maxSizeAllowedinKB == 0)
                {
                    string mediaType = DAIUtil.GetStringValue(value, 0x300114AAu);
                    this.maxSizeAllowedinBytes = QStoreServiceUtilities.DVDSpace;
                    // Any media type other than "CD", including DVD or an unknown value, keeps the
                    // DVD capacity.
                    if (string.Equals(mediaType, "CD", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.maxSizeAllowedinBytes = QStoreServiceUtilities.CDSpace;
                    }
                }

                this.inParams = value;
            }
        }

        /// <summary>
        /// Adds the specified object to the file set
        /// </summary>
        /// <param name="metaHeader">Object containing Meta Information</param>
        /// <param name="dataObject">Object containing the object to be added to the File set</param>
        /// <returns>The File path and name that represents the roid</returns>
        public override String AddObject(IDataObject metaHeader, IDataObject dataObject)
        {
            // This is the first object after a span. The counters are rebased so the moved-out
            // data is counted again, since it is moved back onto the emptied disc before more data
            // is stored. For example, with an initial size of 2 MB and 30 MB overflow, counting
            // restarts at 32 MB.
            if (this.mediaFull)
            {
                this.totalSize = this.totalOverFlowSize + this.initialSize;
                this.totalOverFlowSize = 0;
                this.mediaFull = false;
            }

            string objectUID;
            objectUID = DAIUtil.GetStringValue(dataObject, 0x00080016u);
            StringBuilder attributeName = null;
            bool missingRequirement = false;

            // The SOP Class UID is the only mandatory attribute checked; it selects the DICOMDIR
            // record type.
            if (objectUID == null)
            {
                attributeName = new StringBuilder();
                attributeName.Append(" ").Append("'SOP Class UID value'");
                missingRequirement = true;
            }

            if (missingRequirement)
            {
                attributeName.Append(", cannot add to repository.");
                throw new FailException("Missing" + attributeName.ToString());
            }

            string[] dicomDirRecordInfo = dicomDirRecordTypes.GetDicomDirRecordInfo(objectUID);
            if (dicomDirRecordInfo == null)
            {
                throw new InConstraintException("No DICOMDIR record info for SOPClass " + objectUID);
            }

            // The second entry of the record info is the object type that is passed on to
            // file-name generation.
            string objType = dicomDirRecordInfo[1];
            string roid = this.GenerateROIDFromObject(dataObject, objType);
            // Marks the index as stale so that the connection regenerates the DICOMDIR before the
            // next disc or on close.
            this.DicomDirObjectIsUptoDate = false;
            return roid;
        }

        /// <summary>
        /// Increments size counts
        /// </summary>
        /// <param name="roid">path</param> 
        internal void AddSize(string roid)
        {
            // Let us find the file size
            FileInfo fileInfo = new FileInfo(this.DicomHomeDirectory + this.fileSeparator + roid);
            long objsize = fileInfo.Length;

            this.currentPatDir.DirectorySize += objsize; // Increment size at patient level
            this.currentStudyDir.DirectorySize += objsize; // Increment size at study level
            this.currentSeriesDir.DirectorySize += objsize; // Increment size at series level

            Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomdir,
                "roid: " + roid.AnonymizePatientInfoForDeployment() + " patient size: " +
                this.currentPatDir.DirectorySize + " study size: " + this.currentStudyDir.DirectorySize +
                " series size: " + this.currentSeriesDir.DirectorySize);
            this.totalSize += objsize;
            long overallRemainingSize = this.maxSizeAllowedinBytes - this.totalSize;
            Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomdir, "total size: " + this.totalSize);
            // Spanning happens before the event is fired, so listeners regenerate the DICOMDIR
            // from a tree that no longer holds the moved folder.
            if (overallRemainingSize <= this.bufferSpace)
            {
                this.SpanPatient();
                this.FireMediaFullEvent();
            }
        }

        /// <summary>
        /// Call back for the dataaccess to generate the roid from dataobject.
        /// </summary>
        /// <param name="dataObject">IDataObject reference</param>
        /// <param name="objectType">type of the repository object</param>
        /// <returns>roid string</returns>
        protected override string GenerateROIDFromObject(IDataObject dataObject, string objectType)
        {
            if (dataObject == null)
            {
                return base.GenerateROIDFromObject(dataObject, objectType);
            }

            // Kept so that series folder creation can read the modality of the object currently
            // being placed.
            this.dataObjectForPatientOriented = dataObject;

            //Get the required meta info
            string patientInfo = DAIUtil.GetStringValue(dataObject, 0x00100010u) +
                                 DAIUtil.GetStringValue(dataObject, 0x00100020u);
            string studyUID = DAIUtil.GetStringValue(dataObject, 0x0020000Du);
            string seriesUID = DAIUtil.GetStringValue(dataObject, 0x0020000Eu);
            bool resetFileNumber = false;
            StringBuilder roid = new StringBuilder(50);
            this.currPath = this.FileSetPathLeader;
            if (!string.IsNullOrEmpty(this.currPath))
            {
                roid.Append(this.currPath).Append(this.fileSeparator);                
            }

            // This may create new PT/ST/SE records and sets resetFileNumber when a new series
            // folder is started, so numbering restarts inside each new series.
            roid.Append(this.GetDirectoryPath(patientInfo, studyUID, seriesUID, ref resetFileNumber));
            string sBigDicomDirectory = this.DicomHomeDirectory + this.fileSeparator + roid.ToString();
            if (!Directory.Exists(sBigDicomDirectory))
            {
                Directory.CreateDirectory(sBigDicomDirectory, FileUtil.DirSecurityForEveryoneWithFullControl);
            }

            // File numbering and subfolders are per series, so they restart only when a new series
            // folder was created.
            if (resetFileNumber)
            {
                this.currFileNum = 0;
                this.directoryPathToAppend = "";
                this.currDirList.Clear();
            }

            roid.Append(this.fileSeparator);
            int roidBaseLength = roid.Length;
            string sHomeDirectory = this.DicomHomeDirectory;
            string sROID = "";
            bool bFileExists = false;
            // The loop repeats while the candidate file already exists and overwriting is off, and
            // relies on CreateImageFileName producing a new name on each pass.
            do
            {
                if (this.IsPathChanged())
                {
                    // After this loop only the last entry of the list determines the subfolder
                    // name, padded to 8 digits.
                    for (int i = 0; i < this.currDirList.Count; i++)
                    {
                        int intI = this.currDirList[i];
                        string strI = Convert.ToString(intI);
                        this.directoryPathToAppend = strI.PadLeft(8, '0');
                    }
                }

                if (!string.IsNullOrEmpty(this.directoryPathToAppend))
                {
                    // The builder is cut back to the series path first, so each retry after a
                    // name clash holds the subfolder only once.
                    roid.Length = roidBaseLength;
                    roid.Append(this.directoryPathToAppend).Append(this.fileSeparator);
                }

                StringBuilder fileName = new StringBuilder();
                this.CreateImageFileName(objectType, ref fileName);
                // The directory part is upper-cased but the file name is appended as returned.
                sROID = roid.ToString().ToUpper() + fileName;
                Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomdir, "New ROID generated: " + sROID);
                if (!DICOMMediaAdministration.OverWriteExistingFile)
                {
                    bFileExists = File.Exists(sHomeDirectory + "\\" + sROID);
                }
            }
            while (bFileExists);

            return sROID;
        }

        /// <summary>
        /// Span patient between actual and overflow storage locations if media is full
        /// </summary>
        private void SpanPatient()
        {
            long sizeOccupiedInActualStorageSpace = 0;
            long sizeOccupiedInOverFlowStorageSpace = 0;
            try
            {
                StringBuilder sourcePath = new StringBuilder(this.storageLocation);
                sourcePath.Append(this.fileSeparator);

                // Actual storage location // d:\msod\dicom\images                
                sourcePath.Append(this.FileSetPathLeader); // d:\msod\dicom\images\DICOM
                sourcePath.Append(this.fileSeparator);

                StringBuilder destPath = new StringBuilder(this.overFlowStorageLocation);
                destPath.Append(this.fileSeparator);

                // Second storage location
                bool differentDrive = destPath[0] != sourcePath[0]; // d:\MSOD\OverFlow
                destPath.Append(this.FileSetPathLeader); // d:\MSOD\OverFlow\DICOM
                destPath.Append(this.fileSeparator);

                // The previous flag is saved so that SplitPatientOnMedia can report a split that
                // ran over from the prior disc.
                this.previousPatientSplit = this.currentPatientSplit;
                if (dicomDirChildrenCount > 1)
                {
                    Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomMedia,
                        "Multiple patients found. Patient spanning to be done");
                    this.currentPatientSplit = false;
                    sourcePath.Append(this.currentPatDir.DirectoryName); // d:\msod\dicom\images\DICOM\PT000001
                    Directory.CreateDirectory(destPath.ToString(),
                        FileUtil.DirSecurityForEveryoneWithFullControl); // d:\MSOD\OverFlow\DICOM
                    destPath.Append(this.currentPatDir.DirectoryName); // d:\MSOD\OverFlow\DICOM\PT000001
                    if (differentDrive)
                    {
                        FileCopyUtils.DirectoryMoveToDifferentVolume(sourcePath.ToString(), destPath.ToString());
                    }
                    else
                    {
                        Directory.Move(sourcePath.ToString(), destPath.ToString());
                    }

                    // Afterwards only the moved patient is counted as a child; once it comes back
                    // onto the new disc it is the only patient there.
                    this.dicomDirChildrenCount = 1;
                    sizeOccupiedInActualStorageSpace = this.currentPatDir.DirectorySize;
                }
                else if (this.currentPatDir.ChildrenCount > 1)
                {
                    Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomMedia,
                        "Multiple studies found. Patient split to be done at study level");
                    this.currentPatientSplit = true;
                    sourcePath.Append(this.currentStudyDir.DirectoryName); // d:\msod\dicom\images\DICOM\PT000001\ST000001
                    // The study is moved under a patient folder of the same name in overflow, so
                    // the tree layout matches when it is moved back.
                    Directory.CreateDirectory(destPath.ToString() + this.currentPatDir.DirectoryName,
                        FileUtil.DirSecurityForEveryoneWithFullControl); // d:\MSOD\OverFlow\DICOM\PT000001
                    destPath.Append(this.currentStudyDir.DirectoryName); // d:\MSOD\OverFlow\DICOM\PT000001\ST000001
                    if (differentDrive)
                    {
                        FileCopyUtils.DirectoryMoveToDifferentVolume(sourcePath.ToString(), destPath.ToString());
                    }
                    else
                    {
                        Directory.Move(sourcePath.ToString(), destPath.ToString());
                    }

                    sizeOccupiedInActualStorageSpace = this.currentStudyDir.DirectorySize;
                }
                else if (this.currentStudyDir.ChildrenCount > 1)
                {
                    Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomMedia,
                        "Multiple Series found. Patient split to be done at series level");
                    this.currentPatientSplit = true;
                    DirectoryInfo srcDir = new DirectoryInfo(sourcePath.ToString() + this.currentStudyDir.DirectoryName); // d:\msod\dicom\images\DICOM\PT000001\ST000001
                    // Only SE folders count here. If presentation-state (PS) folders are what make
                    // the child count exceed one, the split is refused.
                    DirectoryInfo[] seDirInfo = srcDir.GetDirectories("SE*");
                    if ((seDirInfo == null) || (seDirInfo.Length <= 1))
                    {
                        Base.Utilities.Logging.Log.LogDebug(LogEvent.dicomMedia, "Found only one image Series");
                        string excep = ("Patient split cannot be done.Splitting below Series level is not supported ");
                        Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.dicomMedia, excep);
                        FailException exception = new FailException(excep);
                        exception.ErrorCode = 12289;
                        exception.SubErrorCode = 4105;
                        throw exception;
                    }

                    sourcePath.Append(this.currentSeriesDir.DirectoryName);
                    Directory.CreateDirectory(
                        destPath.ToString() + this.currentStudyDir.DirectoryName, FileUtil.DirSecurityForEveryoneWithFullControl);

                    // d:\MSOD\OverFlow\DICOM\PT000001\ST000001
                    destPath.Append(this.currentSeriesDir.DirectoryName); // d:\MSOD\OverFlow\DICOM\PT000001\ST000001\SE000001
                    if (differentDrive)
                    {
                        FileCopyUtils.DirectoryMoveToDifferentVolume(sourcePath.ToString(), destPath.ToString());
                    }
                    else
                    {
                        Directory.Move(sourcePath.ToString(), destPath.ToString());
                    }

                    sizeOccupiedInActualStorageSpace = this.currentSeriesDir.DirectorySize;
                    // PS folders are copied rather than moved, so they stay on the current disc
                    // and also go with the spanned series. Their size counts only toward the
                    // overflow total.
                    DirectoryInfo[] psDirInfo = srcDir.GetDirectories("PS*");
                    sizeOccupiedInOverFlowStorageSpace = this.CopyPSDir(psDirInfo);
                }
                else
                {
                    const string strEx = "Patient split cannot be done.Splitting below Series level is not supported ";
                    Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.dicomMedia, strEx);
                    throw new FailException(strEx);
                }
            }
            catch (Exception e)
            {
                Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.dicomMedia,
                    "Exception occured while media spanning, Caught exception: " + e.GetType().FullName, e);
                throw;
            }

            // The moved data no longer occupies the disc, so it leaves the running total; together
            // with any copied PS data it is restored on the first AddObject after the span.
            this.totalSize -= sizeOccupiedInActualStorageSpace;
            this.totalOverFlowSize = sizeOccupiedInActualStorageSpace + sizeOccupiedInOverFlowStorageSpace;
            this.mediaFull = true;
        }

        /// <summary>
        /// Initialize and calculate the initial size occupied in actual storage location
        /// </summary>
        private void SetInitialSize()
        {
            this.initialSize = 0;
            DirectoryInfo origLocationDir = new DirectoryInfo(this.storageLocation);
            initialSize += this.DirectorySize(origLocationDir); // The storageLocation node size need to be added
            DirectoryInfo[] origSubDirs = origLocationDir.GetDirectories();
            if (origSubDirs != null)
            {
                for (int i = 0; i < origSubDirs.Length; i++)
                {
                    initialSize += this.DirectorySize(origSubDirs[i]);
                }
            }
        }

        /// <summary>
        /// Calculate size of the given directory
        /// </summary>
        /// <param name="subDir">Directory</param>
        /// <returns>size of the directory</returns>
        private long DirectorySize(DirectoryInfo subDir)
        {
            long dirSize = 0;
            FileInfo[] subDirFile = subDir.GetFiles();
            if (subDirFile != null)
            {
                for (int fileInd = 0; fileInd < subDirFile.Length; fileInd++)
                {
                    dirSize += subDirFile[fileInd].Length;
                }
            }

            return dirSize;
        }

        /// <summary>
        /// Copies sub PS directory 
        /// Returns the size of the PS files size occupied in the second storage device
        /// </summary>
        /// <param name="psSubDir">PS Sub directories</param>
        private long CopyPSDir(DirectoryInfo[] psSubDir)
        {
            long size = 0;
            if (psSubDir != null && psSubDir.Length > 0)
            {
                StringBuilder newPath = new StringBuilder(this.overFlowStorageLocation);
                newPath.Append(this.fileSeparator);
                newPath.Append(this.FileSetPathLeader);
                newPath.Append(this.fileSeparator);
                // The study folder name already includes its patient folder (PTxxxxxx\STxxxxxx),
                // so this gives the PS target beside the moved series.
                newPath.Append(this.currentStudyDir.DirectoryName);
                newPath.Append(this.fileSeparator);

                string orginalPath = newPath.ToString();
                for (int i = 0; i < psSubDir.Length; i++)
                {
                    // psSubDir[i].Name = PS00000x
                    string fullPath = orginalPath + psSubDir[i].Name; // Path in the 2nd media
                    Directory.CreateDirectory(fullPath, FileUtil.DirSecurityForEveryoneWithFullControl);
                    FileInfo[] psfiles = psSubDir[i].GetFiles();
                    if (psfiles != null)
                    {
                        for (int fileInd = 0; fileInd < psfiles.Length; fileInd++)
                        {
                            psfiles[fileInd].CopyTo(
                                fullPath + this.fileSeparator + psfiles[fileInd].Name);
                            size += psfiles[fileInd].Length;
                        }
                    }
                }
            }

            return size;
        }

        /// <summary>
        /// Returns the path where this object should go to from the ROID. 
        /// Directory will be created if not already present. 
        /// When there is change in patient then new folders will be created and roid will be generated as if 
        /// it were the first object.
        /// </summary>
        /// <param name="patientInfo">Patient Name + Patient ID</param>
        /// <param name="studyUID">Study Instance UID</param>
        /// <param name="seriesUID">Series ID</param>
        /// <param name="resetFileNumber">Flag indicating whether the file number should be reset to 0</param>
        /// <returns>Relative Path of the OBJECT, excluding the home directory</returns>
        private string GetDirectoryPath(string patientInfo, string studyUID, string seriesUID, ref bool resetFileNumber)
        {
            string relativePath = null;
            DirectoryStructureInfo patDir = (DirectoryStructureInfo) this.patientDirectoryTable[patientInfo];
            if (patDir != null)
            {
                this.currentPatDir = patDir;
                // Study and series keys include the parent folder name, so the same study UID
                // under another patient gets its own folder.
                DirectoryStructureInfo studyDir = (DirectoryStructureInfo) this.studyDirectoryTable[patDir.DirectoryName + studyUID];
                if (studyDir != null)
                {
                    this.currentStudyDir = studyDir;
                    //Study level folder already exists
                    DirectoryStructureInfo seDir = (DirectoryStructureInfo) this.seriesDirectoryTable[studyDir.DirectoryName + seriesUID];
                    if (seDir != null)
                    {
                        this.currentSeriesDir = seDir;
                        //Series level folder already exists
                        //ST00000x\SE00000x\IM000000
                        relativePath = seDir.DirectoryName;
                    }
                    else
                    {
                        // Series level folder does not exists
                        relativePath = this.CreateSeriesLevelHierarchy(seriesUID, studyDir, ref resetFileNumber);
                    }
                }
                else
                {
                    // Patient level exists , Study level folder does not exist
                    relativePath = this.CreateStudyLevelHierarchy(studyUID, seriesUID, patDir, ref resetFileNumber);
                }
            }
            else
            {
                //Nothing exists. Need to create patient + study + series folders
                relativePath = this.CreatePatientLevelHierarchy(patientInfo, studyUID, seriesUID, ref resetFileNumber);
            }

            return relativePath;
        }

        /// <summary>
        /// Create Series HierarchyES
        /// </summary>
        /// <param name="seriesUID">Series UID</param>
        /// <param name="studyDirectory">study where series will be created</param>
        /// <param name="resetFileNumber">reset file number</param>
        /// <returns>Series Hierarchy</returns>
        private string CreateSeriesLevelHierarchy(String seriesUID, DirectoryStructureInfo studyDirectory,
            ref bool resetFileNumber)
        {
            // The count is increased first, so series folders are numbered from 000001. SE and PS
            // folders share this one counter.
            studyDirectory.ChildrenCount++;
            StringBuilder seriesDesc = new StringBuilder(20);
            seriesDesc.Append(studyDirectory.DirectoryName); // ST00000x
            seriesDesc.Append(this.fileSeparator); // ST00000x\
            string modality = DAIUtil.GetStringValue(this.dataObjectForPatientOriented, 0x00080060u);
            if ((modality != null) && (modality.Equals("PR", StringComparison.InvariantCultureIgnoreCase)))
            {
                seriesDesc.Append("PS");
            }
            else
            {
                seriesDesc.Append("SE"); // ST00000x\SE
            }

            seriesDesc.Append(studyDirectory.ChildrenCount.ToString("000000"));
            // ST00000x\SE00000x
            string seriesHierarchy = seriesDesc.ToString();
            // Study and series names hold the full relative path from the patient folder, for
            // example PT000001\ST000001\SE000002.
            DirectoryStructureInfo seriesDirectory = new DirectoryStructureInfo(seriesHierarchy, 0);
            this.seriesDirectoryTable[studyDirectory.DirectoryName + seriesUID] = seriesDirectory;
            this.currentSeriesDir = seriesDirectory;
            resetFileNumber = true;
            return seriesHierarchy;
        }

        /// <summary>
        /// Create study Hierarchy
        /// </summary>
        /// <param name="studyUID">Study UID</param>
        /// <param name="seriesUID">series UID</param>
        /// <param name="patientDirectory">patient where study and series will be created</param>
        /// <param name="resetFileNumber">Reset the file number</param>
        /// <returns>Study Hierarchy</returns>     
        private string CreateStudyLevelHierarchy(string studyUID, string seriesUID,
            DirectoryStructureInfo patientDirectory, ref bool resetFileNumber)
        {
            // ST00000x
            patientDirectory.ChildrenCount++;
            StringBuilder studyDesc = new StringBuilder(20);
            studyDesc.Append(patientDirectory.DirectoryName); // PT00000x
            studyDesc.Append(this.fileSeparator); // PT00000x\
            studyDesc.Append("ST"); // PT00000x\ST
            studyDesc.Append(patientDirectory.ChildrenCount.ToString("000000")); // PT00000x\ST000000
            DirectoryStructureInfo studyDirectory = new DirectoryStructureInfo(studyDesc.ToString(), 0);
            this.studyDirectoryTable[patientDirectory.DirectoryName + studyUID] = studyDirectory;
            this.currentStudyDir = studyDirectory;
            return this.CreateSeriesLevelHierarchy(seriesUID, studyDirectory, ref resetFileNumber);
        }

        /// <summary>
        /// Create patient Hierarchy
        /// </summary>
        /// <param name="patientInfo">patient info</param>
        /// <param name="studyUID">study UID</param>
        /// <param name="seriesUID">series UID</param>
        /// <param name="resetFileNumber">reset file number</param>
        /// <returns>Patient Hierarchy</returns>
        private string CreatePatientLevelHierarchy(string patientInfo, string studyUID, string seriesUID,
            ref bool resetFileNumber)
        {
            // The existing space is measured only once, when the first patient is created, so
            // later patients do not reset the total.
            if (!this.initialSpaceSetAside)
            {
                // Space set aside for MEDIA.INFO + DICOMDIR entries
                this.SetInitialSize();
                this.totalSize = this.initialSize;
                this.initialSpaceSetAside = true;
            }

            // The folder counter only grows, so patient folder names stay unique even after
            // dicomDirChildrenCount is reset by a span.
            this.runningFolderNameCount++;
            this.dicomDirChildrenCount++;
            string patientHierarchy = "PT" + this.runningFolderNameCount.ToString("000000");

            DirectoryStructureInfo patientDirectory = new DirectoryStructureInfo(patientHierarchy, 0);
            this.patientDirectoryTable[patientInfo] = patientDirectory;
            this.currentPatDir = patientDirectory;
            return this.CreateStudyLevelHierarchy(studyUID, seriesUID, patientDirectory, ref resetFileNumber);
        }

        #region IPatientSplitInformation Members

        /// <summary>
        /// Determines whether the patient split has been done
        /// </summary>
        /// <param name="lastMedia">indicates whether this is the last media</param>
        /// <returns>patient split or not</returns>
        public bool SplitPatientOnMedia(bool lastMedia)
        {
            bool patientSplit = false;
            if (lastMedia)
            {
                patientSplit = this.currentPatientSplit;
            }
            else
            {
                patientSplit = this.currentPatientSplit || this.previousPatientSplit;
            }

            return patientSplit;
        }

        #endregion

        /// <summary>
        /// Event that fires when max media size is reached
        /// </summary>
        public event MediaFullEventHandler MediaFull
        {
            add
            {
                this.mediaFullListeners.Add(value);
            }

            remove
            {
                this.mediaFullListeners.Remove(value);
            }
        }

        /// <summary>
        /// Fires mediaFull event
        /// </summary>
        private void FireMediaFullEvent()
        {
            // Handlers are called in the order they were added, and entries that are not
            // MediaFullEventHandler are skipped.
            for (int i = 0; i < this.mediaFullListeners.Count; i++)
            {
                MediaFullEventHandler mediaFullHandler = this.mediaFullListeners[i] as MediaFullEventHandler;
                if (mediaFullHandler != null)
                {
                    mediaFullHandler(this);
                }
            }
        }

        /// <summary>
        /// Holds the name, the number of children and the size of a folder
        /// </summary>
        private class DirectoryStructureInfo
        {
            /// <summary>
            /// Name of the directory
            /// </summary>
            private string directoryName;

            /// <summary>
            /// Number of child directories
            /// </summary>
            private int childrenCount;

            /// <summary>
            /// Size of the directory in bytes
            /// </summary>
            private long dirSize;

            /// <summary>
            /// Initializes a new instance of the DirectoryStructureInfo class
            /// </summary>
            /// <param name="name">directory name</param>
            /// <param name="count">number of children</param>
            public DirectoryStructureInfo(string name, int count)
            {
                this.directoryName = name;
                this.childrenCount = count;
            }

            /// <summary>
            /// Gets or sets the directory name
            /// </summary>
            public string DirectoryName
            {
                get
                {
                    return this.directoryName;
                }

                set
                {
                    this.directoryName = value;
                }
            }

            /// <summary>
            /// Gets or sets the number of children
            /// </summary>
            public int ChildrenCount
            {
                get
                {
                    return this.childrenCount;
                }

                set
                {
                    this.childrenCount = value;
                }
            }

            /// <summary>
            /// Gets or sets the directory size
            /// </summary>
            public long DirectorySize
            {
                get
                {
                    return this.dirSize;
                }

                set
                {
                    this.dirSize = value;
                }
            }
        }
    }
}
