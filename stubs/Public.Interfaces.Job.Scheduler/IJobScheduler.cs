// Stand-in for the platform's job scheduler interface: its queues and how many jobs run at once.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler
{
    public interface IJobScheduler
    {
        /// <summary>The IJobQueue objects of the scheduler.</summary>
        IList Queues { get; }

        int MaxConcurrency { get; }
    }
}
