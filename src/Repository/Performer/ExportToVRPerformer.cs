/*
 * Transfers a job's data to a removable-media virtual repository through the inherited transfer
 * delegate, and pauses the job whenever the user must act. InitializeSteps reads the target's
 * management directory and media type, and subscribes MediaFullHandler to the target connection.
 * It then estimates how many discs the data needs by walking object sizes level by level. If
 * spanning is needed or a single object is too big, the performer hangs on an AutoResetEvent until
 * Resume signals it. During transfer, ExecuteStep blocks on the object's monitor while mediaFull
 * is set, and SetHanging(false), ExecuteAbort or CancelRequest wake it with PulseAll.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Repository.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Types;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;
using Zentevik.EvvaVex.Public.Interfaces.Log.Service;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;



#endregion Using Directives

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using ISet = Zentevik.EvvaVex.Private.Base.Utilities.Collections.ISet;

	/// <summary>
	/// This class is derived from DORLELIOTransferPerformer and transfers the job's data to a DICOM virtual
	/// repository (removable media). It estimates the number of media required, waits for the user
	/// when spanning is needed or the media is full, and writes the chosen annotation information
	/// into the management directory.
    /// </summary>
    public class ExportToVRPerformer : DORLELIOTransferPerformer, IResume
	{
		#region Private Members
		/// <summary>
		/// Folder taken from the target repository definition; InitializeSteps creates it if it is
		/// absent, and ManageAnnotateInfo later writes the annotation file into it.
		/// </summary>
		private String managementDir;
		/// <summary>
		/// Taken from the in-parameters in SetStartValues; zero means no annotation file is
		/// written, and any other value is passed to GetAnnotationInfo and stored in that file.
		/// </summary>
		private uint performerStatusTag;
		/// <summary>
		/// Source repository id read in InitializeSteps and recorded in the annotation file.
		/// </summary>
		private String srcRepId;
		/// <summary>
		/// Set under the lock by MediaFullHandler and cleared by SetHanging(false); while it is
		/// true, ExecuteStep keeps waiting on the monitor before and after the base step.
		/// </summary>
		private bool mediaFull = false;
		/// <summary>
		/// True only when the spanning-media in-parameter equals "true", ignoring case; it gates
		/// the IHE template filling both on media full and on release.
		/// </summary>
		private bool mediaIheEnabled = false;
		/// <summary>
		/// Upper-cased media type name, defaulting to DVD; its CD or DVD prefix selects the
		/// capacity used for the media estimate.
		/// </summary>
		private string mediaToWrite = null;
        /// <summary>
        /// Tick counts bracketing each write interval; startTime is reset when hanging ends, and
        /// each interval is added to totalVRWriteTime, which ReleaseResources logs as a statistic.
        /// </summary>
        private int startTime;
        private int endTime;
        private int totalVRWriteTime;
        /// <summary>
        /// Single-element event array that WarnUserAboutSpanning waits on while the job hangs for
        /// the user; Resume, ExecuteAbort and CancelRequest can only release that wait while the
        /// array is non-null.
        /// </summary>
        private AutoResetEvent[] resumeEventObject = null;
        /// <summary>
        /// True while ExecuteStep runs; MediaFullHandler starts hanging only then, so a media-full
        /// event outside a step does not hang the job.
        /// </summary>
        private bool transferInProgress = false;
        /// <summary>
        /// Action received in Resume; UserAction.Manual makes WarnUserAboutSpanning switch the
        /// media to DVD and estimate again.
        /// </summary>
        private UserAction userAction = UserAction.Undefined;
		#endregion // Private Members

		#region Constructors
		/// <summary>
		/// This is the constructor.
		/// </summary>
		public ExportToVRPerformer()
		{
			name = typeof(ExportToVRPerformer).Name;
		}
		#endregion // Constructors

        /// <summary>
        /// This sets the parameters required for the plugin.
        /// </summary>
        /// <param name="theInParameters"></param>
        /// <param name="theProgress"></param>
        /// <param name="theRunMode"></param>
        public override void SetStartValues(IDataObject theInParameters, int theProgress, PerformerRunMode theRunMode)
        {
            bool found = false;
            // The performer tag is read and then removed from the in-parameters before the base
            // class stores them, so it is kept only in performerStatusTag; when it is absent,
            // found stays false and nothing is removed.
            this.performerStatusTag = (uint)DAIUtil.GetInt32Value(theInParameters,
                DicomDataDictionaryTypes.DD_PERFORMER_TAG.PERFORMER_TAG, ref found);
            if (found)
                DAIUpdateUtil.RemoveDataAttribute(theInParameters, DicomDataDictionaryTypes.DD_PERFORMER_TAG.PERFORMER_TAG);
            base.SetStartValues(theInParameters, theProgress, theRunMode);
        }

		/// <summary>
		/// This is an override of base method. This method queries the destination repository's settings.
		/// It also adds the media full event handler.
		/// </summary>
		protected override void InitializeSteps()
		{
			IDataObject data = this.InParameters;
            // Start of the first write interval; MediaFullHandler and ReleaseResources measure
            // from here until SetHanging(false) restarts it.
            startTime = Environment.TickCount;
			try
			{
				#region Get in parameters
				// This local holds the target repository id, which selects the definition that
				// supplies the management directory and receives the preferred SOP class name; the
				// srcRepId field is set separately, from the source id, below.
				String srcRepId = DAIUtil.GetStringValue(data, DicomDataDictionaryTypes.DD_TARGET_REPOSITORY_ID.TARGET_REPOSITORY_ID);
				// Get parameters from the configuration for the destination
                ConfigurationAccessLayer cfg = Factory.ConfigurationAccessLayer;
				IDataObject destinationRepositoryDef = cfg.GetRepositoryDefinition(srcRepId);
				this.managementDir = DAIUtil.GetStringValue(destinationRepositoryDef, DicomDataDictionaryTypes.DD_MANAGEMENT_DIR.MANAGEMENT_DIR);
                // The management directory is created when missing so that the annotation file
                // written at release has a folder.
                if (!Directory.Exists(this.managementDir))
                {
                    Directory.CreateDirectory(this.managementDir, FileUtil.DirSecurityForEveryoneWithFullControl);
                }
				
				// Move Dicom sendMediaType from request to Destination's definition
				this.srcRepId = DAIUtil.GetStringValue(data, DicomDataDictionaryTypes.DD_SOURCE_REPOSITORY_ID.SOURCE_REPOSITORY_ID);
			// When the request names a preferred SOP class, it is copied into the destination
			// definition fetched above, before base.InitializeSteps runs.
			if (data.HasAttribute(DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME))
				{
					// Found add it to the definition :
					DAIUtil.SetStringValue(destinationRepositoryDef, 
						DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME, 
						DAIUtil.GetStringValue(data, DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME));
				}				
				#endregion // Get in parameters
				// transferDelegate is used only after this call.
				base.InitializeSteps();
				// Register task run time event handler
				IMediaFullEvent mediaFullEv = this.transferDelegate.TargetConnection as IMediaFullEvent;
				// Only a target connection that implements IMediaFullEvent can report a full
				// medium; without one, no event ever sets mediaFull.
				if( mediaFullEv != null)
				{
					// Subscribes to the media full event
					mediaFullEv.MediaFull += new MediaFullEventHandler(MediaFullHandler);					
				}
                string value = DAIUtil.GetStringValue(data, DicomDataDictionaryTypes.DD_SPANNING_MEDIA.SPANNING_MEDIA);
                // Any value other than a case-insensitive "true", including null or empty, leaves
                // IHE handling off.
                mediaIheEnabled = (!string.IsNullOrEmpty(value) && (string.Compare(value, "true", StringComparison.InvariantCultureIgnoreCase) == 0));
                // Defaults to DVD when the preferred SOP class name is absent; upper-casing lets
                // the CD and DVD prefix tests in WarnUserAboutSpanning match whatever case was
                // given.
                mediaToWrite = DAIUtil.GetStringValue(data, DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME, "DVD");
                mediaToWrite = mediaToWrite.ToUpperInvariant();
                //Warn user if data size is more than media capacity and divert the job accordingly.
                WarnUserAboutSpanning();
            }
			catch(Exception x)
			{				
				// Any failure during setup, including one during the spanning wait, goes to
				// HandleInitError.
				HandleInitError(x);
			}
        }

        /// <summary>
        /// Estimates disc usage for the chosen media and pauses the job for the user when the data
        /// will not fit on one disc. A result of -1 (one frame too big) fails the job for DVD; for
        /// other media it hangs until Resume, and a Manual choice switches the media to DVD and
        /// calls this method again. Otherwise the count is multiplied by the number of copies, and
        /// any total above 1 is reported in OutParameters before the job hangs until resumed.
        /// </summary>
        private void WarnUserAboutSpanning()
        {
            // Capacity stays 0 for a media name that starts with neither CD nor DVD; with a target
            // of 0, any positive frame size reached makes the estimate return -1.
            long TargetSize = 0;
            if (mediaToWrite.StartsWith("CD"))
            {
                TargetSize = QStoreServiceUtilities.CDSpace;
            }
            else if (mediaToWrite.StartsWith("DVD"))
            {
                TargetSize = QStoreServiceUtilities.DVDSpace;
            }

            int totalMediaRequired = CalculateNumberOfMediaRequired(TargetSize);

            // No wait is set up when the job is already aborted or cancelled.
            if (!AbortFlag && !CancelFlag)
            {
                if (totalMediaRequired < 0)
                {
                    if (TargetSize == QStoreServiceUtilities.DVDSpace)
                    {//IHE isnt implemented for DVDs so fail if individual series doesnt fit on the media.
                        SetSubStatusCode(PerformerSubStatus.NOT_ENOUGH_SPACE);
                        StopHanging();
                        FailExecution(SystemFailureCodes.OBJECT_TOO_BIG_FOR_MEDIA,
                            SystemFailureCodes.OBJECT_NOT_TRANSFERRED);
                    }
                    else
                    {//If CD failed again due to series too bigger, OK with it.
                        // The event is created before StartHanging so that a Resume arriving as
                        // soon as the job hangs finds it non-null and can signal it.
                        resumeEventObject = new AutoResetEvent[1];
                        resumeEventObject[0] = new AutoResetEvent(false);
                        SetSubStatusCode(PerformerSubStatus.IHE_SINGLE_IMAGE_TOO_BIG);
                        StartHanging();

                        // The wait is released by Resume, or by ExecuteAbort or CancelRequest
                        // while the job hangs.
                        if (resumeEventObject != null)
                        {
                            WaitHandle.WaitAny(resumeEventObject);
                        }
                        // Manual switches to DVD: the new media name is written to the
                        // in-parameters, handed to the target connection through
                        // IInParamsConfiguration and copied to the out-parameters, and then the
                        // estimate is repeated against DVD capacity by a recursive call.
                        if (userAction == UserAction.Manual)
                        {
                            mediaToWrite = DicomDataDictionaryTypes.MT_DVD.MEDIA_TAG.ToUpperInvariant();
                            DAIUtil.SetStringValue(this.InParameters,
                               DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME, mediaToWrite);
                            userAction = UserAction.Undefined;

                            IInParamsConfiguration confHandler = this.transferDelegate.TargetConnection as IInParamsConfiguration;
                            confHandler.InParamsData = InParameters;

                            // Set Dicom sendMediaType in the out data also
                            ((IDataObjectWriteAccess)OutParameters).SetString(
                                DicomDataDictionaryTypes.DD_SINK_PREFERRED_SOP_CLASS_NAME.SINK_PREFERRED_SOP_CLASS_NAME, 
                                OperationMode.REPLACE, STRING_WITHOUT_DEFAULT_CHARACTER,
                                mediaToWrite);
                            SetSubStatusCode(PerformerSubStatus.INSERT_NEW_MEDIA);
                            StopHanging();
                            WarnUserAboutSpanning();
                        }
                        SetSubStatusCode(PerformerSubStatus.INSERT_NEW_MEDIA);
                        StopHanging();
                    }
                    // The reference is dropped so that later Resume calls do nothing until a new
                    // wait is set up.
                    resumeEventObject = null;
                    return;
                }
                //Multiply by the number of copies requested
                int numberofCopies = DAIUtil.GetInt32Value(this.InParameters, 
                    (int)DicomDataDictionaryTypes.DD_NUMBER_OF_COPIES.NUMBER_OF_COPIES, 1);
                // A copy count of 1 or less leaves the estimate unchanged; for example, 2 discs
                // and 3 copies give 6.
                if (numberofCopies > 1)
                {
                    totalMediaRequired *= numberofCopies;
                }
                
                // A single disc needs no user decision; above that, the total (such as 6) is
                // written as the additional media-set count and the job hangs until resumed.
                if (totalMediaRequired > 1)
                {
                    resumeEventObject = new AutoResetEvent[1];
                    resumeEventObject[0] = new AutoResetEvent(false);
                    SetSubStatusCode(PerformerSubStatus.IHE_SPANNING_NEEDED);
                    ((IDataObjectWriteAccess)OutParameters).SetInt32(
                        DicomDataDictionaryTypes.DD_NO_OF_MEDIASETS_ADDITIONAL.NO_OF_MEDIASETS_ADDITIONAL,
                        OperationMode.REPLACE, INT32_WITHOUT_DEFAULT_VALUE,
                        totalMediaRequired);
                    StartHanging();

                    if (resumeEventObject != null)
                    {
                        WaitHandle.WaitAny(resumeEventObject);
                    }
                    SetSubStatusCode(PerformerSubStatus.INSERT_NEW_MEDIA);
                    StopHanging();
                }
                resumeEventObject = null;
            }
        }
        
        /// <summary>
        /// Greedy estimate of how many media of targetSize bytes the data fills. Top-level sizes
        /// are summed in order. When the running sum passes targetSize, an object that fits alone
        /// starts a new medium holding just itself, while a larger one is split by summing its
        /// children the same way, down to frames. Example with target 700 and sizes 300, 300, 200:
        /// the sums are 300, 600, then 800 &gt; 700, so the medium restarts at 200 and the result
        /// is 2.
        /// </summary>
        private int CalculateNumberOfMediaRequired(long targetSize)
        {
            long datasetSize= 0;
            int numMedia = 1;
            // If PullClient is null, no sizes are read and the result is 1.
            IGetHierarchySize getSize = (IGetHierarchySize)this.transferDelegate.PullClient;

            if (getSize != null)
            {
                // A null ROID asks for the sizes of the top-level objects.
                RoidVsSize[] parentObjects = getSize.GetChildrenSizesOfRoid(null);
                try
                {
                    foreach (RoidVsSize parent in parentObjects)
                    {
                        long temp = parent.Size;
                        datasetSize += temp;

                        if (datasetSize > targetSize)
                        {
                            // The sum restarts at 0; an object that fits alone becomes the first
                            // content of a new medium, while one exactly equal to or above
                            // targetSize goes to the else branch and is split.
                            datasetSize = 0;
                            if (temp < targetSize)
                            {
                                datasetSize = temp;
                                numMedia++;
                            }
                            else
                            {
                                // Splitting repeats one level down: the children are added to a
                                // sum restarted at 0, and the count is not incremented for the
                                // split object itself.
                                RoidVsSize[] childObjects = getSize.GetChildrenSizesOfRoid(parent.Roid);
                                foreach (RoidVsSize child in childObjects)
                                {
                                    temp = child.Size;
                                    datasetSize += temp;

                                    if (datasetSize > targetSize)
                                    {
                                        datasetSize = 0;
                                        if (temp < targetSize)
                                        {
                                            datasetSize = temp;
                                            numMedia++;
                                        }
                                        else
                                        {
                                            // Two further levels are walked here and only the
                                            // innermost sizes are counted; the items at the middle
                                            // level are not compared with targetSize themselves.
                                            RoidVsSize[] series = getSize.GetChildrenSizesOfRoid(child.Roid);
                                            foreach (RoidVsSize image in series)
                                            {
                                                RoidVsSize[] singleFrames = getSize.GetChildrenSizesOfRoid(image.Roid);
                                                foreach (RoidVsSize frame in singleFrames)
                                                {
                                                    temp = frame.Size;
                                                    datasetSize += temp;

                                                    // A single frame larger than the medium cannot be
                                                    // placed, so the whole estimate returns -1, which
                                                    // WarnUserAboutSpanning treats as an object too big
                                                    // for the media.
                                                    if (temp > targetSize)
                                                    {
                                                        string msg = "Patient split cannot be done.Splitting below Series level is not supported ";
                                                        Log.LogWarning(LogEvent.performer, msg);
                                                        return -1;
                                                    }
                                                    if (datasetSize > targetSize)
                                                    {
                                                        datasetSize = 0;
                                                        if (temp < targetSize)
                                                        {
                                                            datasetSize = temp;
                                                            numMedia++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // A failure during the walk only logs a warning; the count reached so far is
                    // returned and the job goes on.
                    string msg = "Could not estimation number of media required, job continues";
                    Log.LogWarning(LogEvent.performer, msg, x);
                }
            }
            return numMedia;
        }

        /// <summary>
        /// Executes the transfer step. If the media is full before or after the step,
        /// the performer starts hanging and waits until it is resumed.
        /// 
        /// To avoid race conditions, we need to use lock before changing status (hanged) 
        /// and transfer in progress status
        /// </summary>
        protected override void ExecuteStep()
        {
            // transferInProgress is set under the same lock that MediaFullHandler takes, so the
            // handler reads a consistent flag when it decides whether to hang.
            lock (this)
            {
                transferInProgress = true;
                // Monitor.Wait releases the lock so that SetHanging, ExecuteAbort or CancelRequest
                // can PulseAll; the loop then rechecks mediaFull and waits again if it is still
                // set and neither flag ended the job.
                while (mediaFull && !AbortFlag && !CancelFlag)
                {
                    Log.LogInfoAlways(LogEvent.performer, " Media is Full, So start hanging");
                    StartHanging();
                    Monitor.Wait(this);
                }
            }
            // The step runs outside the lock so that MediaFullHandler can take it and set
            // mediaFull during the transfer.
            base.ExecuteStep();
            lock (this)
            {
                // A medium that filled during the step holds the job here until it is replaced,
                // and only then is transferInProgress cleared.
                while (mediaFull && !AbortFlag && !CancelFlag)
                {
                    Log.LogInfoAlways(LogEvent.performer, " Media is Full, So start hanging");
                    StartHanging();
                    Monitor.Wait(this);
                }
                transferInProgress = false;
            }
        }

		/// <summary>
		/// This is an override of the base method.
		/// </summary>
		protected override void ExecuteAbort()
		{
			base.ExecuteAbort();
			lock(this)
			{
				// Waking both the monitor waiters and the spanning event lets either kind of pause
				// end; the ExecuteStep loops exit only when AbortFlag or CancelFlag is set or
				// mediaFull is cleared, and otherwise they wait again.
				if(IsHanging)
				{
					StopHanging();
					Monitor.PulseAll(this);
                    // required to stop transfer if its hanging
                    if (resumeEventObject != null)
                    {
                        resumeEventObject[0].Set();
                    }                    
				}
			}
        }

        public override void CancelRequest()
        {

            // Same wake-up as in ExecuteAbort, done after the base cancel.
            base.CancelRequest();
            lock (this)
            {
                if (IsHanging)
                {
                    StopHanging();
                    Monitor.PulseAll(this);
                    if (resumeEventObject != null)
                    {
                        resumeEventObject[0].Set();
                    }
                }
            }
        }

        /// <summary>
        /// Starts or stops hanging and wakes up the waiting transfer.
        /// </summary>
        /// <param name="hangingMode"></param>
		public override void SetHanging(bool hangingMode)
		{
			// A request to hang only changes state. Ending the hang means a new medium is ready,
			// so mediaFull is cleared, the additional files are written, and a new write interval
			// starts.
			if(hangingMode)
			{
				StartHanging();
			}
			else
			{
                mediaFull = false;
                transferDelegate.TransferAdditionalFiles();
                startTime = Environment.TickCount;
				StopHanging();
			}
			// PulseAll is sent in both cases; a waiter in ExecuteStep rechecks mediaFull and waits
			// again if it is still set.
			lock(this)
			{
				Monitor.PulseAll(this);
			}
		}

        /// <summary>
        /// Callback method for handling MediaFull event raised by DICOM virtual repository.
        /// </summary>
        /// <param name="sender"></param>
		private void MediaFullHandler(object sender)
		{
            if (LogEvent.performer.isOn)
            {
                Log.LogInfo(LogEvent.imageTransfer, "MediaFull event has been raised.");
            }
			// Runs on the thread that raises the event; the lock pairs it with ExecuteStep so that
			// mediaFull and transferInProgress are read and written together.
			lock (this)
			{
                // Set this attribute to stop further transfer
                mediaFull = true;

                // With IHE media enabled, the patient information for the disc just filled is
                // gathered and the templates are filled as OtherDisc; GetPatientInformation gets
                // false here and true for the last disc in ReleaseResources.
                PMSDICOMVirtualRepositoryConnection connection = this.transferDelegate.TargetConnection as PMSDICOMVirtualRepositoryConnection;
                if (connection != null && mediaIheEnabled)
                {
                    List<string[]> patientDetails = null;
                    bool replaceDates;
                    connection.GetPatientInformation(out patientDetails, out replaceDates, false);
                    this.transferDelegate.FillIHEMediaTemplates(replaceDates, patientDetails, 
                        IHEMediaUtilities.SplitConstants.OtherDisc);
                }
                // In case we are doing a direct over network transfer to the remote media center
                // avoid hanging i.e. continue to the next file
                if (transferInProgress)
                {
                    this.StartHanging();
                }
                // Closes the current write interval, which SetHanging(false) reopens. Tick
                // differences stay correct across the int wrap-around of Environment.TickCount
                // because the subtraction wraps too.
                endTime = Environment.TickCount;
                totalVRWriteTime += (endTime - startTime);
			}
		}

        /// <summary>
        /// ReleaseResources activates IHE handler to finalize IHE media, and write out official patient information if needed.
        /// 
        /// This method also writes annotation information into the management directory.
        /// </summary>
        /// <param name="newStatus"></param>
		protected override void ReleaseResources(int newStatus)
		{
            // Call DICOM media connection to finalize official media
			PMSDICOMVirtualRepositoryConnection connection = this.transferDelegate.TargetConnection as PMSDICOMVirtualRepositoryConnection;
            // The last disc is finalized with the LastDisc templates; a failure here is only
            // logged so that release continues.
            if (connection != null && mediaIheEnabled)
            {
                List<string[]> patientDetails = null;
                try
                {
                    bool replaceDates;
                    connection.GetPatientInformation(out patientDetails, out replaceDates, true);
                    this.transferDelegate.FillIHEMediaTemplates(replaceDates, patientDetails, 
                        IHEMediaUtilities.SplitConstants.LastDisc);
                }
                catch (Exception x)
                {
                    Log.LogInfo(LogEvent.performer, " Couldn't update IHE template files", x);
                }
            }

            // The base release, the timing statistic and the event disposal run in finally, so
            // they happen even when the annotation write throws a FailException.
            try
            {
                // Write the annotation Info if required            
                ManageAnnotateInfo();
            }
            finally
            {
                base.ReleaseResources(newStatus);
                endTime = Environment.TickCount;
                // Adds the interval since the last startTime reset, so the logged total covers the
                // writing time across all discs.
                totalVRWriteTime += (endTime - startTime);
                LogWriterInt.Statistical.Info(LogEvent.Statistics.OriginatorId, LogEvent.Statistics.EventId,
                                    EventType.CONNECTIVITY_VRFILECREATION_TIME, "Time taken to compose the Data (in ms): " + totalVRWriteTime);
                // The event is closed and dropped so that a later Resume finds it null and does
                // nothing.
                if (resumeEventObject != null && resumeEventObject[0] != null)
                {
                    resumeEventObject[0].Close();
                    resumeEventObject[0] = null;
                    resumeEventObject = null;
                }
            }
        }
        /// <summary>
        /// Manage Annotation Info 
        /// </summary>
        private void ManageAnnotateInfo()
        { 
            // Writes the chosen annotations and templates for performerStatusTag as a binary data
            // object into a new file in the management directory. Nothing is written when the tag
            // is 0 or either set is null; an empty set only omits its array.
            FileStream outStream = null;
            try
            {
                // if the performerStatusTag  is nonzero i.e. manageannotationinfo is true then
                // annotation info will be available and it will be written into the file
                if (performerStatusTag != 0)
                {
                    ISet choosenAnnotations;
                    ISet choosenTemplates;
                    transferDelegate.GetAnnotationInfo(performerStatusTag, out choosenAnnotations, out choosenTemplates);
                    if ((choosenAnnotations != null) && (choosenTemplates != null))
                    {
                        // Creating annotation file
                        string dateTime = DateTimeUtil.NowInMilliSeconds();
                        // The name is the first 8 characters of the timestamp, a dash, and the
                        // next 10, so the timestamp string needs at least 18 characters; CreateNew
                        // throws if a file with that name already exists, and that error surfaces
                        // as a FailException.
                        string fileName = dateTime.Substring(0, 8) + "-" + dateTime.Substring(8, 10);
                        outStream = FileUtil.GetFullAccessStreamForWrite(this.managementDir + "\\annotation_" + fileName, FileMode.CreateNew);
                        //generate setdata object to save annotation info
                        IDataObject dObj = (IDataObject)Broker.CreateInstance("IDataObject", "DEFAULT");
                        dObj.Init(null);
                        // The tag and source repository id are stored alongside the ROID arrays.
                        DAIUtil.SetInt32Value(dObj,
                            DicomDataDictionaryTypes.DD_PERFORMER_TAG.PERFORMER_TAG, (int)performerStatusTag);
                        DAIUtil.SetStringValue(dObj,
                            DicomDataDictionaryTypes.DD_SOURCE_REPOSITORY_ID.SOURCE_REPOSITORY_ID, srcRepId);
                        if (choosenAnnotations.Count > 0)
                        {
                            // Each set member is cast to IPersistentDataObject and only its ROID
                            // is stored; the array is sized from Count, so the enumeration must
                            // yield exactly that many items.
                            string[] choosenAnnotationsArray = new string[choosenAnnotations.Count];
                            IEnumerator choosenAnnotationsEnumarator = choosenAnnotations.GetEnumerator();
                            int i = 0;
                            while (choosenAnnotationsEnumarator.MoveNext())
                            {
                                choosenAnnotationsArray[i] = ((IPersistentDataObject)choosenAnnotationsEnumarator.Current).ROID;
                                i++;
                            }
                            DAIUtil.SetStringArrayValue(dObj,
                                DicomDataDictionaryTypes.DD_PERSISTENT_CHOSEN_ANNOTATIONS_CONTAINER.PERSISTENT_CHOSEN_ANNOTATIONS_CONTAINER, choosenAnnotationsArray);
                        }
                        if (choosenTemplates.Count > 0)
                        {
                            string[] choosenTemplatesArray = new string[choosenTemplates.Count];
                            int i = 0;
                            IEnumerator choosenTemplateEnumarator = choosenTemplates.GetEnumerator();
                            while (choosenTemplateEnumarator.MoveNext())
                            {
                                choosenTemplatesArray[i] = ((IPersistentDataObject)choosenTemplateEnumarator.Current).ROID;
                                i++;
                            }
                            DAIUtil.SetStringArrayValue(dObj,
                                DicomDataDictionaryTypes.DD_PERSISTENT_CHOSEN_TEMPLATE_CONTAINER.PERSISTENT_CHOSEN_TEMPLATE_CONTAINER, choosenTemplatesArray);
                        }
                        IDataObjectOutputStream dOutStream = (IDataObjectOutputStream)Broker.CreateInstance(
                            "IDataObjectOutputStream", "BINARY_STREAMER");
                        // The data object is serialized by the binary streamer into the file
                        // stream, which the finally block closes.
                        dOutStream.WriteDataObject(outStream, dObj);                       
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure becomes a FailException: an existing one is rethrown as is, any
                // other is wrapped with its type name, and it leaves ReleaseResources after that
                // method's finally block runs.
                Log.LogWarning(LogEvent.performer,"Annotation information could not be obtained, Caught exception: " + ex.GetType().FullName);
                // Rethrow the exception
                if (ex is FailException)
                {
                    throw;
                }
                throw new FailException("Annotation information could not be obtained, Caught exception: " + ex.GetType().FullName, ex);
            }
            finally
            {
                //stream needs to be closed
                if (outStream != null)
                {
                    outStream.Close();
                }
            }
        }

        /// <summary>
        /// Starts the log, if LogEvent is on.
        /// </summary>
        protected override void StartLog()
        {
            // Start logging is skipped entirely when the performer log event is off.
            if (LogEvent.performer.isOn)
                base.StartLog();

        }
        /// <summary>
        /// Finsihed log
        /// </summary>
        /// <param name="prefix"></param>
        protected override void FinishedLog(string prefix)
        {
            // A failed performer always gets the base finish log; otherwise, with logging off,
            // progress is only set to complete and a garbage collection is suggested.
            if (LogEvent.performer.isOn || this.Status == PerformerStatus.PERFORMER_FAILED)
                base.FinishedLog(prefix);
            else
            {
                UserProgress = 1f;
                GarbageCollector.SuggestGC();
            }
        }

        /// <summary>
        /// Destructor to execute <see cref="Destroy"/> method
        /// </summary>
        ~ExportToVRPerformer()
        {
            // Runs Destroy when the performer is finalized.
            Destroy();
        }

        /// <summary>
        /// Resumes the job based on user's action
        /// </summary>
        /// <param name="actionToTake"></param>
        public void Resume(IDataObject actionToTake)
        {
            // Acts only while a spanning wait is set up. The action is stored even when the tag is
            // absent, but the wait is released only when the tag was found; WarnUserAboutSpanning
            // reads the stored action after it wakes.
            if (this.resumeEventObject != null)
            {
                bool found = false;
                int transientActionTag = DAIUtil.GetInt32Value(actionToTake,
                    (int)DicomDataDictionaryTypes.DD_TRANSIENT_RESUME_ACTION.TRANSIENT_RESUME_ACTION, ref found);
                this.userAction = (UserAction)transientActionTag;
                if (found)
                {
                    lock (this)
                    {
                        this.resumeEventObject[0].Set();
                    }
                }
            }
        }
    }
}
