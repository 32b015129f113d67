// Stand-in for the platform's job scheduler: named job queues (setting JobScheduler.Queues, comma separated), at most JobScheduler.MaxConcurrency jobs at once, performers created by the "PerformerFactory"; Run runs one performer job by alias and waits for its end.
using System;
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;
using Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler;

namespace Zentevik.EvvaVex.Private.Base.Job.Scheduler
{
    public class JobScheduler : IJobScheduler
    {
        private readonly IPerformerFactory performerFactory;
        private readonly ArrayList queues = new ArrayList();
        private readonly int maxConcurrency;
        private readonly Semaphore slots;

        public JobScheduler() : this((IPerformerFactory)Factory.CreateInstance("PerformerFactory"))
        {
        }

        public JobScheduler(IPerformerFactory performerFactory)
        {
            this.performerFactory = performerFactory;
            maxConcurrency = Math.Max(1, Wall.RootGetInt("JobScheduler", "MaxConcurrency", 4));
            slots = new Semaphore(maxConcurrency, maxConcurrency);
            foreach (string queueName in Wall.RootGetString("JobScheduler", "Queues", "").Split(','))
            {
                if (queueName.Trim().Length > 0)
                    AddQueue(queueName.Trim());
            }
        }

        public IList Queues { get { lock (queues) return ArrayList.ReadOnly(new ArrayList(queues)); } }

        public int MaxConcurrency { get { return maxConcurrency; } }

        internal IPerformerFactory PerformerFactory { get { return performerFactory; } }

        /// <summary>The queue of that name, made when there is none yet.</summary>
        public IJobQueue AddQueue(string name)
        {
            lock (queues)
            {
                foreach (IJobQueue queue in queues)
                {
                    if (queue.JobQueueName == name)
                        return queue;
                }
                JobQueue added = new JobQueue(this, name);
                queues.Add(added);
                return added;
            }
        }

        internal void AcquireSlot() { slots.WaitOne(); }

        internal void ReleaseSlot() { slots.Release(); }

        /// <summary>True for the statuses a performer ends in.</summary>
        public static bool IsFinal(PerformerStatus status)
        {
            return status != PerformerStatus.JobIdle && status != PerformerStatus.Running;
        }

        /// <summary>Creates the performer, gives it its in-params, starts it and waits (at most timeoutMs, -1 for ever) for its end. The performer is returned for its Status and OutParameters.</summary>
        public IPerformer Run(string performerType, IDataObject inParameters, int timeoutMs)
        {
            return Run(performerType, inParameters, timeoutMs, null);
        }

        /// <summary>As Run, calling started with the performer once it runs (a client of an interactive performer hands it its data then).</summary>
        public IPerformer Run(string performerType, IDataObject inParameters, int timeoutMs, Action<IPerformer> started)
        {
            IPerformer performer = performerFactory.CreatePerformerOfType(performerType);
            // The performer's definition: the configuration's entry of its performer type, when there is one.
            Zentevik.EvvaVex.Private.Base.Job.Performer.Performer configurable = performer as Zentevik.EvvaVex.Private.Base.Job.Performer.Performer;
            if (configurable != null && configurable.ConfigData == null)
                configurable.ConfigData = Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer.Instance.GetRepositoryDefinition(performerType);
            performer.SetStartValues(inParameters, 0, PerformerRunMode.Normal);
            using (ManualResetEvent ended = new ManualResetEvent(false))
            {
                PerformerChangedEventHandler onChanged = delegate(IPerformer p, PerformerStatus status, bool hanging)
                {
                    if (IsFinal(status)) ended.Set();
                };
                performer.PerformerChanged += onChanged;
                performer.Start();
                if (started != null) started(performer);
                ended.WaitOne(timeoutMs);
                performer.PerformerChanged -= onChanged;
            }
            return performer;
        }
    }
}
