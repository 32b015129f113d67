// Stand-in for the platform's native named mutex (shared between processes where the runtime allows it).
using System.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    public class NativeMutex
    {
        private readonly Mutex mutex;

        public NativeMutex(bool initiallyOwned, string name)
        {
            mutex = new Mutex(initiallyOwned, name);
        }

        public bool WaitOne()
        {
            try
            {
                return mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }
    }
}
