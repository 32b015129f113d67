// Stand-in for the platform's object queue interface between producer and consumer threads.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading
{
    public interface IObjectQueue
    {
        /// <summary>Adds an object; blocks while the queue is full.</summary>
        void Push(object item);

        /// <summary>Takes the oldest object; blocks while the queue is empty or suspended.</summary>
        object Pop();

        /// <summary>Pop blocks until Resume.</summary>
        void Suspend();

        void Resume();

        /// <summary>Drops the queued objects; a Pop that waits returns null.</summary>
        void Cancel();

        /// <summary>No more objects: Push fails, Pop fails once the queue is empty.</summary>
        void Stop();

        /// <summary>A copy of the queued objects, oldest first.</summary>
        ArrayList QueueSnapshot { get; }
    }
}
