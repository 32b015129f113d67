// Stand-in for the platform's job status/progress callback.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Queue
{
    public delegate void JobChangedEventHandler(IJob job, JobStatus status, int progress, int completion);
}
