// Stand-in for the platform's posted-event queue: one worker thread delivers the posted events in order, apart from the poster's thread.
using System.Collections.Generic;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Threading
{
    public class PostedEventQueue
    {
        private static readonly PostedEventQueue eventQueue = new PostedEventQueue();
        private readonly Queue<PostedEvent> events = new Queue<PostedEvent>();
        private Thread worker;

        public static PostedEventQueue EventQueue
        {
            get { return eventQueue; }
        }

        public void PostEvent(PostedEvent postedEvent)
        {
            lock (events)
            {
                events.Enqueue(postedEvent);
                if (worker == null)
                {
                    worker = ThreadUtil.CreateThread(Run);
                    worker.Start();
                }
                Monitor.Pulse(events);
            }
        }

        private void Run()
        {
            while (true)
            {
                PostedEvent next;
                lock (events)
                {
                    while (events.Count == 0)
                        Monitor.Wait(events);
                    next = events.Dequeue();
                }
                next.Deliver(this);
            }
        }
    }
}
