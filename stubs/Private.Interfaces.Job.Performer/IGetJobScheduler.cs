// Stand-in for the platform's interface of a component that gives out the job scheduler it runs under.
using Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler;

namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
    public interface IGetJobScheduler
    {
        IJobScheduler JobScheduler { get; }
    }
}
