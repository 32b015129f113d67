/*
 * Runs a media export through two child performers: an ExportToVR composer that writes the export
 * into store directories of a virtual repository, and a BurnMedia burner that writes those
 * directories to removable media. When a composition spans several media, the burner runs once per
 * disc. InitializeSteps checks the target repository and medium type, prepares and empties two
 * stores, and builds the composer. ExecuteStep starts the composer and waits on this object's
 * monitor, which child events, a tray polling thread and Destroy pulse. Child progress,
 * sub-status, hang state and cookie text are mirrored here so Resume can reach a hanging child,
 * and ReleaseResources audits, annotates sources and empties the stores.
 */
#region namespaces

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;


using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;
using Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl;

using Zentevik.EvvaVex.Public.Services.Foundation.Access;
using Zentevik.EvvaVex.Public.Exceptions;
using Brokering = Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using ISet = Zentevik.EvvaVex.Private.Base.Utilities.Collections.ISet;

    /// <summary>
    /// This performer is also an ISubtaskProgressEvent source and an IResume target. Burner subtask
    /// events are passed on to its own subscribers, and Resume calls are forwarded to whichever
    /// child hangs.
    /// </summary>
    public class ExportMediaPerformer : Private.Base.Job.Performer.Performer, IResume, ISubtaskProgressEvent
    {
        #region enums

        /// <summary>
        /// Phase of this performer. ExecuteAbort and CancelRequest use it to pick which child gets
        /// the request. Idle is the zero value the field starts with, and in Idle or Failed neither
        /// child is told.
        /// </summary>
        public enum PerformerState : int
        {
            Idle = 0,
            Composing,
            Burning,
            Failed
        }

        #endregion

        #region consts

        private const int maxMediumLabelSize = 16;

        /// <summary>
        /// Label used when the in-parameters carry no BURNMEDIALABEL. InitializeSteps still cuts it
        /// to 13 characters.
        /// </summary>
        private const string defaultMediumLabel = "DORLELIOVolume";

        #endregion

        #region fields

        /// <summary>
        /// Set to Composing before the composer starts and to Burning inside StartBurnPerformer. It
        /// goes back to Composing after a successful burn releases a hanging composer, and to
        /// Failed on each failure path.
        /// </summary>
        private PerformerState currentPerformerState;

        /// <summary>
        /// Created in InitializeSteps unless already set, used to make both children, and cleared
        /// in ReleaseResources.
        /// </summary>
        private IPerformerFactory performerFactory;

        private IPerformer exportToVRPerformer;

        private IPerformer burnMediaPerformer;

        /// <summary>
        /// Removable media repository read from TARGETREPOSITORY. Its virtual repository, stores,
        /// drive id and services are all looked up from this id.
        /// </summary>
        private string targetMediaRepositoryId;

        protected bool initFailed;

        private string managementDir;

        /// <summary>
        /// True only when the in-parameters ask for ADDDERIVED. Only then does AnnotateSource work
        /// through the management directory's annotation files.
        /// </summary>
        private bool annotateSource;

        /// <summary>
        /// Half of the composer's progress gain since prevUserProgress. The burn handler multiplies
        /// burn progress by it, so a burn adds at most 0.9 of that share.
        /// </summary>
        private float exporToVrWeightage;

        /// <summary>
        /// Base progress for the current phase. It holds the raw composer value when composing
        /// resumes after a burn, and this performer's UserProgress when a burn's first progress
        /// arrives.
        /// </summary>
        private float prevUserProgress;

        private float weightage;

        /// <summary>
        /// True while composer progress drives UserProgress, false while a burn does. Each handler
        /// flips it on its first event, so the base is taken once per phase.
        /// </summary>
        private bool prevUserProgressToggle = true;

        /// <summary>
        /// Set when the burner reports the Rewriting sub-status, and reset when a new burn's first
        /// progress arrives. While set, the burn weight is 0.1 instead of 0.9.
        /// </summary>
        private bool reWrite;

        /// <summary>
        /// Count of discs given a numbered label. It stays 0 for a single-disc export.
        /// </summary>
        private int mediaSpannedNumber;

        private string basicMediumLabel;

        private string storageId;

        private string overflowStorageId;

        private IStoreService storeService;

        private IMediaService mediaService;

        private string storagePath;

        private string overflowStoragePath;

        /// <summary>
        /// True while a burn may run. It is cleared by the tray thread on a media service error or
        /// by Destroy, which ends both the tray poll and the burn wait; the burn is then cancelled.
        /// </summary>
        private bool threadWatch;

        /// <summary>
        /// Drive of the target repository, polled by CheckQStoreServiceStatus.
        /// </summary>
        private string driveId;

        private IDataObject[] auditRecords;

        /// <summary>
        /// Status of the last finished burn. ReleaseResources reads it to mark audit events Failed
        /// after a cancelled burn.
        /// </summary>
        private PerformerStatus burnPerfStatus;

        /// <summary>
        /// Set under the lock once the composer reports any status other than Running. A wait in
        /// ExecuteStep entered after that pulse is then skipped.
        /// </summary>
        private bool composerEnded;

        /// <summary>
        /// Cookie text stored while a burner runs. The next two are stored while composing and
        /// while a burn hangs.
        /// </summary>
        private readonly string burnPerformerCookieData = "Writing";

        private readonly string exportToVRPerformerCookieData = "Composing";

        private readonly string hangingCookieData = "Hanging";
        #endregion

        #region constructors

        public ExportMediaPerformer()
        {
            name = "ExportMediaPerformer";
        }
        #endregion

        #region Performer abstract methods implementation

        /// <summary>
        /// Prepares the job before ExecuteStep: it reads and shortens the label, looks up the
        /// drive, records the medium type in OutParameters and builds the composer. A failed
        /// VerifyInParametersOk returns with nothing prepared. An unregistered target repository,
        /// or any exception from these steps, is passed to FailExecution.
        /// </summary>
        protected override void InitializeSteps()
        {
            initFailed = false;

            if(LogEvent.performer.isOn)
            {
                Log.LogInfoAlways(LogEvent.unknown, "ExportMediaPerformer::InitializeStep");
            }

            if(!VerifyInParametersOk())
            {
                return;
            }

            // The third argument is the label used when BURNMEDIALABEL is missing.
            string mediumDirectoryName = DAIUtil.GetStringValue(InParameters, DataDictionaryTags.BURNMEDIALABEL, defaultMediumLabel);

            const int MaxLabelLength = 13;
            // Labels longer than 13 characters are cut. The default DORLELIOVolume has 14, so the
            // base becomes DORLELIOVolum_ and a numbered disc is labelled DORLELIOVolum_1.
            if(mediumDirectoryName.Length > MaxLabelLength)
            {
                mediumDirectoryName = mediumDirectoryName.Substring(0, MaxLabelLength);
            }
            basicMediumLabel = mediumDirectoryName + "_";

            // A factory that is already set is kept and reused.
            if(performerFactory == null)
            {
                performerFactory = (IPerformerFactory) Brokering.Factory.CreateInstance("PerformerFactory");
            }

            try
            {
                targetMediaRepositoryId = DAIUtil.GetStringValue(InParameters, DataDictionaryTags.TARGETREPOSITORY);

                if(!QStoreServiceUtilities.IsRegistered(targetMediaRepositoryId))
                {
                    string message = "Target repository is not registerd with Removable Media Service";
                    Log.LogUserRecoverableError(LogEvent.performer, message);
                    throw new Exception(message);
                }

                // The drive id is needed later by the tray polling thread.
                driveId = QStoreServiceUtilities.GetDriveId(targetMediaRepositoryId);
                // Called with InParameters, so either branch of CopyMediaToWriteToOutParams reads
                // MEDIUMTOWRITE from this job's own in-parameters here.
                CopyMediaToWriteToOutParams(InParameters);
                InitializeExportToVR();
                // Completion is set only after every step above succeeded; an exception skips it.
                SetCompletion(1);
            }
            catch (Exception ex)
            {
                FailExecution(ex);
            }
        }

        /// <summary>
        /// Checks the requested medium against the removable media service's write restriction for
        /// the repository, and throws IOException on a mismatch. With restriction None, only CD or
        /// DVD in any case is accepted. Otherwise the request must equal the restriction ignoring
        /// case, so restriction CD with request dvd throws, while restriction DVD with request dvd
        /// passes. When no request value comes back, the restriction is written into InParameters
        /// as the medium to write.
        /// </summary>
        private void EvaluateMediumToWrite(string repositoryId)
        {
            IMediaManagementService removableManagementService = (IMediaManagementService) ServiceCreation.GetService(GetType().Name, "RemovableMediaService");

            string configuredMediumType = removableManagementService.GetWriteMediaRestriction(repositoryId);
            string requestedMediumType = DAIUtil.GetStringValue(InParameters, DataDictionaryTags.MEDIUMTOWRITE, "DVD");

            if(!String.IsNullOrEmpty(configuredMediumType) && configuredMediumType.Equals("None", StringComparison.InvariantCultureIgnoreCase))
            {
                // NONE is configured
                if(requestedMediumType == null)
                {
                    throw new IOException("MediumToWrite is not present in the inParam");
                }
                if(!(requestedMediumType.Equals("CD", StringComparison.InvariantCultureIgnoreCase) ||
                   requestedMediumType.Equals("DVD", StringComparison.InvariantCultureIgnoreCase)))
                {
                    IOException ex = new IOException(
                        "Media mismatch. Configured value is " +
                        configuredMediumType + ". Request media to burn is " + requestedMediumType);
                    throw ex;
                }
            }
            else
            {
                if(requestedMediumType == null)
                {
                    // MediumToWrite is null
                    DAIUtil.SetStringValue(InParameters, DataDictionaryTags.MEDIUMTOWRITE, configuredMediumType);
                }
                else
                {
                    // MediumToWrite is not null
                    if(!requestedMediumType.Equals(configuredMediumType, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IOException ex = new IOException(
                            "Media mismatch. Configured value is " + configuredMediumType + ". Request media to burn is " + requestedMediumType);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the composer child. It fixes the medium type, gets or makes the two stores for
        /// the current user and empties their directories. It then gives the composer a copy of the
        /// in-parameters retargeted to the virtual repository. Store failures set a sub-status for
        /// the UI and call FailExecution.
        /// </summary>
        private void InitializeExportToVR()
        {
            // Composing is set before any store work, so a failure below replaces it with its own
            // sub-status code.
            SetSubStatusCode((int)ProgressIndicationMessages.Composing);
            StartHanging();
            StopHanging();

            ConfigurationAccessLayer configAccess = Brokering.Factory.ConfigurationAccessLayer;
            // Runs before the parameters are copied because it can write MEDIUMTOWRITE into
            // InParameters, which the composer's copy below then carries.
            EvaluateMediumToWrite(targetMediaRepositoryId);
            string storageAcess = QStoreServiceUtilities.GetStorageId(targetMediaRepositoryId);
            string oflowStorageAcess = QStoreServiceUtilities.GetOverFlowStorageId(targetMediaRepositoryId);

            mediaService = QStoreServiceUtilities.GetMediaService(targetMediaRepositoryId);
            storeService = QStoreServiceUtilities.GetStoreService(targetMediaRepositoryId);

            String[] existingStoreId;
            try
            {
                // Stores are looked up by access name and process user. The first existing id is
                // reused; otherwise a new store is created.
                existingStoreId = storeService.GetStoreIDs(storageAcess, Environment.UserName);
                if(existingStoreId != null && existingStoreId.Length > 0)
                {
                    storageId = existingStoreId[0];
                }
                else
                {
                    storageId = storeService.CreateStore(storageAcess, Environment.UserName);
                }

                storagePath = storeService.GetStoreInfo(storageId).AccessPath;
                // Emptied before composing so that files from an earlier export neither end up in
                // this one nor pass the DICOMDIR check in ExecuteStep.
                ClearDirectory(storagePath);
                existingStoreId = storeService.GetStoreIDs(oflowStorageAcess, Environment.UserName);
                if(existingStoreId != null && existingStoreId.Length > 0)
                {
                    overflowStorageId = existingStoreId[0];
                }
                else
                {
                    overflowStorageId = storeService.CreateStore(oflowStorageAcess, Environment.UserName);
                }

                overflowStoragePath = storeService.GetStoreInfo(overflowStorageId).AccessPath;
                ClearDirectory(overflowStoragePath);
            }
            catch(StoreAlreadyExistsException ex)
            {
                // A store that already exists maps to the ExportInProgress sub-status, which is
                // also passed as the failure code.
                Log.LogFailed(LogEvent.performer, "Store already present. Reason:" + ex.Message);
                SetSubStatusCode((int)MessageBoxSubStatusCode.ExportInProgress);
                FailExecution((int)MessageBoxSubStatusCode.ExportInProgress);
            }
            catch(SecurityException ex)
            {
                Log.LogFailed(LogEvent.performer, "Caught security exception Reason:" + ex.Message);
                //conveying to UI that once another user completes the operation then try once again.
                SetSubStatusCode((int)MessageBoxSubStatusCode.RemovableMediaInUse);
                FailExecution(ex);
            }
            catch(Exception e)
            {
                // Only the exception's type name is logged.
                Log.LogFailed(LogEvent.performer, "Failed to create stores: " + e.GetType().FullName);
                SetSubStatusCode((int)MessageBoxSubStatusCode.InternalError);
                FailExecution(e);
            }

            // Create new input param for Exportvr.
            IDataObject param = DataItemsFactoryUtil.CopyDataObject(InParameters, null, null);
            ((IPkgDataObject)param).Type = "ExportToVRInParams";

            // Add the Virtual Repository id to the InParam to be used by ExportToVR.
            string virtualRepositoryId = QStoreServiceUtilities.GetVirtualRepositoryId(targetMediaRepositoryId);
            // The composer writes into the virtual repository rather than the removable one.
            // StartBurnPerformer later passes both ids to the burner.
            DAIUtil.SetStringValue(param, DataDictionaryTags.TARGETREPOSITORY, virtualRepositoryId);

            annotateSource = false;
            bool addDerived = false;
            // ADDDERIVED in the copied parameters decides both the management directory cleanup
            // and the later source annotation.
            DAIUtil.GetInt32Value(param, DataDictionaryTags.ADDDERIVED, ref addDerived);

            // Decompressed cache cleanup check required only if the caller is burning media.
            if(addDerived)
            {
                annotateSource = true;
                IDataObject repositoryDefine = configAccess.GetRepositoryDefinition(virtualRepositoryId);
                managementDir = DAIUtil.GetStringValue(repositoryDefine, DataDictionaryTags.MANAGEMENT_DIR);
                // Emptied here so the annotation files read in ReleaseResources come only from
                // this export.
                ClearDirectory(managementDir);
            }

            // The composer gets its start values here but is only started in ExecuteStep.
            exportToVRPerformer = performerFactory.CreatePerformerOfType("ExportToVR");
            exportToVRPerformer.SetStartValues(param, 0, PerformerRunMode.Normal);
        }

        /// <summary>
        /// Starts the composer and then loops. Each pass waits until the composer has ended or
        /// hangs ready for a burn. It burns one disc when composing succeeded or hangs with no
        /// abort or cancel; otherwise it records the failure and stops. Handlers are attached
        /// before Start so early events reach this performer, and detached after the loop.
        /// </summary>
        protected override void ExecuteStep()
        {
            if(LogEvent.performer.isOn)
            {
                Log.LogInfoAlways(LogEvent.unknown, "ExportMediaPerformer::ExecuteStep");
            }

            if(exportToVRPerformer != null)
            {
                exportToVRPerformer.PerformerChanged += OnExportToVRPerformerChanged;
                exportToVRPerformer.UserProgressChanged += OnExportToVRPerformerUserProgress;
                // State and cookie are set before Start so an abort or cancel during composing
                // already reaches the composer.
                currentPerformerState = PerformerState.Composing;
                SetCookieData(exportToVRPerformerCookieData);
                exportToVRPerformer.Start();
            }

            // A disc burned while composing hangs: the composer may end during that burn, its last disc is then still to burn.
            bool spannedDiscBurned = false;
            do
            {
                if(exportToVRPerformer != null)
                {
                    // The burn wait and the tray thread use this same monitor, and every PulseAll
                    // wakes all of them. A wake-up here is therefore followed by the status checks
                    // below rather than taken as a result.
                    lock(this)
                    {
                        try
                        {
                            // Woken by OnExportToVRPerformerChanged only when
                            // CanComposeTriggerBurn allows it, or by the tray watch thread or
                            // Destroy, so waking here does not by itself mean composing has
                            // finished. A composer that ended, or hangs ready to burn, before this wait pulsed already.
                            if(!composerEnded && !(exportToVRPerformer.IsHanging && CanComposeTriggerBurn()))
                            Monitor.Wait(this);
                        }
                        catch(ThreadInterruptedException)
                        {
                        }
                    }
                }

                    // Clears the composer's mirrored sub-status before deciding; a burn below sets
                    // its own.
                    RemoveSubStatusCodeAttribute();

                    // A burn starts when the composer succeeded, or hangs without a Cancelled
                    // status and without abort or cancel flags. A Cancelled composer always takes
                    // the failure path.
                    if(exportToVRPerformer.Status != PerformerStatus.Cancelled
                       && ((exportToVRPerformer.Status == PerformerStatus.Success) || (exportToVRPerformer.IsHanging)))
                    {
                        if(!exportToVRPerformer.AbortFlag && !exportToVRPerformer.CancelFlag)
                        {
                            StartHanging();
                            StopHanging();
                            // Read before the burn, because a successful burn clears the
                            // composer's hang.
                            spannedDiscBurned = exportToVRPerformer.IsHanging;
                            StartBurnPerformer();
                            // The loop condition ends the loop only once composing reports Success
                            // or Cancelled, so a compose that hangs across several media burns one
                            // disc per pass (and one more pass after a spanned disc, for the last one).
                            continue;
                        }
                    }

                    // Composing was either cancelled or failed
                    spannedDiscBurned = false;
                    currentPerformerState = PerformerState.Failed;
                    IDataObject exportToVROutParam = exportToVRPerformer.OutParameters;

                    bool outPutFilesArePresent = false;
                    int statusCode = DAIUtil.GetInt32Value(exportToVROutParam, DataDictionaryTags.STATUS);

                    // Only a partial status (EPartial) counts as burnable output, and only if the
                    // primary store directory holds a file named DICOMDIR. The match is on the
                    // full path built with a backslash separator.
                    if(statusCode == (int)StatusCodes.EPartial)
                    {
                        if(storagePath != null && Directory.Exists(storagePath))
                        {
                            string[] filesInOutput = Directory.GetFiles(storagePath);
                            if(filesInOutput != null && filesInOutput.Length > 0 &&
                               filesInOutput.Contains(storagePath + "\\DICOMDIR"))
                            {
                                outPutFilesArePresent = true;
                            }
                        }
                    }

                    // Even export fail or cancelled, some media images gets created, so take precaution before we move on
                    if(outPutFilesArePresent)
                    {
                        StartHanging();
                        StopHanging();

                        // The partial output is burned first. FailExecution then still reports the
                        // compose status, so the job fails even if this burn succeeds.
                        StartBurnPerformer();
                        RemoveSubStatusCodeAttribute();
                        FailExecution(statusCode);
                    }
                    else
                    {
                        // The composer's COMPREASON is passed on together with its status.
                        int compReason = DAIUtil.GetInt32Value(exportToVROutParam, DataDictionaryTags.COMPREASON);
                        FailExecution(statusCode, compReason);
                    }
                    // The job has failed: no further pass waits for a composer that has ended.
                    break;
            }
            while(exportToVRPerformer != null && (spannedDiscBurned || ((exportToVRPerformer.Status != PerformerStatus.Success) && (exportToVRPerformer.Status != PerformerStatus.Cancelled))));

            // Detaches only while the composer is still held; Destroy detaches and clears it on
            // its own.
            if (exportToVRPerformer != null)
            {
                exportToVRPerformer.PerformerChanged -= OnExportToVRPerformerChanged;
                exportToVRPerformer.UserProgressChanged -= OnExportToVRPerformerUserProgress;
            }
        }

        /// <summary>
        /// Maps composer progress into UserProgress at half rate above the current base. On the
        /// first event after a burn, the base becomes the raw composer value. Example: base 0 and
        /// composer 0.6 give weightage 0.3 and progress 0.3. After a burn, composer 0.4 resets the
        /// base to 0.4 and shows 0.4 with weightage 0. Values above 0.98 are not shown, leaving the
        /// final 1 to ReleaseResources.
        /// </summary>
        private void OnExportToVRPerformerUserProgress(object source, float value)
        {
            if(!prevUserProgressToggle)
            {
                prevUserProgress = value;
                prevUserProgressToggle = true;
            }

            exporToVrWeightage = (value - prevUserProgress) * 0.5f;
            float userProgress = prevUserProgress + (1 * exporToVrWeightage);

            if(LogEvent.userProgress.isOn)
            {
                Log.LogInfo(LogEvent.userProgress, "VR Performer progress : " + value + ". Calculated progress in ExportMedia : " + userProgress);
            }

            if(userProgress <= 0.98f)
            {
                UserProgress = userProgress;
            }
        }

        /// <summary>
        /// Adds burn progress on top of the progress reached when the burn began. It is scaled by
        /// the composer's last weightage and by 0.9, or 0.1 while rewriting. Example: composing
        /// ended at composer value 1 from base 0, giving UserProgress 0.5 and weightage 0.5. Burn
        /// 0.5 then gives 0.5 + 0.5*0.5*0.9 = 0.725 and burn 1 gives 0.95; burn 1 while rewriting
        /// gives 0.55.
        /// </summary>
        private void OnBurnMediaPerformerUserProgress(object source, float value)
        {
            if(prevUserProgressToggle)
            {
                prevUserProgress = UserProgress;
                prevUserProgressToggle = false;
                reWrite = false;
            }

            // If re-write is true assign weightage 0.1, otherwise the weightage should be 0.9.
            if(!reWrite)
            {
                weightage = 0.9f;
            }
            else
            {
                weightage = 0.1f;
            }

            float userProgress = prevUserProgress + (exporToVrWeightage * value * weightage);

            if(LogEvent.userProgress.isOn)
            {
                Log.LogInfo(LogEvent.userProgress, "Burn Performer progress : " + value + ". Calculated progress in ExportMedia : " + userProgress);
            }

            if(userProgress <= 0.98f)
            {
                UserProgress = userProgress;
            }
        }

        /// <summary>
        /// Fails the job with status 2 and UnableToComposeInternal unless HIDDENVR equals "true"
        /// ignoring case. A missing value also fails, since a null string compares unequal.
        /// </summary>
        private void EvaluateVirtualRepository(IDataObject virtualRepositoryConfig)
        {
            string hiddenVrAttr = DAIUtil.GetStringValue(virtualRepositoryConfig, DataDictionaryTags.HIDDENVR);

            if(String.Compare(hiddenVrAttr, "true", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                Log.LogWarning(LogEvent.performer, "Virtual Repository is not configured as Hidden VR");
                FailExecution(2, (int)MessageBoxSubStatusCode.UnableToComposeInternal);
            }
        }

        /// <summary>
        /// Runs one burn to its end on the calling thread. It builds the burner's parameters from
        /// the job's in-parameters, starts the burner, and blocks on the monitor until the burner
        /// leaves Running or the tray watch stops. On success the staging store is emptied and a
        /// hanging composer is released to compose the next disc. Otherwise a hanging composer is
        /// aborted and the job fails with the burn's status and reason. The burner is destroyed
        /// either way.
        /// </summary>
        private void StartBurnPerformer()
        {
            // A new burner is made for each disc.
            burnMediaPerformer = performerFactory.CreatePerformerOfType("BurnMedia");

            // Create new input param for Burn media
            IDataObject burnParam = DataItemsFactoryUtil.CopyDataObject(InParameters, null, null);
            ((IPkgDataObject)burnParam).Type = "BurnMediaInParam";
            // Unlike the composer, the burner targets the removable repository.
            DAIUtil.SetStringValue(burnParam, DataDictionaryTags.TARGETREPOSITORY, targetMediaRepositoryId);

            // This is necessary to delete the Virtual Repository incase of hanging scenarios
            string virtualRepositoryId = QStoreServiceUtilities.GetVirtualRepositoryId(targetMediaRepositoryId);
            DAIUtil.SetStringValue(burnParam, DataDictionaryTags.VIRTUALREPOSITORYID, virtualRepositoryId);

            // The first disc keeps the caller's label unless composing is already spanning; from
            // then on each disc gets basicMediumLabel plus a running number, for example
            // DORLELIOVolume_1, DORLELIOVolume_2.
            if(mediaSpannedNumber > 0 || exportToVRPerformer.IsHanging)
            {
                // Incremented before use, so the first numbered disc gets 1.
                mediaSpannedNumber++;
                DAIUtil.SetStringValue(burnParam, DataDictionaryTags.BURNMEDIALABEL, basicMediumLabel + mediaSpannedNumber.ToString());
            }

            burnMediaPerformer.SetStartValues(burnParam, 0, PerformerRunMode.Normal);
            currentPerformerState = PerformerState.Burning;
            SetCookieData(burnPerformerCookieData);
            // State, cookie and handlers are set before Start, so an abort or cancel and the
            // burner's first events all reach this performer.
            burnMediaPerformer.PerformerChanged += OnBurnMediaPerformerChanged;
            burnMediaPerformer.UserProgressChanged += OnBurnMediaPerformerUserProgress;
            ((ISubtaskProgressEvent)burnMediaPerformer).SubtaskProgressChanged += OnSubTaskProgressEventHandler;

            threadWatch = true;
            // The tray watch thread runs only for drives that are not external.
            if(!QStoreServiceUtilities.IsExternalDrive(targetMediaRepositoryId))
            {
                var threadStart = new ThreadStart(CheckQStoreServiceStatus);
                var thread = ThreadUtil.CreateThread(threadStart);
                ThreadUtil.StartThread(thread);
            }

            burnMediaPerformer.Start();

            // Released by OnBurnMediaPerformerChanged when the burn ends, by the tray watch
            // thread on error, or by Destroy. (A burn that ended before this wait pulsed already; a pulse of the composer goes by.)
            lock(this)
            {
                try
                {
                    // Loops because a pulse from the composer or the tray thread also wakes this
                    // wait. It ends only when the burner leaves Running or threadWatch is cleared.
                    while(threadWatch && burnMediaPerformer.Status == PerformerStatus.Running)
                    Monitor.Wait(this);
                }
                catch(ThreadInterruptedException)
                {
                }
            }

            burnMediaPerformer.PerformerChanged -= OnBurnMediaPerformerChanged;

            burnMediaPerformer.UserProgressChanged -= OnBurnMediaPerformerUserProgress;
            ((ISubtaskProgressEvent)burnMediaPerformer).SubtaskProgressChanged -= OnSubTaskProgressEventHandler;
            // A cleared threadWatch means the wait ended through a media service error or Destroy,
            // so the burner is cancelled before its status is read.
            if(!threadWatch)
            {
                burnMediaPerformer.CancelRequest();
            }
            // Saved for ReleaseResources, which runs after this burner is destroyed.
            burnPerfStatus = burnMediaPerformer.Status;

            if(burnPerfStatus == PerformerStatus.Success)
            {
                IDataObject burnOutParam = burnMediaPerformer.OutParameters;
                // On success the burn's SUBSTATUS is mirrored, not its STATUS.
                int statusCode = DAIUtil.GetInt32Value(burnOutParam, DataDictionaryTags.SUBSTATUS);
                SetSubStatusCode(statusCode);
                // Emptied so the next spanned disc is composed into an empty store.
                ClearDirectory(storagePath);

                // Burn might be success but we are hanging too :)
                if(exportToVRPerformer != null && exportToVRPerformer.IsHanging)
                {
                    ((ITransferPerformer)exportToVRPerformer).SetHanging(false);
                    // SetHanging(false) above lets the composer go on to the next disc. The state
                    // returns to Composing so abort and cancel reach the composer again.
                    currentPerformerState = PerformerState.Composing;
                }
            }
            else
            {
                currentPerformerState = PerformerState.Failed;
                if(exportToVRPerformer != null && exportToVRPerformer.IsHanging)
                {
                    // A composer still hanging for media is aborted, since no burn will follow for
                    // it.
                    exportToVRPerformer.AbortRequest();
                }

                IDataObject burnOutParam = burnMediaPerformer.OutParameters;
                int statusCode = DAIUtil.GetInt32Value(burnOutParam, DataDictionaryTags.STATUS);
                int cpStatus = DAIUtil.GetInt32Value(burnOutParam, DataDictionaryTags.COMPREASON);
                FailExecution(statusCode, cpStatus);
            }

            burnMediaPerformer.Destroy();
            burnMediaPerformer = null;
        }

        /// <summary>
        /// Stores the text as a CookieData object under DOCOMPLETIONDETAILS in OutParameters,
        /// creating OutParameters if it is absent. It then fires the progress event so listeners
        /// see the new phase.
        /// </summary>
        private void SetCookieData(string data)
        {
            IDataObject outParamObject = OutParameters;

            if(outParamObject == null)
            {
                outParamObject = DataItemsFactoryUtil.CreateIDataObject();
                outParamObject.Init(null);
            }
            IDataObject cookieData = DataItemsFactoryUtil.CreateDataObject("CookieData", null, null);
            DAIUtil.SetStringValue(cookieData, DataDictionaryTags.INSIGHTPACSCOOKIEDATA, data);
            DAIUtil.SetDataObjectValue(outParamObject, DataDictionaryTags.DOCOMPLETIONDETAILS, cookieData);
            OutParameters = outParamObject;
            FirePerformerProgressChangedEvent();
        }

        /// <summary>
        /// Removes the cookie if present; the progress event fires even when there was none.
        /// </summary>
        private void RemoveCookieData()
        {
            IDataObject outParamObject = OutParameters;
            if(outParamObject != null && outParamObject.HasAttribute(DataDictionaryTags.DOCOMPLETIONDETAILS))
            {
                outParamObject.RemoveTag(DataDictionaryTags.DOCOMPLETIONDETAILS);
                OutParameters = outParamObject;
            }
            FirePerformerProgressChangedEvent();
        }

        public void OnBurnMediaPerformerChanged(IPerformer thePerformer, PerformerStatus status, bool hanging)
        {
            // Only final states (Success, Cancelled or Failure) release the waiting burn thread. A hang or
            // progress change keeps it waiting and is only passed on as a hang or a sub-status.
            if(status != PerformerStatus.Running)
            {
                lock(this)
                {
                    Monitor.PulseAll(this);
                }
            }

            // A burner hang is mirrored up: its sub-status is copied and this performer hangs too,
            // so Resume can find the burner.
            if(hanging)
            {
                CopySubStatusCode(burnMediaPerformer.OutParameters);
                SetCookieData(hangingCookieData);
                StartHanging();
            }
            else
            {
                SetCookieData(burnPerformerCookieData);
                int subStatusCode = GetSubStatusCode(burnMediaPerformer.OutParameters);

                // Rewriting makes the burn progress handler use weight 0.1.
                if(subStatusCode == (int)ProgressIndicationMessages.Rewriting)
                {
                    reWrite = true;
                }

                // Any status other than Success, Running included, clears the mirrored sub-status.
                if(status != PerformerStatus.Success)
                {
                    RemoveSubStatusCodeAttribute();
                }

                StopHanging();
            }
        }

        /// <summary>
        /// Composer status handler. It mirrors the composer's sub-status, hang reason, cancel
        /// reason or chosen medium into this performer, then pulses the waiting ExecuteStep.
        /// </summary>
        public void OnExportToVRPerformerChanged(IPerformer thePerformer, PerformerStatus status, bool hanging)
        {
            CopySubStatusCode(exportToVRPerformer.OutParameters);
            if(hanging)
            {
                // Check for hanging reason
                if(GetSubStatusCode(exportToVRPerformer.OutParameters) == (int) ProgressIndicationMessages.MediaInsertionPrompt)
                {
                    // A media prompt also passes on NUMVOLS so the user sees how many media are
                    // needed.
                    CopyNumberOfRequiredMedia(exportToVRPerformer.OutParameters);
                    StartHanging();
                }
                else if(GetSubStatusCode(exportToVRPerformer.OutParameters) == (int) ProgressIndicationMessages.IsCompleted)
                {
                    StartHanging(); // Hanging to continue Burning
                }
            }
            else if(status == PerformerStatus.Cancelled)
            {
                // The reason is taken from CANCELED, or else from SGCANCELED, and stored under the
                // tag it came from. With neither set, nothing is copied.
                uint cancelReasonAttr = DataDictionaryTags.CANCELED;
                string cancelReason = null;
                cancelReason = DAIUtil.GetStringValue(exportToVRPerformer.OutParameters, cancelReasonAttr);
                if(String.IsNullOrEmpty(cancelReason))
                {
                    cancelReasonAttr = DataDictionaryTags.SGCANCELED;
                    cancelReason = DAIUtil.GetStringValue(exportToVRPerformer.OutParameters, cancelReasonAttr);
                }
                if(!String.IsNullOrEmpty(cancelReason))
                {
                    IDataObject outParamObject = OutParameters;
                    if(outParamObject == null)
                    {
                        outParamObject = DataItemsFactoryUtil.CreateIDataObject();
                        outParamObject.Init(null);
                    }
                    DAIUtil.SetStringValue(outParamObject, cancelReasonAttr, cancelReason);
                    OutParameters = outParamObject;
                }
            }
            else
            {
                // Continue with burn
                DAIUtil.SetStringValue(InParameters, DataDictionaryTags.MEDIUMTOWRITE, DAIUtil.GetStringValue(exportToVRPerformer.InParameters, DataDictionaryTags.MEDIUMTOWRITE));
                // The composer's chosen medium goes into both InParameters and OutParameters, so
                // the next burner, built from InParameters, writes that medium.
                CopyMediaToWriteToOutParams(exportToVRPerformer.InParameters);
                StopHanging();
            }

            // When Compose gets successfull it waits for the Burn/process to complete. If either of them is not running
            // or is hanging then signal this thread to continue
            if(status == PerformerStatus.Success || status == PerformerStatus.Cancelled || hanging)
            {
                lock(this)
                {
                    // CanComposeTriggerBurn is false for a MediaInsertionPrompt or IsCompleted
                    // sub-status, so such a hang does not wake ExecuteStep through this pulse.
                    if(CanComposeTriggerBurn())
                    {
                        Monitor.PulseAll(this);
                    }
                }
            }

            // The composer has ended only now: its Status is final already before it releases its resources (writes the DICOMDIR) and tells this.
            if(status != PerformerStatus.Running)
            {
                lock(this)
                {
                    composerEnded = true;
                    Monitor.PulseAll(this);
                }
            }
        }

        /// <summary>
        /// True for every sub-status except MediaInsertionPrompt and IsCompleted, the two codes for
        /// which Resume forwards to the composer.
        /// </summary>
        private bool CanComposeTriggerBurn()
        {
            int subStatusCode = GetSubStatusCode(exportToVRPerformer.OutParameters);

            bool canTriggerBurn = false;
            switch(subStatusCode)
            {
                case (int) ProgressIndicationMessages.MediaInsertionPrompt:
                case (int) ProgressIndicationMessages.IsCompleted:
                    canTriggerBurn = false;
                    break;
                default:
                    canTriggerBurn = true;
                    break;
            }

            return canTriggerBurn;
        }

        /// <summary>
        /// Mirrors SUBSTATUS only when present, so a child without one leaves this performer's code
        /// unchanged.
        /// </summary>
        private void CopySubStatusCode(IDataObject param)
        {
            if(param != null && param.HasAttribute(DataDictionaryTags.SUBSTATUS))
            {
                int subStatusCode = DAIUtil.GetInt32Value(param, DataDictionaryTags.SUBSTATUS);
                SetSubStatusCode(subStatusCode);
            }
        }

        private int GetSubStatusCode(IDataObject param)
        {
            return DAIUtil.GetInt32Value(param, DataDictionaryTags.SUBSTATUS);
        }

        /// <summary>
        /// Copies NUMVOLS, defaulting to 1, but only when the source carries a SUBSTATUS. A prompt
        /// with no NUMVOLS therefore shows 1 medium needed.
        /// </summary>
        private void CopyNumberOfRequiredMedia(IDataObject param)
        {
            if(param != null && param.HasAttribute(DataDictionaryTags.SUBSTATUS))
            {
                int numMediaRequired = DAIUtil.GetInt32Value(param, DataDictionaryTags.NUMVOLS, 1);
                IDataObject outParamObject = OutParameters;
                if(outParamObject == null)
                {
                    outParamObject = (IDataObject) DataItemsFactoryUtil.CreateIDataObject();
                    outParamObject.Init(null);
                }
                DAIUtil.SetInt32Value(outParamObject, DataDictionaryTags.NUMVOLS, numMediaRequired);
                OutParameters = outParamObject;
            }
        }

        /// <summary>
        /// Takes MEDIUMTOWRITE from the given parameters only if they carry a SUBSTATUS, otherwise
        /// from this job's InParameters. It writes whatever value was found into OutParameters.
        /// </summary>
        private void CopyMediaToWriteToOutParams(IDataObject param)
        {
            string mediaType = null;

            if(param != null && param.HasAttribute(DataDictionaryTags.SUBSTATUS))
            {
                mediaType = DAIUtil.GetStringValue(param, DataDictionaryTags.MEDIUMTOWRITE);
            }
            else
            {
                mediaType = DAIUtil.GetStringValue(InParameters, DataDictionaryTags.MEDIUMTOWRITE);
            }

            IDataObject outParamObject = OutParameters;
            if(outParamObject == null)
            {
                outParamObject = (IDataObject) DataItemsFactoryUtil.CreateIDataObject();
                outParamObject.Init(null);
            }
            DAIUtil.SetStringValue(outParamObject, DataDictionaryTags.MEDIUMTOWRITE, mediaType);
            OutParameters = outParamObject;
        }

        /// <summary>
        /// Final cleanup for any end status. In order, it writes the composer's audit records,
        /// removes the cookie, annotates sources, runs the base release, shows full progress, and
        /// unfreezes and empties both stores.
        /// </summary>
        protected override void ReleaseResources(int newStatus)
        {
            if(LogEvent.performer.isOn)
            {
                Log.LogInfoAlways(LogEvent.unknown, "ExportMediaPerformer::ReleseResources");
            }

            // Without a compose child (initialization failed before it was made) there are no audit records.
            if(AuditTrailUtil.IsAuditEnabled && exportToVRPerformer != null)
            {
                IDataObject outParam = exportToVRPerformer.OutParameters;
                // In the composer's OutParameters this tag holds an array of audit records, unlike
                // the single CookieData object this performer keeps under the same tag.
                auditRecords = DAIUtil.GetDataObjectArrayValue(outParam, DataDictionaryTags.DOCOMPLETIONDETAILS);

                // A cancelled burn marks every nested audit event as Failed, because the audit
                // schema has no cancelled value (a composer that gave no audit records gives none to mark).
                if(burnPerfStatus == PerformerStatus.Cancelled && auditRecords != null)
                {
                    // Burning is cancelled set the event status to failed as 17 is not present in PDX.xsd
                    foreach(IDataObject t in auditRecords)
                    {
                        IDictionary<uint, IList<IDataObject>> foundTags = null;
                        DAIUtil.FindTagInNestedDataObjects(t, DataDictionaryTags.EVENTSTATUS, ref foundTags);
                        foreach(KeyValuePair<uint, IList<IDataObject>> row in foundTags)
                        {
                            foreach(IDataObject t1 in row.Value)
                            {
                                if(t1 != null)
                                {
                                    DAIUtil.SetInt32Value(t1, DataDictionaryTags.EVENTSTATUS, (int)EventStatusValue.Failed);
                                }
                            }
                        }
                    }
                }

                AuditTrailUtil.Audit(AuditTrailComponent, auditRecords);
            }
            RemoveCookieData();
            AnnotateSource(newStatus);
            base.ReleaseResources(newStatus);

            // UserProgress reaches 1 only here; both progress handlers stop at 0.98.
            UserProgress = 1;

            performerFactory = null;

            if(!string.IsNullOrEmpty(storageId))
            {
                // Each store is unfrozen only if its id was obtained during initialization.
                storeService.UnfreezeStore(storageId);
                ClearDirectory(storagePath);
            }
            if(!string.IsNullOrEmpty(overflowStorageId))
            {
                storeService.UnfreezeStore(overflowStorageId);
                ClearDirectory(overflowStoragePath);
            }
        }

        // Method which fills in the annotator attributes in the annotation* files.
        private void AnnotateSource(int performerStatus)
        {
            // Each annotation file holds lists of ROIDs. The referenced objects are fetched from
            // the repository the file names and tagged through StatusTagAnnotater, with Success
            // mapped to COMPLETED and other statuses to FAILED. One repository connection serves
            // consecutive files naming the same repository and is closed in finally.
            IDataRepositoryConnection workRepositoryAccess = null;
            string compressedRepId = null;

            DirectoryInfo managementDirInfo = null;
            FileStream annotationStream = null;

            try
            {
                // Without an ADDDERIVED request nothing is annotated, though finally still deletes
                // annotation files when a management directory was set.
                if(annotateSource)
                {
                    // Determine the component we want to put.
					string annotatingComponentType = "COMPLETED";

                    // Only a Success status marks the study-level objects COMPLETED; every other
                    // status, Cancelled or Failure, marks them FAILED.
                    if(performerStatus != (int)PerformerStatus.Success)
                    {
						annotatingComponentType = "FAILED";
                    }

                    managementDirInfo = new DirectoryInfo(managementDir);
                    // GetFiles returns an empty array, not null, when nothing matches, so the loop
                    // then does nothing.
                    FileInfo[] annotationFiles = managementDirInfo.GetFiles("annotation*");

                    if(annotationFiles != null)
                    {
                        for(int annotationFileCount = 0; annotationFileCount < annotationFiles.Length; annotationFileCount++)
                        {
                            annotationStream = new FileStream(annotationFiles[annotationFileCount].FullName,
                                                                FileMode.Open, FileAccess.Read);

                            // A new binary streamer is made for each file, and each file is closed
                            // as soon as its data object is read.
                            IDataObjectInputStream dataStreamObject =
                                (IDataObjectInputStream) Brokering.Broker.CreateInstance("IDataObjectInputStream", "BINARY_STREAMER");

                            IDataObject annotationInfo = dataStreamObject.ReadDataObject(annotationStream);

                            annotationStream.Close();
                            annotationStream = null;
                            if(LogEvent.performer.isOn)
                            {
                                Log.LogDebug(LogEvent.performer, "Annotation information:" + annotationInfo.ToString());
                            }

                            string[] firstLevelSetRois = DAIUtil.GetStringArrayValue(annotationInfo, DataDictionaryTags.HIERARCHY_STUDY_ROIS);
                            string[] studyLevelSetRois = DAIUtil.GetStringArrayValue(annotationInfo, DataDictionaryTags.HIERARCHY_STACK_ROIS);

                            if(firstLevelSetRois != null || studyLevelSetRois != null)
                            {
                                string newCompressedRepId = DAIUtil.GetStringValue(annotationInfo,
                                                                                     DataDictionaryTags.VIRTUALREPOSITORYID);
                                // A new connection is opened only when the file names a different
                                // repository, compared ignoring case; the old connection is closed
                                // first.
                                if(compressedRepId == null ||
                                   (newCompressedRepId != null && String.Compare(newCompressedRepId, compressedRepId, true) != 0))
                                {
                                    compressedRepId = newCompressedRepId;
                                    IDataRepositoryFactory factoryObject = Brokering.Factory.DataRepositoryFactory;
                                    IDataRepository compressedRepository = factoryObject.CreateDataRepository(compressedRepId);

                                    if(workRepositoryAccess != null)
                                    {
                                        workRepositoryAccess.CloseRepositoryConnection();
                                    }

                                    workRepositoryAccess
                                        = compressedRepository.ConnectToRepository();
                                }

                                // The annotator id passed to StatusTagAnnotater is read from
                                // ADDDERIVED of the annotation data.
                                uint authorID = (uint) DAIUtil.GetInt32Value(annotationInfo,
                                                                              DataDictionaryTags.ADDDERIVED);
                                if(firstLevelSetRois != null && firstLevelSetRois.Length > 0)
                                {
                                    ISet studylevelObjects = new Private.Base.Utilities.Collections.Set();

                                    for(int i = 0; i < firstLevelSetRois.Length; i++)
                                    {
                                        try
                                        {
                                            IHierarchicalDataObject studylevelObject
                                                = (IHierarchicalDataObject) workRepositoryAccess.AccessObject(firstLevelSetRois[i]);
                                            studylevelObjects.Add(studylevelObject);
                                        }
                                        catch(NotPresentException e)
                                        {
                                            // Objects deleted since composing are logged and left
                                            // out; the rest are still annotated.
                                            Log.LogDebug(LogEvent.performer, "Object ROID " + firstLevelSetRois[i] +
                                                " no longer exists in the repository. ", e);
                                        }
                                    }
           
                                     Base.Repository.Performer.StatusTagAnnotater.AnnotateSet(studylevelObjects, authorID, annotatingComponentType);
                                }

                                if(studyLevelSetRois != null && studyLevelSetRois.Length > 0)
                                {
                                    ISet imageObjects = new Private.Base.Utilities.Collections.Set();

                                    for(int i = 0; i < studyLevelSetRois.Length; i++)
                                    {
                                        try
                                        {
                                            IHierarchicalDataObject imageObject
                                                = (IHierarchicalDataObject)
                                                  workRepositoryAccess.AccessObject(studyLevelSetRois[i]);

                                            imageObjects.Add(imageObject);
                                        }
                                        catch(NotPresentException e)
                                        {
                                            Log.LogDebug(LogEvent.performer, "Object ROID " + studyLevelSetRois[i] +
                                                         " no longer exists in the repository. ", e);
                                        }
                                    }

                                    Base.Repository.Performer.StatusTagAnnotater.AnnotateSet(imageObjects, authorID, "FAILED");
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception rex)
            {
                // Closes a stream left open by a read failure. Every exception then leaves as a
                // FailException, and an existing FailException is rethrown as it is.
                if(annotationStream != null)
                {
                    annotationStream.Close();
                }

                Log.LogWarning(LogEvent.performer, "Could not annotate, Caught Exception: " + rex.GetType().FullName);
                if(rex is FailException)
                {
                    throw;
                }

                throw new FailException("Could not annotate, Caught exception: " + rex.GetType().FullName, rex);
            }
            finally
            {
                try
                {
                    //Delete the annotation information files from managementdir . This is important to avoid
                    // these files remaining in mgmt dir incase of insight rebulid scenario and getting annotated
                    // again after successful burn.

                    if(managementDir != null)
                    {
                        // Created here when annotation was skipped or failed before the directory
                        // was read.
                        if(managementDirInfo == null)
                        {
                            managementDirInfo = new DirectoryInfo(managementDir);
                        }

                        FileInfo[] annotationFiles = managementDirInfo.GetFiles("annotation*");

                        foreach(FileInfo fileInfo in annotationFiles)
                        {
                            fileInfo.Delete();
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Deletion failures are only logged, so they do not replace the outcome of
                    // annotation.
                    Log.LogDebug(LogEvent.performer, "Couldn't delete annotation information, Caught exception: " +
                        ex.GetType().FullName, ex);
                }

                if(workRepositoryAccess != null)
                {
                    workRepositoryAccess.CloseRepositoryConnection();
                }
            }
        }

        /// <summary>
        /// Sends the abort only to the child named by the current state, then ends this performer's
        /// own hang under the lock and clears the mirrored sub-status and cookie.
        /// </summary>
        protected override void ExecuteAbort()
        {
            base.ExecuteAbort();
            if(currentPerformerState == PerformerState.Composing && (exportToVRPerformer != null))
            {
                exportToVRPerformer.AbortRequest();
            }
            else if(currentPerformerState == PerformerState.Burning && (burnMediaPerformer != null))
            {
                burnMediaPerformer.AbortRequest();
            }

            lock(this)
            {
                if(IsHanging)
                {
                    StopHanging();
                }
            }

            RemoveSubStatusCodeAttribute();
            RemoveCookieData();
        }

        /// <summary>
        /// Same routing as ExecuteAbort but with cancel requests. A cancelled burn later makes
        /// ReleaseResources mark audit events Failed.
        /// </summary>
        public override void CancelRequest()
        {
            base.CancelRequest();
            if(currentPerformerState == PerformerState.Composing && (exportToVRPerformer != null))
            {
                exportToVRPerformer.CancelRequest();
            }
            else if(currentPerformerState == PerformerState.Burning && (burnMediaPerformer != null))
            {
                burnMediaPerformer.CancelRequest();
            }

            lock(this)
            {
                if(IsHanging)
                {
                    StopHanging();
                }
            }

            RemoveSubStatusCodeAttribute();
            RemoveCookieData();
        }

        /// <summary>
        /// Writes SUBSTATUS into OutParameters, creating OutParameters first when absent.
        /// </summary>
        public void SetSubStatusCode(int subStatusCode)
        {
            IDataObject outParamObject = OutParameters;
            if(outParamObject == null)
            {
                outParamObject = (IDataObject)DataItemsFactoryUtil.CreateIDataObject();
                outParamObject.Init(null);
            }

            DAIUtil.SetInt32Value(outParamObject, DataDictionaryTags.SUBSTATUS, subStatusCode);
            OutParameters = outParamObject;
        }

        private void RemoveSubStatusCodeAttribute()
        {
            IDataObject outParamObject = OutParameters;

            if(outParamObject != null)
            {
                if(outParamObject.HasAttribute(DataDictionaryTags.SUBSTATUS))
                {
                    outParamObject.RemoveTag(DataDictionaryTags.SUBSTATUS);
                    OutParameters = outParamObject;
                }
            }
        }

        /// <summary>
        /// Deletes every subdirectory and file under the path but keeps the path itself. A null or
        /// missing path is skipped. Any error, such as a locked file, is only logged with the path
        /// anonymized, so clearing can stop part way.
        /// </summary>
        private void ClearDirectory(string path)
        {
            try
            {
                //If the drive/media is not present then we should not
                //try to clean it.
                if(path != null && Directory.Exists(path))
                {
                    string[] directories = Directory.GetDirectories(path);

                    for(int folderCount = 0; folderCount < directories.Length; folderCount++)
                    {
                        Directory.Delete(directories[folderCount], true);
                    }

                    string[] files = Directory.GetFiles(path);

                    for(int fileCount = 0; fileCount < files.Length; fileCount++)
                    {
                        File.Delete(files[fileCount]);
                    }
                }
            }
            catch(Exception e)
            {
                Log.LogDebug(LogEvent.performer, "Couldn't clear the directory, " +
                       PatientAnonymization.AnonymizePatientInfoForDeployment(path) + " Caught exception: " + e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// Tray watch loop, run on its own thread during a burn. Every 30 seconds, or sooner when
        /// the monitor is pulsed, it asks the media service about the drive's tray. The answer is
        /// not used; only an exception matters. On an exception it clears threadWatch and pulses,
        /// so StartBurnPerformer stops waiting and cancels the burn.
        /// </summary>
        public void CheckQStoreServiceStatus()
        {
            // If the device is unavalable exitting this look.
            while(threadWatch)
            {
                try
                {
                    lock(this)
                    {
                        mediaService.IsTrayClosed(driveId);
                        Monitor.Wait(this,
                            30000);
                    }
                }
                catch
                {
                    lock(this)
                    {
                        // Signal the Wait to return when exception arises
                        Monitor.PulseAll(this);
                        threadWatch = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Routes a user's answer to the hanging child according to the mirrored sub-status. A
        /// hanging burner takes precedence: if it hangs with a code other than Writing, ReTrying,
        /// Rewriting or Swiching, the composer is not tried and nothing happens. Example: a burner
        /// hanging with Rewriting is resumed; a composer hanging with MediaInsertionPrompt is
        /// resumed only while no burner hangs.
        /// </summary>
        public void Resume(IDataObject actionToTake)
        {
            int statusCode = DAIUtil.GetInt32Value(OutParameters, DataDictionaryTags.SUBSTATUS);
            if(burnMediaPerformer != null && burnMediaPerformer.IsHanging)
            {
                if(statusCode == (int) ProgressIndicationMessages.Writing ||
                   statusCode == (int) ProgressIndicationMessages.ReTrying ||
                   statusCode == (int) ProgressIndicationMessages.Rewriting ||
                   statusCode == (int) ProgressIndicationMessages.Swiching)
                {
                    ((IResume) burnMediaPerformer).Resume(actionToTake);
                    return;
                }
            }
            else if(exportToVRPerformer != null && exportToVRPerformer.IsHanging)
            {
                if(statusCode == (int) ProgressIndicationMessages.MediaInsertionPrompt ||
                   statusCode == (int) ProgressIndicationMessages.IsCompleted)
                {
                    ((IResume)exportToVRPerformer).Resume(actionToTake);
                    return;
                }
            }
        }

        #endregion

        #region implemnted interface methods

        /// <summary>
        /// Subscribers to this performer's subtask events. StartBurnPerformer routes the burner's
        /// subtask events here for the length of each burn.
        /// </summary>
        private event SubtaskProgressEventHandler subTaskProgressHandler;

        public event SubtaskProgressEventHandler SubtaskProgressChanged
        {
            add
            {
                subTaskProgressHandler += value;
            }
            remove
            {
                subTaskProgressHandler -= value;
            }
        }

        /// <summary>
        /// Passes a burner's subtask progress on unchanged, keeping the burner as source; nothing
        /// happens without subscribers.
        /// </summary>
        public void OnSubTaskProgressEventHandler(object source, int subtaskId, string subtaskResourceId,
                                                    float subtaskProgress)
        {
            if(subTaskProgressHandler != null)
                subTaskProgressHandler(source, subtaskId, subtaskResourceId, subtaskProgress);
        }

        #endregion

        #region Destory

        /// <summary>
        /// Detaches and drops the composer before the base destroy, and swallows any exception. The
        /// finally block always clears threadWatch and pulses, which ends the tray poll and
        /// releases a waiting StartBurnPerformer, which then cancels its burner.
        /// </summary>
        public override void Destroy()
        {
            try
            {
                if(exportToVRPerformer != null)
                {
                    exportToVRPerformer.PerformerChanged -= OnExportToVRPerformerChanged;
                    exportToVRPerformer.UserProgressChanged -= OnExportToVRPerformerUserProgress;
                    exportToVRPerformer = null;
                }
                base.Destroy();
            }
            catch(Exception )
            {
            }
            finally
            {
                lock(this)
                {
                    threadWatch = false;
                    Monitor.PulseAll(this);
                }
            }
        }

        #endregion
    }
}
