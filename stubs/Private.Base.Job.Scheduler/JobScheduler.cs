// Stand-in for the platform's job scheduler: runs a performer job by its performer-type alias (created by the "PerformerFactory") on the performer's own thread and waits for its end.
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Base.Job.Scheduler
{
    public class JobScheduler
    {
        private readonly IPerformerFactory performerFactory;

        public JobScheduler() : this((IPerformerFactory)Factory.CreateInstance("PerformerFactory"))
        {
        }

        public JobScheduler(IPerformerFactory performerFactory)
        {
            this.performerFactory = performerFactory;
        }

        /// <summary>True for the statuses a performer ends in.</summary>
        public static bool IsFinal(PerformerStatus status)
        {
            return status != PerformerStatus.JobIdle && status != PerformerStatus.Running;
        }

        /// <summary>Creates the performer, gives it its in-params, starts it and waits (at most timeoutMs, -1 for ever) for its end. The performer is returned for its Status and OutParameters.</summary>
        public IPerformer Run(string performerType, IDataObject inParameters, int timeoutMs)
        {
            IPerformer performer = performerFactory.CreatePerformerOfType(performerType);
            performer.SetStartValues(inParameters, 0, PerformerRunMode.Normal);
            using (ManualResetEvent ended = new ManualResetEvent(false))
            {
                PerformerChangedEventHandler onChanged = delegate(IPerformer p, PerformerStatus status, bool hanging)
                {
                    if (IsFinal(status)) ended.Set();
                };
                performer.PerformerChanged += onChanged;
                performer.Start();
                ended.WaitOne(timeoutMs);
                performer.PerformerChanged -= onChanged;
            }
            return performer;
        }
    }
}
