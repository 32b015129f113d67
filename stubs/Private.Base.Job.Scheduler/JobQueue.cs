// Stand-in for the platform's job queue: named queue of a job scheduler; each submitted job is scheduled at once.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;

namespace Zentevik.EvvaVex.Private.Base.Job.Scheduler
{
    public class JobQueue : IJobQueue
    {
        private readonly JobScheduler scheduler;
        private readonly string name;

        internal JobQueue(JobScheduler scheduler, string name)
        {
            this.scheduler = scheduler;
            this.name = name;
        }

        public string JobQueueName { get { return name; } }

        public IJob SubmitJob(string jobName, string performerType, IDataObject inParameters, int priority, string submitter,
            string earliestStart, string latestStart, int retainTime)
        {
            return Submit(jobName, performerType, inParameters, false, earliestStart, latestStart);
        }

        public IJob SubmitContextJob(string jobName, string performerType, IDataObject inParameters, int priority, string submitter,
            string earliestStart, string latestStart, int retainTime)
        {
            return Submit(jobName, performerType, inParameters, true, earliestStart, latestStart);
        }

        private Job Submit(string jobName, string performerType, IDataObject inParameters, bool contextJob, string earliestStart, string latestStart)
        {
            Job job = new Job(scheduler, jobName, performerType, inParameters, contextJob, earliestStart, latestStart);
            job.Schedule();
            return job;
        }
    }
}
