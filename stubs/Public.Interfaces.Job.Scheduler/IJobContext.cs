// Stand-in for the platform's job context: a component that is handed the job scheduler it runs under.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler
{
    public interface IJobContext
    {
        IJobScheduler JobScheduler { get; set; }
    }
}
