// Stand-in for the platform's bounded object queue: a blocking FIFO of fixed capacity between threads, with suspend, cancel and stop.
using System.Collections;
using System.Threading;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Threading
{
    public class BoundedObjectQueue : IObjectQueue
    {
        private readonly Queue items = new Queue();
        private readonly int capacity;
        private bool stopped;
        private bool suspended;
        private int cancelCount;

        public BoundedObjectQueue(int capacity)
        {
            this.capacity = capacity < 1 ? 1 : capacity;
        }

        public bool Stopped
        {
            get { lock (items) return stopped; }
        }

        public void Push(object item)
        {
            lock (items)
            {
                while (!stopped && items.Count >= capacity)
                    Monitor.Wait(items);
                if (stopped)
                    throw new QueueStoppedException("Push on a stopped queue");
                items.Enqueue(item);
                Monitor.PulseAll(items);
            }
        }

        public object Pop()
        {
            lock (items)
            {
                int cancelAtStart = cancelCount;
                while ((items.Count == 0 || suspended) && !(stopped && items.Count == 0) && cancelCount == cancelAtStart)
                    Monitor.Wait(items);
                if (cancelCount != cancelAtStart)
                    return null;
                if (items.Count == 0)
                    throw new QueueStoppedException("Pop on a stopped, empty queue");
                object item = items.Dequeue();
                Monitor.PulseAll(items);
                return item;
            }
        }

        public void Suspend()
        {
            lock (items) suspended = true;
        }

        public void Resume()
        {
            lock (items)
            {
                suspended = false;
                Monitor.PulseAll(items);
            }
        }

        public void Cancel()
        {
            lock (items)
            {
                items.Clear();
                cancelCount++;
                Monitor.PulseAll(items);
            }
        }

        public void Stop()
        {
            lock (items)
            {
                stopped = true;
                Monitor.PulseAll(items);
            }
        }

        public ArrayList QueueSnapshot
        {
            get { lock (items) return new ArrayList(items.ToArray()); }
        }
    }
}
