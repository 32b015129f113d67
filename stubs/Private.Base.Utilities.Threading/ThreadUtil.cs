// Stand-in for the platform's thread utility: threads for platform work, background so they never keep the process alive.
using System.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Threading
{
    public static class ThreadUtil
    {
        public static Thread CreateThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            return thread;
        }

        public static void StartThread(Thread thread)
        {
            thread.Start();
        }

        /// <summary>Runs the callback with its state on a pool thread.</summary>
        public static void StartInThreadPool(WaitCallback callBack, object state)
        {
            ThreadPool.QueueUserWorkItem(callBack, state);
        }
    }
}
