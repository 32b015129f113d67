/*
 * Runs an import or export transfer job as a step-driven Performer that hands most of the work to
 * a TransferPerformerDelegate. InitializeSteps works out the job kind from the input parameter
 * type and sets up a session table for messages. It then creates the delegate, registers with a
 * brokered resource-control plugin if one exists, and sets completion to the delegate's leaf
 * count. Any failure during that setup goes to HandleInitError. MakeProgress advances progress but
 * never completes the job by itself; ForcePerformerFinished does that. ReleaseResources closes the
 * job: it categorises store responses, records failure messages, sends the session messages to the
 * service log, removes an owned session table and unregisters from resource control.
 */
#region Namespaces

using System;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Configurables.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Services.SystemController;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using IOLogEvent = Zentevik.EvvaVex.Private.Base.Utilities.IO.LogEvent;
#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using Performer = Zentevik.EvvaVex.Private.Base.Job.Performer.Performer;
	/// <summary>
	/// The class implements a Performer that conforms to the IPerformer interface.
	/// </summary>
	public class DORLELIOTransferPerformer : Performer, ITransferPerformer, IResourceUsage, IResourceControlStatus
    {
        #region Data Members

        /// <summary>
        /// Created in InitializeSteps, so it is still null when initialization stops before that
        /// point. HandleInitError, ReleaseResources and AdjustOutParameters check for that.
        /// </summary>
        protected TransferPerformerDelegate transferDelegate;
        /// <summary>
        /// Set by CreateSessionTable. Only when this is true does ReleaseResources remove the
        /// session table.
        /// </summary>
        protected bool isSessionIdOwner = true;
		/// <summary>
		/// Reset at the start of InitializeSteps, set by HandleInitError, and passed on to the
		/// delegate's ReleaseResources.
		/// </summary>
		protected bool initFailed;
		/// <summary>
		/// Only ForcePerformerFinished sets this. PerformerIsFinished needs it, so reaching
		/// completion through progress alone never ends the job.
		/// </summary>
		private bool transferPerformerFinished;
        /// <summary>
        /// Flips on every call to MakeProgressSf2Mf while below half completion. It starts false,
        /// so the first call of each pair does not advance progress.
        /// </summary>
        private bool incrementProgressForSF2MF;
        protected string sessionStoreID;

        //ResourceCtrl
        private IResourceControlPlugin resourceCtrlPlugin;
        /// <summary>
        /// Stays null until InitializeSteps derives it, so TaskIdentity is null before then.
        /// </summary>
        private string performerType;   //Export, Import
        /// <summary>
        /// Both the time and the action stay null until the first Throttle or UnThrottle action
        /// arrives in Control.
        /// </summary>
        private DateTime? lastResourceCtrlActionTime = null;
        private string lastResourceCtrlAction = null;

        #endregion

        #region Constructors

		public DORLELIOTransferPerformer()
		{
		    this.name = "DORLELIOTransferPerformer";
		}

		#endregion

		#region Performer Implementation

		/// <summary>
		/// Validates the configuration.
		/// </summary>
		protected virtual void ValidateTargetConfig()
		{
            
		}

		protected virtual void ValidateSourceConfig()
		{
			
		}

		#region Execution Steps

		/// <summary>
		/// Initializes the steps.
		/// </summary>
		protected override void InitializeSteps()
		{
		    // Cleared on every run, so a failure flag from an earlier initialization doesn't reach
		    // ReleaseResources.
		    this.initFailed = false;
			try
			{
			    // When the parameters are rejected, no session table, delegate or plugin
			    // registration is created, and no exception goes to HandleInitError.
			    if (!this.VerifyInParametersOk())
			        return;

                this.transferPerformerFinished = false;

			    var dataObject = this.InParameters;
				var typeStr = dataObject.Type.ToString();
				// For example, a type "ExportFileInParam" gives "ExportFile". A type without
				// "InParam" makes LastIndexOf return -1, so Substring throws and the outer catch
				// sends it to HandleInitError.
				this.performerType = typeStr.Substring(0, typeStr.LastIndexOf("InParam"));

                //Create a session table to keep track of all the inserted images into datastore.
				SessionStoreUtils.CreateSessionTable(this, dataObject, out this.sessionStoreID, out this.isSessionIdOwner);

				// Created before validation and the roid checks, so later failures can be routed
				// to the delegate's own HandleInitError.
				this.transferDelegate = new TransferPerformerDelegate(dataObject, this.configData, this.interactive, this);
                
                // The broker may return null. In that case no registration happens and Control is
                // never driven by a plugin.
                this.resourceCtrlPlugin = (IResourceControlPlugin)Broker.GetBroker("DEFAULT").CreateInstance("IResourceControlPlugin");
                if (this.resourceCtrlPlugin != null)
                {
                    this.resourceCtrlPlugin.Register((IResourceUsage)this);
                }

                ((ISessionID)this.transferDelegate).SessionID = this.sessionStoreID; //save session ID for later use

				try
				{
					// Target is validated before source. A failure here calls FailExecution(4) and
					// returns, so HandleInitError and its session message are not used for
					// validation errors.
					this.ValidateTargetConfig();
					this.ValidateSourceConfig();
				}
				catch (Exception e)
				{
					Log.LogNonRecoverableError(LogEvent.performer, "Validation of configuration failed, Caught exception: " + e.GetType().FullName, e);
					this.FailExecution(4);
					return;
				}

				// Either a roid array or roid query pairs is enough. Only when both are null does
				// the FailException with error code 8 and sub-code 4097 reach HandleInitError
				// through the outer catch.
				var roidArray = TransferPerformerDelegate.GetROIDArray(dataObject, false);
				var roidQueryPairs = TransferPerformerDelegate.GetROIDQueryPairs(dataObject);

				if (roidArray == null && roidQueryPairs == null)
				{
					// Provide for more specific message on fail rather than NPE containing type
					const string errmsg =
						"Performer can not work without proper selected Roids for import or export";
					var fe =
						new FailException(errmsg)
							{
							    ErrorCode = 8,
							    SubErrorCode = 4097
							};
				    throw fe;
				}

				this.transferDelegate.Initialize(roidArray, roidQueryPairs);
				// Completion equals the delegate's leaf count. Both progress methods count against
				// it, and the SF2MF path counts against half of it.
				this.SetCompletion(this.transferDelegate.NumberOfLeaves);
			}
			catch (Exception e)
			{
				this.HandleInitError(e);
			}
		}

        

		/// <summary>
		/// Handles the exception that occurred during initialization of a Job.
		/// </summary>
		/// <param name="exception">The exception.</param>
		protected virtual void HandleInitError(Exception exception)
		{
			this.HandleInitError(exception, this.InParameters);
		}

        ///<summary>
        ///Handles the exception that occurred during initialization of a Job.
        ///</summary>
        ///<param name="exception">The exception.</param>
        ///<param name="dataObject">The data object given as input parameter.</param>
        protected virtual void HandleInitError(Exception exception, IDataObject dataObject)
		{
			// Set before anything else, so the flag holds even if the delegate call below throws.
			this.initFailed = true;

			// The delegate is absent when the failure came before it was created.
			if (transferDelegate != null)
			{
				transferDelegate.HandleInitError(exception, dataObject);
			}
			else
			{
				this.FailExecution(exception);
			}
            // Added whether or not the delegate existed. sessionStoreID is still null when the
            // failure came before CreateSessionTable.
            SessionStoreUtils.AddMessageToSessionTable(this.sessionStoreID, LogEvent.initFailure, new string[] { exception.Message }, null, null, null, 101);
		}

		/// <summary>
		/// Executes the abort.
		/// </summary>
		protected override void ExecuteAbort()
		{
			// Base abort runs first. The delegate is then aborted, and it must have been created
			// by InitializeSteps.
			base.ExecuteAbort();
			this.transferDelegate.ExecuteAbort();
		}

		/// <summary>
		/// Left empty so that the base class's default calculation never changes progress; only
		/// MakeProgress does.
		/// </summary>
		protected override void DefaultUserProgressCalculation()
		{
			
		}

		/// <summary>
		/// Makes the progress.
		/// </summary>
		protected override void MakeProgress()
		{
		    // Picks the counting scheme on every call from the delegate's current flag, not once
		    // at setup.
		    if (this.transferDelegate.SF2MFConversionRequired)
		    {
		        this.MakeProgressSf2Mf();
		    }
		    else
		    {
		        this.MakeProgressRegular();
		    }
		}

        /// <summary>
        /// Progress from here is normal
        /// </summary>
        private void MakeProgressRegular()
        {
            var progress = this.Progress;
            var completion = this.Completion;
            // With Completion 5, progress stops at 4. The last unit comes from
            // ForcePerformerFinished, which sets progress to Completion.
            if (progress < completion - 1)
            {
                this.SetProgress(progress + 1);
            }
            if (LogEvent.performer.isOn)
            {
                LogSet("makeProgress()");
            }
            // Fired even when progress did not move, so listeners still get one event per call.
            this.FirePerformerProgressChangedEvent();
        }

	    /// <summary>
	    /// Progress from here is not normal because all instances are imported twice from (multiframe to single frame)
	    /// </summary>
        private void MakeProgressSf2Mf()
        {
            var progress = this.Progress;
            // With Completion 10 the ceiling is 5. Progress rises by one on every second call,
            // reaching 5 after 10 calls, and it never goes past half.
            var completion = this.Completion / 2;
            if (progress < completion)
            {
                if (this.incrementProgressForSF2MF)
                {
                    this.SetProgress(progress + 1);
                    if (LogEvent.performer.isOn)
                    {
                        LogSet("makeProgress()");
                    }
                    this.FirePerformerProgressChangedEvent();
                }
                this.incrementProgressForSF2MF = !this.incrementProgressForSF2MF;
            }
            else
            {
                // Once past half, progress stays where it is but listeners are still notified on
                // each call.
                this.FirePerformerProgressChangedEvent();
            }
        }

	    /// <summary>
	    /// This function logs the error and its resolution for the failed job
	    /// to the session table. 
	    /// </summary>
	    /// <param name="targetRep">The target repository name.</param>
	    /// <param name="jobType">The job type.</param>
        private void AddServiceLogToSessionTable(string targetRep ,string jobType)
        {
            int subCode = 0;
            int errCode = 0;
            string failedObject = null;
            // failedObject stays null unless the delegate has both a push scheduler and a failed
            // data object.
            if ((this.transferDelegate.PushScheduler != null) && (this.transferDelegate.PushScheduler.FailedDataObject != null))
            {
                failedObject = ((IDataObject)this.transferDelegate.PushScheduler.FailedDataObject).Type;
            }
            var ctDicomNodeTag = 805380101u;
            var dataObject = this.InParameters;
            var repId = DAIUtil.GetStringValue(dataObject, ctDicomNodeTag);
            IConfigurationAccessLayer configAccess = ConfigurationAccessLayer.Instance;
            IDataObject repDef = configAccess.GetRepositoryDefinition(repId);
            var repName = DAIUtil.GetStringValue(repDef, 805376087u);
            // When the resource lookup returns null, the raw configured name is shown instead.
            string repositoryName = ConnectivityErrorSupport.ResolveTextViaResourceManager(repName);
            if (repositoryName == null)
            {
                repositoryName = repName;
            }
            // Without out parameters, both codes stay 0 when they are passed to
            // GetErrorAndResolution.
            if (this.OutParameters != null)
            {
                subCode = DAIUtil.GetInt32Value(this.OutParameters, 805380117u);
                errCode = DAIUtil.GetInt32Value(this.OutParameters, 805377101u);
            }
            BaseLogEvent baseLogEvent;
            string[] eparams;
            string[] resol; 
            // The event, its parameters and the resolution text all come from the code pair. This
            // method only forwards them to the session table.
            ConnectivityErrorSupport.GetErrorAndResolution(subCode, errCode, targetRep, repositoryName, failedObject, jobType, out baseLogEvent, out eparams, out resol);
            SessionStoreUtils.AddMessageToSessionTable(this.sessionStoreID, baseLogEvent, eparams, resol, 101);   
        }

        protected override bool PerformerIsFinished(int currentProgress, int currentCompletion)
		{
			// Both conditions are needed: progress must reach completion and
			// ForcePerformerFinished must have set the flag.
			return currentProgress >= currentCompletion && this.transferPerformerFinished;
		}

	    /// <summary>
		/// Executes the step.
		/// </summary>
		protected override void ExecuteStep()
		{
			this.transferDelegate.ExecuteStep();
		}

        /// <summary>
        /// When the transfer delegate has a progress attribute, the out parameters
        /// are replaced by the tags copied from the hierarchy for that attribute.
		/// </summary>
        protected override void AdjustOutParameters()
		{
            // Otherwise the out parameters stay as set by DetermineOutParameters or
            // SetSubStatusCode.
            if (this.transferDelegate != null && this.transferDelegate.ProgressAttribute != null)
            {
                IDataObject outParams;
                outParams = this.transferDelegate.CopyTagsFromHierachy(this.transferDelegate.ProgressAttribute);
                this.OutParameters = outParams;
            }
		}

		/// <summary>
		/// Acquires the resources of the performer and of the transfer delegate.
		/// </summary>
		/// <exception cref="Exception">Throws if it failes to acquire the resources.</exception>
		protected override void AcquireResources()
		{
			base.AcquireResources();
            // The base resources are acquired before the delegate's, so the delegate is not
            // reached if the base throws.
            this.transferDelegate.AcquireResources();
		}

		/// <summary>
		/// Releases the resources.
		/// </summary>
		/// <param name="newStatus">The new status.</param>
		/// <exception cref="Exception">Throws if the method fails to release the acquired resources.</exception>
		protected override void ReleaseResources(int newStatus)
		{
			// The base release runs first and doesn't depend on whether a delegate exists.
			base.ReleaseResources(newStatus);
            var errorCode = 0;
            if (this.transferDelegate != null)
			{
                // Store responses are categorised before the delegate releases, so the result
                // reflects the state before release. Any non-zero value later fails the job.
                errorCode = this.transferDelegate.CategorizeStoreResponses(newStatus, this.sessionStoreID);
				try
				{
                    this.transferDelegate.ReleaseResources(true, this.initFailed, newStatus);
				}
				catch(FailException fe)
				{
					//Need to mark the performer as failed if release resources fails
                    errorCode = 4;
				}
			}
            // Failure messages are written either for status 4 or when categorisation or release
            // produced code 4, and only if a session table exists.
            if (newStatus == 4 || errorCode == 4)
			{
                    if (this.sessionStoreID != null)
                    {
						    IConfigurationAccessLayer configAccess = ConfigurationAccessLayer.Instance;
						    var repositoryId = DAIUtil.GetStringValue(this.InParameters, 805380097u);
						    IDataObject repDef = configAccess.GetRepositoryDefinition(repositoryId);
							var repName = DAIUtil.GetStringValue(repDef, 805376087u);
                            string repositoryName = ConnectivityErrorSupport.ResolveTextViaResourceManager(repName);
                            if (repositoryName == null)
                            {
                                repositoryName = repName;
                            }

							// Only ExportFile and ImportFile jobs get the detailed service entry.
							// Every job kind gets the generic failure message below.
							if (this.performerType == "ExportFile" || this.performerType == "ImportFile")
							{
								//add error to service database
                                AddServiceLogToSessionTable(repositoryName, this.performerType);
							}

							SessionStoreUtils.AddMessageToSessionTable(this.sessionStoreID, LogEvent.dorlelioGenericFail, new string[] { this.performerType, repositoryName }, null, null, null, 101);
                    }
			}

            // Logging and cleanup happen only for statuses 3 and 4; other statuses leave the
            // session table in place.
            if (newStatus == 3 || newStatus == 4)
			{
                    if (this.sessionStoreID != null)
                    {
                        // Status 4 or error code 4 logs at level 4. For example, status 3 with
                        // error code 0 logs at -1.
                        var logLvl = newStatus == 4 || errorCode == 4 ? 4 : -1; 
                        SessionStoreUtils.LogAllMessagesInSessionTableToService(this.sessionStoreID, logLvl);

                        // A session table this performer did not create is left for its owner to
                        // remove.
                        if (this.isSessionIdOwner)
                        {
                            //remove the session table owned by this performer
                            SessionStore.Instance.RemoveSessionTable(this.sessionStoreID);
                            // Cleared so later calls see no session and skip session handling.
                            this.sessionStoreID = null;
                        }

                        // Unregistering sits inside the session check, so it happens only when a
                        // session ID exists.
                        if (this.resourceCtrlPlugin != null)
                        {
                            this.resourceCtrlPlugin.Unregister((IResourceUsage)this);
                            // Cleared after unregistering, so a second release with status 3 or 4
                            // does not unregister twice.
                            this.resourceCtrlPlugin = null;
                        }
                    }
				
			}

            // Runs after the session messages are logged and cleaned up, and uses whatever
            // non-zero code categorisation or release produced.
            if (errorCode != 0)
			{
				this.FailExecution(errorCode);
			}
		}

		/// <summary>
		/// See comments for <see cref="Performer.CancelRequest()"/> 
		/// </summary>
		public override void CancelRequest()
		{
			// Base cancel runs first, then the delegate, which must already exist.
			base.CancelRequest();
			this.transferDelegate.CancelRequest();
		}

        public virtual void InitializeProgressTracker(IPushExtension pushExtension)
        {
            this.transferDelegate.InitializeProgressTracker(pushExtension);
        }

        public virtual void ProcessDataObject(IDataObject dataObject)
        {
            this.transferDelegate.ProcessDataObject(dataObject);
        }

        public virtual void ProcessLeaf(IDataObject dataObject)
        {
            this.transferDelegate.ProcessLeaf(dataObject);
        }

        /// <summary>
        /// Always true here; subclasses may override it.
        /// </summary>
        public virtual bool IsLastStopMarker { get { return true; }}

	    public virtual void ForcePerformerFinished()
		{
            // Sets both conditions PerformerIsFinished checks. Without this call, MakeProgress
            // alone never finishes the job.
            this.SetProgress(this.Completion);
            this.transferPerformerFinished = true;
        }

		public virtual IDataObject DetermineOutParameters(IDataObject outParams, int newStatus)
		{
			// Stores and returns the same object without changing it. newStatus is not used here.
			this.OutParameters = outParams;
            return outParams;
		}

		public virtual void CommitTransferredImages(bool imagesTransferred)
		{
		}

		public virtual void SetHanging(bool hangingMode)
		{
			// Leaving hanging mode also removes the sub-status code that SetSubStatusCode may have
			// added.
			if (hangingMode)
			{
				StartHanging();
			}
			else
			{
				StopHanging();
				RemoveSubStatusCodeAttribute();
			}

		}

		public virtual void SetSubStatusCode(int subStatusCode)
		{
			var outParams = this.OutParameters;
			if(outParams == null)
			{
				// With no out parameters yet, an empty data object is created so that the
				// sub-status code has a place to go.
				outParams = DataItemsFactoryUtil.CreateIDataObject(null);
				outParams.Init(null);
			}
			IDataObjectWriteAccess outParamsWA = (IDataObjectWriteAccess)outParams;
            outParamsWA.SetInt32(805377110u, 5, -1, new int[] { subStatusCode });
			// Assigned back even when the object already existed, so the setter runs in both
			// cases.
			this.OutParameters = outParams;
		}

        private void RemoveSubStatusCodeAttribute()
		{
            var outParams = this.OutParameters;

            // When there are no out parameters or no sub-status attribute, nothing changes and the
            // setter is not called.
            if (outParams != null && outParams.HasAttribute(805377110u))
			{
                IDataObjectWriteAccess outParamsWA = (IDataObjectWriteAccess)outParams;
                outParamsWA.RemoveTag(805377110u);
				this.OutParameters = outParams;
			}
		}

        #region ***ResourceControlEvents***

        public virtual void Control(IResourceControlAction action)
        {
            bool controlAction = false;

            // The action types are matched ordinally and exactly, so "throttle" or "Unthrottle"
            // fall through to the failure log.
            if (action.ActionType.Equals("Throttle", StringComparison.Ordinal))
            {
                //keep track of the resource control actions taken by this DORLELIOTransferPerformer
                this.lastResourceCtrlAction = "Throttle";
                // The action is recorded before the delegate check, so LastResourceControlAction
                // changes even when there is no delegate to throttle.
                this.lastResourceCtrlActionTime = DateTime.Now;

                if (IOLogEvent.SuspendResume.isOn)
                {
                    Log.LogInfo(IOLogEvent.SuspendResume, "Received throttle performer action, jobTYpe = " + this.performerType);
                }

                controlAction = true;
                // This is an unboxing cast, so "Rate" must hold a boxed int; any other type throws
                // InvalidCastException out of Control.
                int throttleRate = (int)action.Properties["Rate"];
                if (this.transferDelegate != null)
                {
                    Log.LogInfoAlways(LogEvent.performer, "The system is in acquisition mode. Network usage of export tasks will be restricted to " + throttleRate + " kbps.");
                    this.transferDelegate.Throttle(throttleRate);
                }
            }
            else if (action.ActionType.Equals("UnThrottle", StringComparison.Ordinal))
            {
                //keep track of the resource control actions taken by this DORLELIOTransferPerformer
                this.lastResourceCtrlAction = "UnThrottle";
                this.lastResourceCtrlActionTime = DateTime.Now;

                if (IOLogEvent.SuspendResume.isOn)
                {
                    Log.LogInfo(IOLogEvent.SuspendResume, "Received Unthrottle performer action, jobTYpe = " + this.performerType);
                }

                controlAction = true;

                if (this.transferDelegate != null)
                {
                    Log.LogInfoAlways(LogEvent.performer, "The system is no longer in acquisition mode. Export tasks will run normally.");
                    this.transferDelegate.Unthrottle();
                }
            }

            // Any other action type, or a null one, is logged as failed and changes no state.
            if (!controlAction)
            {
                string error = "The control action cannot be interpreted. No action taken";
                Log.LogFailed(LogEvent.performer, error);
            }
        }

        /// <summary>
        /// To implement IResourceUsage interface.
        /// </summary>
        public virtual string TaskIdentity
        {
            get
            {
                return this.performerType;
            }
        }

        /// <summary>
        /// Implementation of IResourceUsage.LastResourceControlAction
        /// </summary>
        public string LastResourceControlAction 
        { 
            get
            {
                return this.lastResourceCtrlAction;
            }
        }

        public DateTime? LastResourceControlActionTime
        {
            get
            {
                return this.lastResourceCtrlActionTime;
            }
        }

        #endregion
        #endregion
		#endregion
	}
}
