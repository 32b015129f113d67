namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	using Zentevik.EvvaVex.Private.Base.Job.Performer;
	using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
	using Zentevik.EvvaVex.Private.Connectivity.Utilities;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
	using System.Threading;

	/// <summary>
	/// DORLELIOTransferPerformerInteractive supports the Push Model performer.
	/// Performs the actual Push of the requested data objects from source to target.
	/// Push is performed in the interactive mode of operation
	/// </summary>
	public class DORLELIOTransferPerformerInteractive : InteractivePerformer, ITransferPerformer,
		Zentevik.EvvaVex.Private.Interfaces.Job.Performer.IPkgPerformer,
		Zentevik.EvvaVex.Public.Interfaces.Job.Performer.IPerformer,
		Zentevik.EvvaVex.Private.Interfaces.Job.Performer.IScheduleData
	{
		/// <summary>
		/// Identifies the control that is used for submitting ROIDs to the interactive performer
		/// </summary>
		private const string addROIDSControl = "AddROIDsControl";

		/// <summary>
		/// Identifies the control that is used to query the status of the ROIDs exported
		/// </summary>
		private const string exportStatusControl = "InteractiveExportStatusControl";

		/// <summary>
		/// Identifies the data type for the IDataObject returned from querying the status of the
		/// Interactive Performer
		/// </summary>
		private const string getDataObject = "InteractiveExportStatus";

		/// <summary>
		/// Indicates whether the performer has been setup completely i.e. it is ready to initiate
		/// data transfer
		/// </summary>
		private bool initDone;

		/// <summary>
		/// Indicates whether the performer is currently waiting for data to be submitted to it, after
		/// doing the required setup to start data transfer
		/// </summary>
		private bool waitBeforeExecuteStep;

		/// <summary>
		/// The delegate used for performing some of the tasks that requires different handling based
		/// on the configuration of the job
		/// </summary>
		protected TransferPerformerDelegate transferDelegate;

		/// <summary>
		/// The schedule handling pull of data objects from the source
		/// </summary>
		private PullScheduler pullScheduler;

		/// <summary>
		/// ROIDs that have been pushed close to transferred till the point of query
		/// </summary>
		internal Zentevik.EvvaVex.Private.Base.Utilities.Collections.OrderedCollection roidsPushedSoFar;

		/// <summary>
		/// Flag to specify whether InitializeSteps() execution was successful or not
		/// This knowledge may be necessary later in the job execution process 
		/// </summary>
		protected bool initFailed;

		/// <summary>
		/// The count of the number of stop markers that are required to be ignored
		/// This may be the case in situations when the pull process has finished all its execution
		/// space, and then the subsequent SetData() calls are expected to restart the pull process
		/// </summary>
		private int nrStopMarkersToIgnore = 0;

		/// <summary>
		/// The DataScheduler instance that handles the ROIDs that have been submitted
		/// to the performer
		/// </summary>
		private DataScheduler dataScheduler;

		/// <summary>
		/// Flag to specify that the data transfer through the transfer performer has finished
		/// </summary>
		private bool transferPerformerFinished;

		/// <summary>
		/// The Id of the session that is currently in progress from the point of view of this job
		/// Sessions are used to group logging information together for retrieval by clients in future
		/// </summary>
		protected string sessionStoreID = null;


        /// <summary>
        /// True only when CreateSessionTable created the session table for this job; only then is
        /// it removed again in ReleaseResources, so a table shared with another job is left alone.
        /// </summary>
        protected bool isSessionIdOwner = false;
		/// <summary>
		/// Default constructor for the Interactive DORLELIOTransferPerformer
		/// Sets the name and initializes the data scheduler
		/// </summary>
		public DORLELIOTransferPerformerInteractive()
		{
			this.name = "DORLELIOTransferPerformerInteractive";
			this.dataScheduler = new DataScheduler("DataScheduler", this);
		}

		/// <summary>
		/// Routine for validating the configuration of the target of the job
		/// Dummy implementation for safety of derived classes
		/// </summary>
		protected virtual void ValidateTargetConfig()
		{
		}

		/// <summary>
		/// Routine for validating the configuration of the source of the job
		/// Dummy implementation for safety of derived classes
		/// </summary>
		protected virtual void ValidateSourceConfig()
		{
		}

		/// <summary>
		/// Overridden InitializeSteps() for Interactive performer
		/// Performs the general initialization and if the in-parameters allow it calls the method
		///	LazyInitialize() which will do the final initialization.
		/// </summary>
		protected override void InitializeSteps()
		{
			// Both the flag and the collection are reset before any early return, so
			// ReleaseResources and RoidsExportedAttribute never see values left over from an
			// earlier run.
			this.initFailed = false;
			this.roidsPushedSoFar = new Base.Utilities.Collections.OrderedCollection();
			try
			{
				if (!VerifyInParametersOk())
				{
					// If the in-parameters are rejected, transferDelegate stays null and the data
					// scheduler is not started. Later overrides that call the delegate directly,
					// such as ExecuteAbort and CancelRequest, assume it exists.
					return;
				}
				IDataObject dataObject = InParameters;
				SessionStoreUtils.CreateSessionTable(this, dataObject, out sessionStoreID, out isSessionIdOwner);
				this.transferDelegate = new TransferPerformerDelegate(dataObject, configData, interactive, this);
				((Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities.ISessionID)this.transferDelegate).SessionID = sessionStoreID;
				try
				{
					this.ValidateTargetConfig();
					this.ValidateSourceConfig();
				}
				catch (System.Exception error)
				{
					Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.performer, "Validation of configuration failed, Caught exception: " + error.GetType().FullName, error);
					FailExecution((int)Public.Interfaces.Job.Performer.PerformerStatus.executionFailed);
					return;
				}
				string[] roidArray = TransferPerformerDelegate.GetROIDArray(dataObject, false);
				IDataObject[] roidQueryPairs = TransferPerformerDelegate.GetROIDQueryPairs(dataObject);
				// Lazy initialization runs now only when the in-parameters already carry ROIDs or
				// query pairs. Otherwise it is deferred until ScheduleData receives the first
				// submitted data.
				if ((roidArray != null && roidArray.Length > 0)
					|| (roidQueryPairs != null && roidQueryPairs.Length > 0))
				{
					LazyInitialize(roidArray, roidQueryPairs);
				}
				// The data scheduler is started last, so it only ever sees a fully constructed
				// delegate.
				dataScheduler.Start();
			}
			catch (System.Exception executionException)
			{
				HandleInitError(executionException);
			}
		}

		/// <summary>
		/// To handle any initialization error, store the status so that normal ReleaseResource
		/// processing can understand what happened, and add messages into session table
		/// </summary>
		/// <param name="e"> The exception that triggered the error </param>
		protected virtual void HandleInitError(System.Exception e)
		{
			HandleInitError(e, this.InParameters);
		}

		/// <summary>
		/// To handle any initialization error, store the status so that normal ReleaseResource
		/// processing can understand what happened, and add messages into session table
		/// </summary>
		/// <param name="e"> The exception that triggered the error </param>
		/// <param name="dataObject"> The in-parameters to the performer </param>
		protected virtual void HandleInitError(System.Exception e, IDataObject dataObject)
		{
			this.initFailed = true;
			// The delegate is told only when it exists, since the failure may have happened
			// before it was created in InitializeSteps.
			if (this.transferDelegate != null)
			{
				this.transferDelegate.HandleInitError(e, dataObject);
			}
			else
			{
				FailExecution(e);
			}

			SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.initFailure, new string[] { e.Message }, null,
				101);
		}

		/// <summary>
		/// Overridden ExecuteAbort
		/// calls the delegate's ExecuteAbort for performing the job configuration specific actions
		/// </summary>
		protected override void ExecuteAbort()
		{
			base.ExecuteAbort();
			this.transferDelegate.ExecuteAbort();
		}

		/// <summary>
		/// Dummy implementation
		/// </summary>
		protected override void DefaultUserProgressCalculation()
		{
		}

		/// <summary>
		/// Overrides the base class MakeProgress() to use the number of leaves pushed progress
		/// instead of the number of distinct objects that are transferred
		/// </summary>
		protected override void MakeProgress()
		{
			int currentProgress = this.Progress;
			// Progress is capped at Completion - 1 so that counting leaves alone never reaches
			// completion. Only ForcePerformerFinished sets progress to Completion. For example,
			// with Completion = 10, progress stops at 9 until the transfer is forced finished.
			if (currentProgress < this.Completion - 1)
			{
				this.SetProgress(currentProgress + 1);
			}
			if (LogEvent.performer.isOn)
			{
				this.LogSet("makeProgress()");
			}
			this.FirePerformerProgressChangedEvent();
		}

		/// <summary>
		/// Implements the IPerformer logic to specify when the performer intends to finish
		/// the job
		/// In the implementation here, the performer waits to finish until it has transferred all
		/// its current scheduled content and after the interactive done signal is sent to it
		/// orthogonally, the push continues after the progress is finished if interactive done is 
		/// not sent
		/// </summary>
		/// <param name="currentProgress"> the current progress achieved </param>
		/// <param name="currentCompletion"> the current completion for the progress </param>
		/// <returns> true if the performer is finished </returns>
		protected override bool PerformerIsFinished(int currentProgress, int currentCompletion)
		{
			// Three conditions must all hold before finishing: progress is complete, the transfer
			// has been forced finished, and no scheduled data is pending. The interactive-done
			// signal is then the deciding condition.
			if (currentProgress >= currentCompletion && transferPerformerFinished)
			{
                if (dataScheduler == null || !dataScheduler.HasData())
			    {
                    return interactiveDone;
			    }
                
			}
			return false;
		}


		/// <summary>
		/// Overrides the ExecuteStep() for interactive DORLELIOTransferPerformer
		/// Checks if we have expended the initial completion space this performer has, and if yes,
		/// waits until additional data is dynamically submitted
		/// </summary>
		protected override void ExecuteStep()
		{
			// Need to do this check here since TransferPerformer processes all execution in its executeStep()
			// and this is not in-line with what the IPerformer model expects
			lock (this)
			{
				// The wait happens only when no lazy initialization has run yet, no more data may
				// be added, and the scheduler still holds queued data. LazyInitialize pulses this
				// monitor once initDone is set, which releases the step so the delegate has
				// something to transfer.
				if (!initDone && InteractiveDone && dataScheduler.HasData())
				{
					waitBeforeExecuteStep = true;
					try
					{
						Monitor.Wait(this); // wait until pull threads have something to send or "END" occurs
					}
					catch (ThreadInterruptedException)
					{
					}
				}
			}
			// This runs outside the lock so that SetData, GetData and LazyInitialize can take the
			// monitor while the delegate is transferring.
			this.transferDelegate.ExecuteStep();
		}

		/// <summary>
		/// Overridden AdjustOutParameters as a side effect the out Parameters are created and set in the
		/// OutParameters property
		/// </summary>
		protected override void AdjustOutParameters()
		{
			uint[] progressAttribute = this.transferDelegate == null ? null : this.transferDelegate.ProgressAttribute;
			if (null != progressAttribute)
			{
				IDataObject outDataObject = this.transferDelegate.CopyTagsFromHierachy(progressAttribute);
				this.OutParameters = outDataObject;
			}
		}

		/// <summary>
		/// Overridden AcquireResources
		/// Calls the delegate's AcquireResources in case Initialization was successful
		/// </summary>
		protected override void AcquireResources()
		{
			base.AcquireResources();
			if (this.initDone)
			{
				this.transferDelegate.AcquireResources();
			}
		}

		/// <summary>
		/// Overridden ReleaseResources
		/// Calls the delegate's ReleaseResources. If the status indicates success, we may
		/// need to send additional attributes in the out-parameters
		/// </summary>
		/// <param name="newStatus"> The new executionStatus of the performer </param>
		protected override void ReleaseResources(int newStatus)
		{
			base.ReleaseResources(newStatus);
			int storageStatus = 0;
			if (this.transferDelegate != null)
			{
				// Store responses are categorized before the delegate releases its resources. A
				// nonzero result fails the execution at the end of this method, after the session
				// messages have been logged.
				storageStatus = this.transferDelegate.CategorizeStoreResponses(newStatus, this.sessionStoreID);
				this.transferDelegate.ReleaseResources(this.initDone, this.initFailed, newStatus);
                if (this.transferDelegate.PullScheduler == null)
                {
                    this.pullScheduler = null;
                }
			}

			if (newStatus == (int)Public.Interfaces.Job.Performer.PerformerStatus.successful || newStatus == (int)Public.Interfaces.Job.Performer.PerformerStatus.executionFailed)
			{
				// sessionStoreID may be null if AcquireResources failed, in which case Status.failed and AcquireResources() would be called
				// and the InitializeSteps() would have never been executed
				if (this.sessionStoreID != null)
				{
					// -1 is passed when neither the new status nor the storage status reports
					// executionFailed.
					int newStatusBasedOnSessionStore = (newStatus == (int)Public.Interfaces.Job.Performer.PerformerStatus.executionFailed ||
						storageStatus == (int)Public.Interfaces.Job.Performer.PerformerStatus.executionFailed) ? (int)Public.Interfaces.Job.Performer.PerformerStatus.executionFailed : -1;
					SessionStoreUtils.LogAllMessagesInSessionTableToService(this.sessionStoreID, newStatusBasedOnSessionStore);
                    if (this.isSessionIdOwner)
                    {
                        Zentevik.EvvaVex.Private.Connectivity.Utilities.SessionStore.Instance.RemoveSessionTable(sessionStoreID);
                        // The ID is cleared so that a repeated release does not log or remove the
                        // same table again.
                        this.sessionStoreID = null;
                    }
				}
			}
			if (storageStatus != 0)
			{
				FailExecution(storageStatus);
			}
		}

		/// <summary>
		/// Cancels the transfer
		/// </summary>
		public override void CancelRequest()
		{
			base.CancelRequest();
			this.transferDelegate.CancelRequest();
		}

		/// <summary>
		/// Routine to initialize trackers for any pushed files. Not really used in the current
		/// incarnation of the CstorePerformer
		/// </summary>
		/// <param name="pushExtension"> The instance that needs to be tracked </param>
		public virtual void InitializeProgressTracker(IPushExtension pushExtension)
		{
			this.transferDelegate.InitializeProgressTracker(pushExtension);
		}

		/// <summary>
		/// Processes each data object that is pulled. Routine is stubbed for auto-routing
		/// and other performers
		/// </summary>
		/// <param name="dataObject"> The data object that is pulled </param>
		public virtual void ProcessDataObject(IDataObject dataObject)
		{
			this.transferDelegate.ProcessDataObject(dataObject);
		}

		/// <summary>
		/// Processes each leaf that is pushed. This helps the transfer performer
		/// keep track of the ROID's that it has pushed till the point of query
		/// </summary>
		/// <param name="dataObject"> The data object that is pulled </param>
		public virtual void ProcessLeaf(IDataObject dataObject)
		{
			string leafROID = null;
			if (dataObject is IPersistentDataObject)
			{
				leafROID = ((IPersistentDataObject)dataObject).ROID;
				lock (this)
				{
					this.roidsPushedSoFar.Add(leafROID);
				}
			}
			else if (LogEvent.performer.isOn)
			{
				Base.Utilities.Logging.Log.LogInfo(LogEvent.performer, "ROID info not present in Leaf");
			}

			this.transferDelegate.ProcessLeaf(dataObject);
		}

		/// <summary>
		/// Indicated whether the last STOP data, after additional data submission through addROIDs
		/// has been completed and none of the past requests after the stop will reach the pull
		/// process
		/// </summary>
		public virtual bool IsLastStopMarker
		{
			get
			{
				// Each read while markers remain to be ignored consumes one of them, so reading
				// this property has a side effect. With nrStopMarkersToIgnore = 2, the first two
				// reads return false and the third returns true.
				if (this.nrStopMarkersToIgnore == 0)
				{
					return true;
				}
				// This decrement is not locked here. Callers that must not race with SetData rely
				// on SetData holding the monitor.
				this.nrStopMarkersToIgnore--;
				return false;
			}
		}

		/// <summary>
		/// Routine to establish that the Transfer Performer is finished doing all its job
		/// </summary>
		public virtual void ForcePerformerFinished()
		{
			// Progress is forced to Completion, which MakeProgress never reaches by itself, so
			// PerformerIsFinished can see currentProgress >= currentCompletion.
			this.SetProgress(this.Completion);
			this.transferPerformerFinished = true;
		}

		/// <summary>
		/// Packs the ROIDs that have been pushed so far into an IDataObject so that the query can be performed easily
		/// The Out Params of the performer is also modified to contain this data if it has not been calculated before
		/// </summary>
		/// <param name="outParams"> The out parameters that need to be fixed </param>
		/// <param name="newStatus"> The new status that the performer has reached </param>
		/// <returns> IDataObject </returns>
		public virtual IDataObject DetermineOutParameters(IDataObject outParams, int newStatus)
		{
			string[] roidsExported = this.RoidsExportedAttribute;
			if (null == outParams)
			{
				outParams = (IDataObject)Base.Utilities.Brokering.Broker.GetBroker(null).CreateInstance("IDataObject");
				outParams.Init(null);
			}
			if (roidsExported != null)
			{
				((IDataObjectWriteAccess)outParams).SetDataROID(0x30018033, 18, -1, roidsExported);
			}
			// Unlike RoidsPushedSoFar, this reuses the caller's out-parameters when they are
			// given. The exported ROIDs are added to them only when at least one leaf has been
			// pushed.
			this.OutParameters = outParams;
			return outParams;
		}

		/// <summary>
		/// Commits any image transferred; no action by default
		/// </summary>
		/// <param name="imagesTransferred"> Whether images have been transferred </param>
		public virtual void CommitTransferredImages(bool imagesTransferred)
		{
		}

		/// <summary>
		/// Implements ISchedulingInformation method so that performed status is not reported unless required
		/// Hanging allows the process time to aggregate after the execution of the job has finished, so that the
		/// client can take an action after he has queried for the out-parameters of the job on completion.
		/// </summary>
		/// <param name="hangingMode"> Whether to set hanging or remove hanging </param>
        public void SetHanging(bool hangingMode)
        {

            if (hangingMode)
            {
                this.StartHanging();
            }
            else
            {
                this.StopHanging();
                // The sub-status is dropped only when hanging ends. While the job is hanging, a
                // client can still read it from the out-parameters.
                RemoveSubStatusCodeAttribute();
            }
        }

        /// <summary>
        /// Implements ISchedulingInformation method to set the status code of the job based on the 
        /// import export opearation performed in the Transfer performer.
        /// </summary>
        /// <param name="subStatusCode">Status code of the operation that was executed as part of Transfer.
        ///                               Applies only to YBR images.
        ///                               This indicated which operation was performed on the images before Transfer.
        ///                               If no operation is applicable then it will be set to -1.
        ///                               </param>
        public void SetSubStatusCode(int subStatusCode)
        {
            IDataObject dataObject = this.OutParameters;

            if (dataObject == null)
            {
                // A fresh object is created only when no out-parameters exist yet. Otherwise the
                // sub-status is written into the existing ones, so attributes already set are
                // kept.
                dataObject = DataItemsFactoryUtil.CreateIDataObject(null);
                dataObject.Init(null);
            }


            ((IDataObjectWriteAccess)dataObject).SetInt32(0x30011456, 5, -1, new int[] { subStatusCode });
            this.OutParameters = dataObject;
            
        }

		// Removed existing SubStatusCodeAttribute from the existing dataObject
		private void RemoveSubStatusCodeAttribute()
		{
			IDataObject dataObject = this.OutParameters;
            if ((dataObject != null) && dataObject.HasAttribute(0x30011456))
			{
				((IDataObjectWriteAccess)dataObject).RemoveTag(0x30011456);
				this.OutParameters = dataObject;
			}
		}

		/// <summary>
		/// Implements the IDataReceiver.SetData() method to provide dynamic ROIDS to the interactive
		/// transfer performer
		/// </summary>
		/// <param name="controlData"> specifies what the contents of valueDataObject are </param>
		/// <param name="valueDataObject"> object containing additional ROIDS </param>
		public override void SetData(IDataObject controlData, IDataObject valueDataObject)
		{
			// Block the read process on valueDataObject
			// Also locks against concurrent StopMarker handling during "last stop marker" handling
			// effectively postponing the threads 'last stop marker' handling until the valueDataObject
			// has been processed completely.
			lock (this)
			{
				if (LogEvent.interactivePerformer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.interactivePerformer, "Entering setData");
				}
				// The abort check comes before the status checks, so an aborted job rejects new
				// data whatever its status.
				if (this.AbortFlag)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.interactivePerformer, "Since abort is requested, do not add additional ROIDs." + "Instead throw a fail exception.");
					throw new Public.Exceptions.FailException("Setting additional data not possible once abort is requested.");
				}
				// Don't allow SetData calls once the last stop marker is read from the queue
				if ((this.Status != Public.Interfaces.Job.Performer.PerformerStatus.executionFailed)
					&& (this.Status != Public.Interfaces.Job.Performer.PerformerStatus.successful))
				{
					if (this.InteractiveDone)
					{
						throw new Public.Exceptions.FailException("Setting additional data not possible once " + "SetInteractiveDone() is called");
					}
					if (!controlData.Type.Equals(DORLELIOTransferPerformerInteractive.addROIDSControl))
					{
						Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.interactivePerformer, "Control data object received is not supported");
						throw new Public.Exceptions.FailException("Control data object received is not supported");
					}
					// The submitted data must name the same source as the in-parameters. A missing
					// source on either side is rejected just as a mismatch is.
					string source = DAIUtil.GetStringValue(valueDataObject, 0x30012005);
					string sourceInParameters = DAIUtil.GetStringValue(InParameters, 0x30012005);
					if ((source == null) || (sourceInParameters == null))
					{
						Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.interactivePerformer, "Source info is not present in data or in-parameters");
						throw new Public.Exceptions.FailException("Source info is not present in data or in-parameters");
					}
					if (!source.Equals(sourceInParameters))
					{
						Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.interactivePerformer, "Received different source than expected");
						throw new Public.Exceptions.FailException("Received source is:'" + source + "'" + ", instead of:'" + sourceInParameters + "'" + ".");
					}
					string[] roidArray = TransferPerformerDelegate.GetROIDArray(valueDataObject, false);
					IDataObject[] roidQueryPairs = TransferPerformerDelegate.GetROIDQueryPairs(valueDataObject);
					if ((roidArray == null || roidArray.Length <= 0)
						&& (roidQueryPairs == null || roidQueryPairs.Length <= 0))
					{
						// Data with neither ROIDs nor query pairs is ignored without an error, and
						// nothing is submitted to the scheduler.
						return;
					}
					// Submission happens under the monitor. This holds back a pull thread's
					// last-stop-marker handling until the scheduler has the new ROIDs.
					this.dataScheduler.SubmitData(valueDataObject);
				}
				else
				{
					Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.interactivePerformer, "Invalid SetData() call :Performer status is '" + Zentevik.EvvaVex.Private.InformationModels.Performer.DORLELIOPerformerConstants.performerStatusStrings[(int)this.Status] + "'");
					throw new Public.Exceptions.FailException("Invalid SetData call : Performer status is '" + Zentevik.EvvaVex.Private.InformationModels.Performer.DORLELIOPerformerConstants.performerStatusStrings[(int)this.Status] + "'");
				}

				if (LogEvent.interactivePerformer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.interactivePerformer, "Exiting setData");
				}
			}
		}

		/// <summary>
		/// Implements the IDataReceiver.GetData() method to provide the ROID's that have been processed
		/// by the transfer performer till the point of query
		/// Since this method is currently not invoked using a shared storage facility between the performer
		/// and the client, it may be called when the performer is executing, and fail since the Lock
		/// required to read the shared storage is not being released promptly
		/// </summary>
		/// <param name="controlData"> specifies what the contents of valueDataObject are </param>
		/// <returns> Return the response to the query </returns>
		public override IDataObject GetData(IDataObject controlData)
		{
			// Block to access the shared containers from the process pulling and pushing
			// remember if it is pulling then it is probably blocked on a waitUntilDone flag
			lock (this)
			{
				string controlCommand = controlData.Type;
				IDataObject dataObject = null;
				if (controlCommand.Equals(DORLELIOTransferPerformerInteractive.exportStatusControl))
				{
					// The result is built from a snapshot of roidsPushedSoFar taken while the
					// monitor is held.
					dataObject = this.RoidsPushedSoFar;
				}
				else
				{
					Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.interactivePerformer, "Control data object received is not supported for GetData()");
					throw new Public.Exceptions.FailException("Control data object received is not supported for GetData()");
				}
				return dataObject;
			}
		}

		/// <summary>
		/// Implements the ISetData.SetInteractiveDone method
		/// This method signals the process that no more data will be submitted with addROIDS() request.
		/// </summary>
		public override void SetInteractiveDone()
		{
			lock (this)
			{
				if (LogEvent.interactivePerformer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.interactivePerformer, "Entering Interactive Done");
				}
				base.SetInteractiveDone();
				// The data scheduler is told only after initialization. Before that, the
				// initialization path itself checks InteractiveDone.
				if (this.initDone && this.dataScheduler != null)
				{
					// after custom rule adds, we need to re-initialize roidsPendingProcessing for PullClient
					// Since no addData() may be called here, Instead tell the dataScheduler so, so it may initialize itself
					this.dataScheduler.SetInteractiveDone();
				}
				// No data is scheduled till now, this confirms that no data will ever be scheduled
				if (this.Completion == 0 && this.dataScheduler != null && !this.dataScheduler.HasData())
				{
					this.transferPerformerFinished = true;
				}
				if (this.pullScheduler != null)
				{
					// The pull thread blocks on interactive-done only when waitUntilDone is
					// configured, so the signal is forwarded only in that case.
					if (PullScheduler.waitUntilDone)
					{
						this.pullScheduler.SetInteractiveDone();
					}
				}
				if (LogEvent.interactivePerformer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.performer, "Exiting Interactive Done");
				}
			}
		}

		/// <summary>
		/// Schedules incoming dataobjects to transfer performer
		/// </summary>
		/// <param name="dataObject"> Data Receieved to transfer </param>
		public void ScheduleData(IDataObject dataObject)
		{
			if (LogEvent.performer.isOn)
			{
				Base.Utilities.Logging.Log.LogInfo(LogEvent.performer, "Entering scheduleData");
			}
			// Here the local flag changes meaning. After LazyInitialize it is true only if
			// initialization had already been done, so the ROIDs still have to be added as
			// additional ones.
			bool isInitDone = this.initDone;
			try
			{
				if (!isInitDone)
				{
					string[] roidArray = TransferPerformerDelegate.GetROIDArray(dataObject, false);
					IDataObject[] roidQueryPairs = TransferPerformerDelegate.GetROIDQueryPairs(dataObject);
					isInitDone = this.LazyInitialize(roidArray, roidQueryPairs);
				}
				else
				{
					this.AddAdditionalROIDs(dataObject);
					// These ROIDs were already added above, so the flag is cleared to stop the
					// block below from adding them a second time.
					isInitDone = false;
				}

				if (isInitDone)
				{
					this.AddAdditionalROIDs(dataObject);
				}
				if (LogEvent.performer.isOn)
				{
					Base.Utilities.Logging.Log.LogInfo(LogEvent.performer, "Exiting scheduleData");
				}
			}
			catch (System.Exception)
			{
				// The scheduler is cleared on any failure. The checks in SetInteractiveDone and
				// PerformerIsFinished treat a null scheduler as holding no data.
				this.dataScheduler = null;
				this.HandleInitError(new Public.Exceptions.InitializationException("Some problem during addition of roids to the performer"), dataObject);
			}

		}

		/// <summary>
		/// Performs the PerformerSteps execution post initialization parameters.
		/// Initializes the Transfer Performer
		/// Initializes the related Log Objects.
		/// Initializes Component Processes
		/// </summary>
		/// <param name="roidArray"> Store Parameter i.e ROID Array </param>
		/// <param name="roidQueryPairs"> Query Parameters </param>
		/// <returns> true if the initialization had already been done before </returns>
		private bool LazyInitialize(string[] roidArray, IDataObject[] roidQueryPairs)
		{
			lock (this)
			{
				// Returning true tells ScheduleData that this data was not consumed by
				// initialization and must be added through AddAdditionalROIDs.
				if (this.initDone)
				{
					return true;
				}
				this.transferDelegate.Initialize(roidArray, roidQueryPairs);
				this.pullScheduler = this.transferDelegate.PullScheduler;
				// The initial completion is the delegate's leaf count, for example 120 leaves
				// gives Completion = 120. AddAdditionalROIDs later raises it to the new total.
				this.SetCompletion(this.transferDelegate.NumberOfLeaves);
				this.transferDelegate.RoidsPendingForTransfer = true;
				
				// if waiting for input, restart the performer steps
				if (this.IsWaitingForInput)
				{
					this.ResumeFromWaitingForInput();
				}
				// How can this happen? Do NOT wonder this might fire off a pullScheduler.SetInteractiveDone(),
				// if so the transfer ends successful without having transfered anything. Well, happened already
				// with the SetInteractiveDone() being synchronized on this. However, so far found no explanation for
				// this happening and how it might be fixed. However it was clear that this must not happen before.
				if (this.InteractiveDone)
				{
					if (this.pullScheduler != null)
					{
						if (PullScheduler.waitUntilDone)
						{
							this.pullScheduler.SetInteractiveDone();
						}
					}
				}
				// initDone is set only after the pull scheduler, completion and interactive-done
				// have been wired up, so readers of initDone never see partial setup.
				this.initDone = true;

				// This lock re-enters the monitor already held by this thread. Pulse requires the
				// monitor to be owned, so the outer lock is what makes it valid.
				lock (this)
				{
					// Signal for ExecuteSteps to exit the wait loop and finish the execution
					if (waitBeforeExecuteStep)
					{
						Monitor.Pulse(this);
					}
				}
				return false;
			}
		}

        private void AddAdditionalROIDs(IDataObject dataObject)
        {
            string[] roidArray = TransferPerformerDelegate.GetROIDArray(dataObject, false);
            if (roidArray == null)
            {
                IDataObject[] roidQueryPairs = TransferPerformerDelegate.GetROIDQueryPairs(dataObject);
                // When no plain ROIDs are given, the query pairs are resolved against the source
                // into ROIDs before they are added.
                roidArray = transferDelegate.PerformQueryOnSource(roidQueryPairs);
            }
            transferDelegate.PullClient.AddAdditionalRoids(roidArray, transferDelegate.allowFrameSelection);
            this.transferDelegate.PushScheduler.AddAdditionalROIDs(roidArray);
            // This overwrites the counter with the push scheduler's current stop marker count
            // rather than adding to it, so markers counted earlier are re-based here.
            this.nrStopMarkersToIgnore = this.transferDelegate.PushScheduler.NumberOfStopMarkers;
            //this.Completion is continually increasing, no correspondence with progress, but have to do this :(
            // set it to what it actually will receive after transfer
            // This is the only sane number to set
            int completion = this.transferDelegate.NumberOfLeaves;
            // Completion is reset to the delegate's total leaf count rather than incremented, so
            // it tracks everything to be received, including earlier ROIDs.
            this.SetCompletion(completion);
            this.transferDelegate.RoidsPendingForTransfer = true;
            this.transferDelegate.transferProgressTracker.Completion = completion;
            if (this.transferDelegate.BeginStoringInstanceRequired)
            {
                transferDelegate.SendBeginStoringInstances(roidArray);
            }
            // if waiting for input progress update signal
            if (this.IsWaitingForInput)
            {
                this.ResumeFromWaitingForInput();
                if (this.nrStopMarkersToIgnore > 0)
                {
                    // Resources are acquired again only when stop markers are pending, meaning an
                    // earlier pull had already reached its stop and released them.
                    transferDelegate.AcquireResources();
                }
            }
            else if (this.InteractiveDone)
            {
                transferDelegate.AcquireResources();
            }
            // now restart the pull from storage by signalling dataScheduler about new roids to push
            pullScheduler.RestartPull();
        }

		/// <summary>
		/// Returns an IDataObject that contains an IDataObject containing the ROIDs that have
		/// been pushed up to the point of query
		/// </summary>
		private IDataObject RoidsPushedSoFar
		{
			get
			{
				IDataObject dataObject = null;
				dataObject = (IDataObject)Base.Utilities.Brokering.Broker.GetBroker("DEFAULT").CreateInstance("IDataObject");
				dataObject.Init(getDataObject);
				if ((dataObject != null) && (dataObject is ISetDictionary) && (dataObject is IGetDataDictionary))
				{
					IDataDictionary dict = ((IGetDataDictionary)dataObject).Dictionary;
					if (dict == null)
					{
                        ((ISetDictionary)dataObject).Dictionary = Private.Base.Utilities.DataAccess.DAIDictionaryUtil.PIMMultiDictionary;  
					}
				}

				string[] roidsExported = this.RoidsExportedAttribute;
				if (roidsExported != null)
				{
					((IDataObjectWriteAccess)dataObject).SetDataROID(0x30018033, 18, -1, roidsExported);
				}
				return dataObject;
			}
		}

		/// <summary>
		/// Returns a Collection of strings representing the roidsPushedSoFar ordered collection
		/// to the out parameter of roidsPushedSoFar property
		/// </summary>
		private string[] RoidsExportedAttribute
		{
			get
			{
				if (this.roidsPushedSoFar.Count == 0)
				{
					return null;
				}
				// The collection is copied into a new array, so callers never hold the live
				// collection. An empty collection gives null, not an empty array.
				string[] outArray = new string[this.roidsPushedSoFar.Count];
				for (int i = 0; i < this.roidsPushedSoFar.Count; i++)
				{
					outArray[i] = (string)this.roidsPushedSoFar[i];
				}
				return outArray;
			}
		}
    }
}
