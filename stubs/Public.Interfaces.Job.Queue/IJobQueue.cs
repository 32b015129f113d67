// Stand-in for the platform's job queue: jobs (performer type + in-params) submitted with a start window.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.Queue
{
    public interface IJobQueue
    {
        string JobQueueName { get; }

        /// <summary>Runs the performer of the type between the earliest and latest start time; the job is kept retainTime seconds after its end.</summary>
        IJob SubmitJob(string jobName, string performerType, IDataObject inParameters, int priority, string submitter,
            string earliestStart, string latestStart, int retainTime);

        /// <summary>As SubmitJob; a performer that takes a job context gets the scheduler of the queue.</summary>
        IJob SubmitContextJob(string jobName, string performerType, IDataObject inParameters, int priority, string submitter,
            string earliestStart, string latestStart, int retainTime);
    }
}
