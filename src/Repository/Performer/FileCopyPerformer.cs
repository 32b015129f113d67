/*
 * Copies a list of additional files onto a writable disc in the target repository, one file per
 * step. InitializeSteps reads the write policy, source directory, file list and target directory
 * from the in-parameters. It lets FileCopyUtils build the file names and their total size,
 * connects to the target repository, and checks that media is present, writable and has room. The
 * completion count is the number of files, so each ExecuteStep copies fileNames[Progress]. On a
 * failed status, ReleaseResources closes the target connection and rethrows the first exception
 * from that close.
 */
#region Using Directives

using System;
using System.Collections;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    /// <summary>
    ///  An implementation of the IPerformer, copies additional files to the target repository
    /// </summary>
    public sealed class FileCopyPerformer : Base.Job.Performer.Performer
    {

        #region Private Members
        // For writing in CD, "/" does not adapt to sub directory path, so "\" is used

        private System.Collections.IList fileNames = new System.Collections.ArrayList();
        /// <summary>
        /// Set from InParameters in InitializeSteps; LoadAndConnectTargetRepository reads the
        /// target repository id from it, so it must be set before that call.
        /// </summary>
        private IDataObject inParam = null;
        /// <summary>
        /// Total byte size of the files, filled by InitializeTransferAdditionalFiles and compared
        /// with the media's free space.
        /// </summary>
        private long additionalFilesSize = 0;
        /// <summary>
        /// Source folder and file list; both must be non-null for AdditionalFilesPresent, and so
        /// for any copy in ExecuteStep.
        /// </summary>
        private string additionalFilesSourceDir = null;
        private string[] additionalFiles = null;
        private string additionalFilesTargetDir = null;
        private IDataRepository targetRepository = null;
        /// <summary>
        /// Opened by LoadAndConnectTargetRepository and used for the media checks and for each
        /// copy; ReleaseResources closes it only on failure.
        /// </summary>
        private IDataRepositoryConnection targetConnection = null;
        private string targetRepositoryIdStr = null;
        private IDataObject targetConfig = null;
        /// <summary>
        /// DICOM home folder; it is set only when the repository implements IDICOMHomeDir, and it
        /// stays null for TransferFile otherwise.
        /// </summary>
        private string targetHomeDir = null;
        private IFileSystem fileSystem = null;
        //we begin with conformant filename Writepolicy
        //confirmed filename option can be overridden by InParameter from Client
        string writePolicy = DicomDataDictionaryTypes.MT_WRITE_POLICY.DoNotOverwrite;
        /// <summary>
        /// Set from the inserted media type during initialization and passed to every copy.
        /// </summary>
        bool writeToCD = false;
        private const char pathSeperator = '\\';
        private const string dicomDirName = "DICOMDIR";
        #endregion // Private Members

        /// <summary>
        /// Constructor for the FileCopyPerformer.
        /// </summary>
        public FileCopyPerformer()
        {
            name = typeof(FileCopyPerformer).Name;
        }

        #region Implementation of HandlingBase

        /// <summary>
        /// <see cref="Zentevik.EvvaVex.Private.Base.Job.Performer.Performer.InitializeSteps"/>
        /// </summary>
        protected override void InitializeSteps()
        {
            // Initialization stops here, without reading anything, when the in-parameters fail
            // verification.
            if (!VerifyInParametersOk())
                return;

            inParam = InParameters;

            try
            {
                // An update of write policy, if given by the client
                // other wise we use conformant as discussed
                string conformantMode = DAIUtil.GetStringValue(inParam, DicomDataDictionaryTypes.DD_OVER_WRITE_POLICY.OVER_WRITE_POLICY);
                // A null policy keeps the default DoNotOverwrite.
                if (conformantMode != null)
                    writePolicy = conformantMode;

                // Get additional file options. These can all be null, but if sourcedir is defined, we expect to have files idetified
                this.additionalFilesSourceDir = DAIUtil.GetStringValue(this.InParameters,
                    DicomDataDictionaryTypes.DD_PERFORMER_ADDITIONAL_FILES_SOURCE_DIR.PERFORMER_ADDITIONAL_FILES_SOURCE_DIR);
                this.additionalFiles = DAIUtil.GetStringArrayValue(this.InParameters,
                    DicomDataDictionaryTypes.DD_PERFORMER_ADDITIONAL_FILES.PERFORMER_ADDITIONAL_FILES);
                this.additionalFilesTargetDir = DAIUtil.GetStringValue(this.InParameters,
                                                DicomDataDictionaryTypes.DD_PERFORMER_ADDITIONAL_FILES_TARGET_DIR.PERFORMER_ADDITIONAL_FILES_TARGET_DIR);

                // Initialize for additinal files transfer				
                FileCopyUtils.InitializeTransferAdditionalFiles(
                    this.additionalFilesSourceDir,
                    this.additionalFiles,
                    out this.fileNames, out this.additionalFilesSize);

                // Must follow the assignment of inParam, which supplies the target repository id.
                LoadAndConnectTargetRepository();

                // The cast throws if the connection does not implement
                // IGetNativeRepositoryConnection, and the catch below logs and rethrows that
                // error.
                IDataRepositoryConnection nativeConnection = ((IGetNativeRepositoryConnection)targetConnection).NativeRepositoryConnection;
                fileSystem = nativeConnection as IFileSystem;
                if (targetRepository is IDICOMHomeDir)
                {
                    targetHomeDir = ((IDICOMHomeDir)targetRepository).DICOMHomeDir;
                }
            }
            catch (Exception ex)
            {
                // Init problems
                Log.LogUserRecoverableError(LogEvent.performer, "Error while initialization of FileCopyPerformer", ex);
                throw;
            }
            //some error handling
            if (fileNames != null && fileNames.Count <= 0)
            {
                // An empty list fails the job; otherwise the completion count equals the file
                // count, which keeps Progress a valid index into fileNames in ExecuteStep.
                Log.LogUserRecoverableError(LogEvent.performer, "No Files in AdditionalFilesArrasy in-parameter.");
                FailExecution(SystemFailureCodes.OBJECT_NOT_TRANSFERRED,
                            SystemFailureCodes.INTERNAL_ERROR);
            }
            else
            {
                // We are using the steps array to indicate the number of additional files actually
                this.SetCompletion(this.fileNames.Count);
            }
            writeToCD = FileCopyUtils.InsertedMediaIsCD(targetConnection);

            // The media checks run after the file-count check whatever its result, in this order:
            // presence, writability, then space.
            if (!FileCopyUtils.IsMediaPresent(targetConnection))
            {
                Log.LogUserRecoverableError(LogEvent.performer, "No media present in the drive");
                FailExecution(SystemFailureCodes.NO_MEDIA);
            }

            if (!FileCopyUtils.IsWritableMedia(targetConnection))
            {
                Log.LogUserRecoverableError(LogEvent.performer, "Inserted Media is not a writable disc");
                FailExecution(SystemFailureCodes.MEDIA_TYPE_NOT_SUPPORTED);
            }

            // Free space equal to the required size also fails; for example, 500 bytes needed with
            // 500 bytes free fails.
            if (this.additionalFilesSize >= FileCopyUtils.FreeSpace(targetConnection))
            {
                Log.LogUserRecoverableError(LogEvent.performer, "No Enough Free space to complete the job. Required free space on media is " + this.additionalFilesSize.ToString() + "Bytes");
                FailExecution(SystemFailureCodes.NOT_ENOUGH_SPACE);
            }
        }

        /// <summary>
        /// <see cref="Zentevik.EvvaVex.Private.Base.Job.Performer.Performer.ExecuteStep"/>
        /// </summary>
        protected override void ExecuteStep()
        {
            // Progress, the index of the current step, picks the file; the home folder, write
            // policy and CD flag are the same for every file.
            if (AdditionalFilesPresent)
            {
                FileCopyUtils.TransferFile(
                    targetConnection,
                    targetHomeDir,
                    additionalFilesSourceDir,
                    additionalFilesTargetDir,
                    writePolicy,
                    (string)fileNames[Progress],
                    writeToCD);
            }
        }

        /// <summary>
        /// <see cref="Zentevik.EvvaVex.Private.Base.Job.Performer.Performer.ReleaseResources"/>
        /// </summary>
        protected override void ReleaseResources(int newStatus)
        {
            // Base release runs first; the connection is closed here only for a Failed status.
            base.ReleaseResources(newStatus);

            if (targetConnection != null && newStatus == ExecutionStatus.Failed)
            {
                FailException transferFailed = null;

                try
                {
                    // Exceptions from closing are logged with a stack trace when the performer log
                    // is on. The first one is kept, turned into a FailException by LogException if
                    // needed, and thrown after the references are cleared.
                    targetConnection.CloseRepositoryConnection();
                }
                catch (FailException failException)
                {
                    if (LogEvent.performer.IsOn)
                        Log.LogStackTrace(LogEvent.performer, failException);

                    // get first exception
                    if (transferFailed == null)
                        transferFailed = failException;
                }
                catch (Exception exception)
                {
                    if (LogEvent.performer.IsOn)
                        Log.LogStackTrace(LogEvent.performer, exception);

                    if (transferFailed == null)
                        transferFailed = LogException("Exception caught: " + exception.GetType().FullName, exception, transferFailed);
                }

                targetRepository = null;
                targetConfig = null;
                GarbageCollector.SuggestGC();

                if (transferFailed != null)
                    throw transferFailed;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Indicates whether there are additional files or not
        /// </summary>
        public bool AdditionalFilesPresent
        {
            get
            {
                // Both the source folder and the file list must be given; the target folder may be
                // null.
                if (this.additionalFilesSourceDir != null && this.additionalFiles != null)
                    return true;

                return false;
            }
        }

        #endregion // Public Properties

        #region Protected Methods

        // Load and connect to the target repository
        /// <summary>
        /// <para>Load the target repository.</para>
        /// <para>Once target repository is loaded it connects to the target repository.</para>
        /// </summary>
        public void LoadAndConnectTargetRepository()
        {
            // Reads the repository id from inParam, creates the repository through the factory,
            // and keeps its configuration when it implements IConfiguration before connecting; the
            // connection is stored for the media checks and copies.
            targetRepositoryIdStr = DAIUtil.GetStringValue(
                                                inParam, DicomDataDictionaryTypes.DD_TARGET_REPOSITORY_ID.TARGET_REPOSITORY_ID);
            targetRepository = Factory.CreateIDataRepository(targetRepositoryIdStr);
            if (targetRepository is IConfiguration)
                targetConfig = ((IConfiguration)targetRepository).ConfigurationData;
            targetConnection = targetRepository.ConnectToRepository();
        }

        /// <summary>
        /// Logs the message, then returns fe unchanged if it is already set; otherwise it returns
        /// any itself when that is a FailException, or a new FailException that wraps it and is
        /// named by its type.
        /// </summary>
        private static FailException LogException(string msg, Exception any, FailException fe)
        {
            Log.LogUserRecoverableError(LogEvent.imageTransfer, msg, any);
            if (fe == null)
            {
                if (any is FailException)
                    fe = (FailException)any;
                else
                    fe = new FailException(any.GetType().FullName, any);
            }

            return fe;
        }
        #endregion
    }
}
