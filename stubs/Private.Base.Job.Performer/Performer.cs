// Stand-in for the platform's performer base: the job lifecycle (start values, a thread per run, InitializeSteps, acquire, one ExecuteStep per completion unit, release), failure codes, out-params and progress events.
using System;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public abstract class Performer : IPerformer, Zentevik.EvvaVex.Private.Base.Utilities.ICancel, IGetDataDictionary
    {
        /// <summary>Out-param: the failure code given to FailExecution, 0 when the job succeeded.</summary>
        public const uint ErrorCodeTag = 805377101u;
        /// <summary>Out-param: the sub code given as second argument to FailExecution.</summary>
        public const uint SubErrorCodeTag = 805380117u;
        /// <summary>Failure code for missing in-params (the code's own calls use 8 for that too).</summary>
        public const int InParametersErrorCode = 8;
        /// <summary>Failure code for an exception that ended a step (a FailException's own ErrorCode when it has one).</summary>
        public const int ExceptionErrorCode = 1;

        /// <summary>Steps of a one-step job (a performer that sets it as its completion starts out as a success).</summary>
        protected const int completionSuccess = 1;
        /// <summary>Failure code: in-params or configuration data missing or not usable.</summary>
        protected const int completionBadData = StatusCode.ERR_INPARS;
        /// <summary>Failure code: an internal error ended the work.</summary>
        protected const int completionInternalError = StatusCode.ERR_INTERNAL;
        /// <summary>Failure code: the work cannot be done by this device and is given up as done.</summary>
        protected const int completionOfficiallyDone = StatusCode.ERR_OFFICIALLY_DONE;
        /// <summary>Default-value markers of single-value writes (the value is written as given, no default).</summary>
        protected const int STRING_WITHOUT_DEFAULT_CHARACTER = 0;
        protected const int INT32_WITHOUT_DEFAULT_VALUE = 0;
                /// <summary>In-param: id of the repository the job works on.</summary>
        protected const uint REPOSITORY_ID = TagConstants.REPOSITORY_ID;
        /// <summary>In-param: label of the medium.</summary>
        protected const uint MEDIUM_LABEL = TagConstants.MEDIUM_LABEL;
        /// <summary>Repository configuration: home directory or device name.</summary>
        protected const uint HOME_DIR = TagConstants.HOME_DIR;

        private static readonly BaseLogEvent performerEvent = new BaseLogEvent().Init(1, 1, "Performer");

        /// <summary>Name of the performer, used for its thread and in log lines.</summary>
        protected string name;

        /// <summary>Configuration of the performer (its performer definition), or null when it has none.</summary>
        protected IDataObject configData;

        /// <summary>True for a performer that takes more data while it runs (an InteractivePerformer).</summary>
        protected bool interactive;

        private readonly object sync = new object();
        private IDataObject inParameters;
        private IDataObject outParameters;
        private PerformerStatus status = PerformerStatus.JobIdle;
        private PerformerRunMode runMode = PerformerRunMode.Normal;
        private int progress;
        /// <summary>-1 until SetCompletion: a performer that sets no number of steps runs its steps until one of them sets it (as the SCP performer does at the end of its association).</summary>
        private int completion = -1;
        private float userProgress;
        private volatile bool abortFlag;
        private volatile bool cancelFlag;
        private bool failed;
        private volatile bool hanging;
        /// <summary>True once the client said no more data will come (an interactive performer).</summary>
        protected volatile bool interactiveDone;
        private readonly object inputSync = new object();
        private volatile bool waitingForInput;
        private volatile bool disabled;
        private int errorCode;
        private int subErrorCode = -1;
        private Thread thread;
        private IAuditTrail auditTrailComponent;

        public event PerformerChangedEventHandler PerformerChanged;
        public event PerformerProgressChangedEventHandler PerformerProgressChanged;
        public event UserProgressChangedEventHandler UserProgressChanged;

        public string Name { get { return name; } }

        /// <summary>The performer's configuration; the scheduler sets it before the start values when the performer type has one.</summary>
        public virtual IDataObject ConfigData
        {
            get { return configData; }
            set { configData = value; }
        }

        public virtual PerformerRunMode RunMode
        {
            get { return runMode; }
            set { runMode = value; }
        }

        public PerformerStatus Status { get { lock (sync) return status; } }

        public IDataObject InParameters { get { return inParameters; } }

        /// <summary>The dictionary of the in-params; the patient information model's when they carry none.</summary>
        public virtual IDataDictionary Dictionary
        {
            get
            {
                DataObject data = inParameters as DataObject;
                return data != null && data.Dictionary != null ? data.Dictionary : DAIDictionaryUtil.PIMDictionary;
            }
        }

        public virtual string DataDictionaryIdIssuer { get { return Dictionary.DataDictionaryIdIssuer; } }
        public virtual string DataDictionaryIdModality { get { return Dictionary.DataDictionaryIdModality; } }
        public virtual string DataDictionaryIdVersion { get { return Dictionary.DataDictionaryIdVersion; } }

        public IDataObject OutParameters
        {
            get { return outParameters; }
            protected set { outParameters = value; }
        }

        /// <summary>Steps done so far.</summary>
        public int Progress { get { return progress; } }

        /// <summary>Steps in all, as set by SetCompletion.</summary>
        public int Completion { get { return completion; } }

        /// <summary>Fraction done (0..1) as shown to the user; setting it raises UserProgressChanged.</summary>
        public float UserProgress
        {
            get { return userProgress; }
            set
            {
                userProgress = value;
                UserProgressChangedEventHandler handler = UserProgressChanged;
                if (handler != null) handler(this, value);
            }
        }

        /// <summary>The audit trail component the performer's audit records go to.</summary>
        public IAuditTrail AuditTrailComponent
        {
            get
            {
                if (auditTrailComponent == null)
                    auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();
                return auditTrailComponent;
            }
        }

        /// <summary>True once an abort was asked for.</summary>
        public bool AbortFlag { get { return abortFlag; } }

        /// <summary>True once a cancel was asked for.</summary>
        public bool CancelFlag { get { return cancelFlag; } }

        /// <summary>In-params, the step to start at (0, or further to resume a job) and the run mode.</summary>
        public virtual void SetStartValues(IDataObject inParameters, int progress, PerformerRunMode runMode)
        {
            lock (sync)
            {
                if (status != PerformerStatus.JobIdle)
                    throw new FailException("Start values of " + name + " set while it is " + status);
                this.inParameters = inParameters;
                this.progress = progress;
                RunMode = runMode;
            }
        }

        /// <summary>Runs the job on a thread of its own; the end is signalled by PerformerChanged.</summary>
        public virtual void Start()
        {
            lock (sync)
            {
                if (status != PerformerStatus.JobIdle)
                    throw new FailException(name + " started while it is " + status);
                status = PerformerStatus.Running;
                thread = ThreadUtil.CreateThread(new ThreadStart(Run));
                thread.Name = name ?? GetType().Name;
            }
            FirePerformerChanged(PerformerStatus.Running);
            thread.Start();
        }

        /// <summary>Asks a running job to stop after its current step; it ends as Cancelled.</summary>
        public virtual void CancelRequest()
        {
            cancelFlag = true;
        }

        /// <summary>Asks a running job to stop now: ExecuteAbort breaks off the current step; it ends as Cancelled.</summary>
        public virtual void AbortRequest()
        {
            abortFlag = true;
            if (Status == PerformerStatus.Running)
                ExecuteAbort();
        }

        /// <summary>Cancels the job if it runs, waits for its thread and drops its parameters and listeners.</summary>
        public virtual void Destroy()
        {
            AbortRequest();
            Thread running = thread;
            if (running != null && running != Thread.CurrentThread)
                running.Join();
            PerformerChanged = null;
            PerformerProgressChanged = null;
            UserProgressChanged = null;
            inParameters = null;
        }

        private void Run()
        {
            StartLog();
            try
            {
                // The steps are set up first; the resources they name are then acquired.
                InitializeSteps();
                if (!failed)
                    AcquireResources();
                while (!failed && !abortFlag && !cancelFlag && !PerformerIsFinished(progress, completion))
                {
                    // An interactive job that has done all its steps waits for more data (or the end of input).
                    if (disabled || (this is IInteractive && progress >= completion))
                    {
                        WaitForInput();
                        continue;
                    }
                    ExecuteStep();
                    if (failed || abortFlag || cancelFlag)
                        break;
                    MakeProgress();
                    DefaultUserProgressCalculation();
                    FirePerformerProgressChangedEvent();
                }
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(performerEvent, name + " failed", e);
                FailExecution(e);
            }

            PerformerStatus end = failed ? PerformerStatus.Failure : (abortFlag || cancelFlag) ? PerformerStatus.Cancelled : PerformerStatus.Success;
            try
            {
                AdjustOutParameters();
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(performerEvent, name + " failed to set its out-params", e);
                FailExecution(e);
                end = PerformerStatus.Failure;
            }
            lock (sync) status = end;
            try
            {
                ReleaseResources((int)end);
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(performerEvent, name + " failed to release its resources", e);
                FailExecution(e);
            }
            if (failed)
                end = PerformerStatus.Failure;
            WriteCodes();
            lock (sync) status = end;
            FinishedLog(name);
            FirePerformerChanged(end);
        }

        /// <summary>True while the job waits for more data before its next step.</summary>
        protected bool IsWaitingForInput { get { return waitingForInput; } }

        /// <summary>Ends the wait for input: the job checks again whether it is finished or has steps to do.</summary>
        protected void ResumeFromWaitingForInput()
        {
            lock (inputSync)
            {
                waitingForInput = false;
                Monitor.PulseAll(inputSync);
            }
        }

        /// <summary>Holds the job before its next step until EnabledMode.</summary>
        public virtual void DisabledMode()
        {
            disabled = true;
        }

        /// <summary>Lets a held job go on.</summary>
        public virtual void EnabledMode()
        {
            disabled = false;
            ResumeFromWaitingForInput();
        }

        private void WaitForInput()
        {
            lock (inputSync)
            {
                waitingForInput = true;
                while (waitingForInput && !abortFlag && !cancelFlag && !failed && (disabled || (progress >= completion && !interactiveDone)))
                    Monitor.Wait(inputSync, 100);
                waitingForInput = false;
            }
        }

        /// <summary>Checks the parameters and sets the number of steps (SetCompletion).</summary>
        protected abstract void InitializeSteps();

        /// <summary>Executes step number Progress.</summary>
        protected abstract void ExecuteStep();

        protected virtual void AcquireResources()
        {
        }

        /// <summary>Called once at the end, with the end status (a PerformerStatus value) already set.</summary>
        protected virtual void ReleaseResources(int newStatus)
        {
        }

        /// <summary>Makes the out-params before the end status is set; the base makes an empty one if there is none.</summary>
        protected virtual void AdjustOutParameters()
        {
            if (outParameters == null)
                outParameters = new DataObject("PerformerOutParameters");
        }

        /// <summary>Breaks off the current step on an abort request (the performer's own connections); the run loop stops after it.</summary>
        protected virtual void ExecuteAbort()
        {
        }

        /// <summary>Logs the start of the job.</summary>
        protected virtual void StartLog()
        {
            if (performerEvent.isOn)
                Log.LogInfo(performerEvent, name + " started, " + progress + " steps done before");
        }

        /// <summary>Logs the end of the job and sets the user progress of an ended job to 1.</summary>
        protected virtual void FinishedLog(string prefix)
        {
            UserProgress = 1f;
            string message = prefix + " ended " + StatusName(Status) + (failed ? " (code " + errorCode + ")" : "") + " after " + progress + " of " + completion + " steps";
            if (failed)
                Log.LogInfoAlways(performerEvent, message);
            else if (performerEvent.isOn)
                Log.LogInfo(performerEvent, message);
        }

        protected virtual void MakeProgress()
        {
            SetProgress(progress + 1);
        }

        protected virtual bool PerformerIsFinished(int currentProgress, int currentCompletion)
        {
            return currentCompletion >= 0 && currentProgress >= currentCompletion;
        }

        protected virtual void DefaultUserProgressCalculation()
        {
            UserProgress = completion > 0 ? Math.Min(1.0f, (float)progress / completion) : 1.0f;
        }

        protected void SetCompletion(int completion)
        {
            this.completion = completion;
        }

        protected void SetProgress(int progress)
        {
            this.progress = progress;
        }

        protected void FirePerformerProgressChangedEvent()
        {
            PerformerProgressChangedEventHandler handler = PerformerProgressChanged;
            if (handler != null) handler(this, progress, completion, outParameters);
        }

        /// <summary>False, and the job failed, when there are no in-params.</summary>
        protected bool VerifyInParametersOk()
        {
            if (inParameters != null)
                return true;
            Log.LogUserRecoverableError(performerEvent, name + ": no in-parameters");
            FailExecution(InParametersErrorCode);
            return false;
        }

        /// <summary>Marks the job failed with a code that goes to the out-params; the caller goes on. The first failure's code is kept.</summary>
        public void FailExecution(int errorCode)
        {
            Fail(errorCode, -1);
        }

        protected void FailExecution(int errorCode, int subErrorCode)
        {
            Fail(errorCode, subErrorCode);
        }

        public void FailExecution(Exception exception)
        {
            if (performerEvent.isOn)
                Log.LogInfo(performerEvent, name + " failed by " + exception.GetType().Name + ": " + exception.Message);
            FailException failException = exception as FailException;
            Fail(failException != null && failException.ErrorCode != 0 ? failException.ErrorCode : ExceptionErrorCode,
                failException != null && failException.SubErrorCode != 0 ? failException.SubErrorCode : -1);
        }

        private void Fail(int code, int subCode)
        {
            lock (sync)
            {
                if (failed)
                    return;
                failed = true;
                errorCode = code;
                subErrorCode = subCode;
            }
            WriteCodes();
        }

        private void WriteCodes()
        {
            if (outParameters == null)
                outParameters = new DataObject("PerformerOutParameters");
            outParameters.SetInt32(ErrorCodeTag, 0, -1, new int[] { failed ? errorCode : 0 });
            if (failed && subErrorCode != -1)
                outParameters.SetInt32(SubErrorCodeTag, 0, -1, new int[] { subErrorCode });
        }

        /// <summary>One name per status (the enum's spellings of one status share a value).</summary>
        private static string StatusName(PerformerStatus status)
        {
            switch (status)
            {
                case PerformerStatus.Success: return "Success";
                case PerformerStatus.Failure: return "Failure";
                case PerformerStatus.Stopped: return "Stopped";
                default: return status.ToString();
            }
        }

        private void FirePerformerChanged(PerformerStatus newStatus)
        {
            PerformerChangedEventHandler handler = PerformerChanged;
            if (handler != null) handler(this, newStatus, hanging);
        }

        /// <summary>True while the job waits for something outside it (a medium, the user); listeners hear it through PerformerChanged.</summary>
        protected bool Hanging { get { return hanging; } }

        /// <summary>True while the job waits for something outside it.</summary>
        public bool IsHanging { get { return hanging; } }

        /// <summary>The job waits: PerformerChanged tells the listeners, with the status unchanged.</summary>
        protected void StartHanging()
        {
            hanging = true;
            FirePerformerChanged(Status);
        }

        /// <summary>The job goes on: PerformerChanged tells the listeners, with the status unchanged.</summary>
        protected void StopHanging()
        {
            hanging = false;
            FirePerformerChanged(Status);
        }

        /// <summary>Logs the progress and completion where the caller names.</summary>
        protected void LogSet(string where)
        {
            if (performerEvent.isOn)
                Log.LogInfo(performerEvent, name + " " + where + ": progress " + progress + " of " + completion);
        }
    }
}
