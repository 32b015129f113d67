// Stand-in for the platform's job status; the several spellings the code uses for one state share one value.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Queue
{
    public enum JobStatus
    {
        /// <summary>Submitted, waiting for its start time and a free slot of the scheduler.</summary>
        Scheduled = 0,
        Running = 1,
        Stopped = 2,
        Completed = 3,
        Successful = Completed,
        Failed = 4,
        Failure = Failed,
        Cancelled = 5,
        Canceled = Cancelled,
    }
}
