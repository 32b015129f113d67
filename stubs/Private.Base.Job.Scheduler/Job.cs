// Stand-in for the platform's job: runs one performer (by its performer-type alias) on a thread of its own once its start time has come and the scheduler has a free slot, and reports its status and progress.
using System;
using System.Globalization;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;
using Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler;

namespace Zentevik.EvvaVex.Private.Base.Job.Scheduler
{
    public class Job : IJob, IJobEvents
    {
        private static readonly BaseLogEvent jobEvent = new BaseLogEvent().Init(1, 3, "JobScheduler");

        private readonly JobScheduler scheduler;
        private readonly string jobName;
        private readonly string performerType;
        private readonly IDataObject inParameters;
        private readonly bool contextJob;
        private readonly DateTime? earliestStart;
        private readonly DateTime? latestStart;
        private readonly ManualResetEvent ended = new ManualResetEvent(false);
        private IPerformer performer;
        private volatile bool cancelled;
        private JobStatus status = JobStatus.Scheduled;
        private int progress;
        private int completion;

        public event JobChangedEventHandler JobChanged;

        internal Job(JobScheduler scheduler, string jobName, string performerType, IDataObject inParameters, bool contextJob,
            string earliestStart, string latestStart)
        {
            this.scheduler = scheduler;
            this.jobName = jobName;
            this.performerType = performerType;
            this.inParameters = inParameters;
            this.contextJob = contextJob;
            this.earliestStart = ParseTime(earliestStart);
            this.latestStart = ParseTime(latestStart);
        }

        public string JobName { get { return jobName; } }

        public JobStatus Status { get { return status; } }

        public int Progress { get { return progress; } }

        public int Completion { get { return completion; } }

        public IDataObject OutParameters { get { return performer == null ? null : performer.OutParameters; } }

        /// <summary>A job that has not started ends as Cancelled; a running one is asked to cancel.</summary>
        public void Cancel()
        {
            cancelled = true;
            IPerformer running = performer;
            if (running != null)
                running.CancelRequest();
        }

        /// <summary>Waits (at most timeoutMs, -1 for ever) for the end of the job; true when it ended.</summary>
        public bool WaitForEnd(int timeoutMs)
        {
            return ended.WaitOne(timeoutMs);
        }

        internal void Schedule()
        {
            Thread thread = ThreadUtil.CreateThread(new ThreadStart(Run));
            thread.Name = jobName;
            thread.Start();
        }

        private void Run()
        {
            try
            {
                if (earliestStart.HasValue && earliestStart.Value > DateTime.Now)
                    Thread.Sleep(earliestStart.Value - DateTime.Now);
                scheduler.AcquireSlot();
                try
                {
                    if (cancelled)
                    {
                        End(JobStatus.Cancelled);
                        return;
                    }
                    if (latestStart.HasValue && DateTime.Now > latestStart.Value)
                    {
                        Log.LogWarning(jobEvent, "Job " + jobName + " not started before its latest start time");
                        End(JobStatus.Failed);
                        return;
                    }
                    RunPerformer();
                }
                finally
                {
                    scheduler.ReleaseSlot();
                }
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(jobEvent, "Job " + jobName + " (" + performerType + ") failed", e);
                End(JobStatus.Failed);
            }
        }

        private void RunPerformer()
        {
            IPerformer created = scheduler.PerformerFactory.CreatePerformerOfType(performerType);
            if (contextJob && created is IJobContext)
                ((IJobContext)created).JobScheduler = scheduler;
            created.SetStartValues(inParameters, 0, PerformerRunMode.Normal);
            PerformerStatus end = PerformerStatus.JobIdle;
            using (ManualResetEvent performerEnded = new ManualResetEvent(false))
            {
                created.PerformerChanged += delegate(IPerformer p, PerformerStatus s, bool hanging)
                {
                    if (JobScheduler.IsFinal(s))
                    {
                        end = s;
                        performerEnded.Set();
                    }
                };
                created.PerformerProgressChanged += delegate(IPerformer p, int stepsDone, int steps, IDataObject outParameters)
                {
                    progress = stepsDone;
                    completion = steps;
                    Fire(JobStatus.Running);
                };
                performer = created;
                status = JobStatus.Running;
                Fire(JobStatus.Running);
                if (cancelled)
                    created.CancelRequest();
                created.Start();
                performerEnded.WaitOne();
            }
            if (performer is Performer.Performer)
            {
                progress = ((Performer.Performer)performer).Progress;
                completion = ((Performer.Performer)performer).Completion;
            }
            End(ToJobStatus(end));
        }

        private static JobStatus ToJobStatus(PerformerStatus status)
        {
            switch (status)
            {
                case PerformerStatus.Success: return JobStatus.Completed;
                case PerformerStatus.Cancelled: return JobStatus.Cancelled;
                case PerformerStatus.Stopped: return JobStatus.Stopped;
                case PerformerStatus.Skipped: return JobStatus.Completed;
                default: return JobStatus.Failed;
            }
        }

        private void End(JobStatus endStatus)
        {
            status = endStatus;
            if (jobEvent.isOn)
                Log.LogInfo(jobEvent, "Job " + jobName + " (" + performerType + ") ended " + endStatus);
            Fire(endStatus);
            ended.Set();
        }

        private void Fire(JobStatus jobStatus)
        {
            JobChangedEventHandler handler = JobChanged;
            if (handler != null) handler(this, jobStatus, progress, completion);
        }

        /// <summary>A start time as written by the submitter (a date-time text, or DICOM yyyyMMddHHmmss); null when there is none.</summary>
        private static DateTime? ParseTime(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            DateTime time;
            if (DateTime.TryParseExact(text.Trim(), new[] { "yyyyMMddHHmmss", "yyyyMMddHHmmss.FFFFFF", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
                || DateTime.TryParse(text, out time))
                return time;
            return null;
        }
    }
}
