// Stand-in for the platform's native event set: events made by CreateEvent are named by index and waited for together.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    public class NativeEventHandler : IDisposable
    {
        private readonly List<EventWaitHandle> events = new List<EventWaitHandle>();

        /// <summary>Makes an event (named when name is not null) and gives its index.</summary>
        public int CreateEvent(string name, bool manualReset, bool initialState)
        {
            EventResetMode mode = manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset;
            EventWaitHandle handle = name == null ? new EventWaitHandle(initialState, mode) : new EventWaitHandle(initialState, mode, name);
            lock (events)
            {
                events.Add(handle);
                return events.Count - 1;
            }
        }

        public void SetEvent(int index)
        {
            events[index].Set();
        }

        public void ResetEvent(int index)
        {
            events[index].Reset();
        }

        /// <summary>Wakes the waiters, then resets the event.</summary>
        public void PulseEvent(int index)
        {
            events[index].Set();
            Thread.Sleep(1);
            events[index].Reset();
        }

        /// <summary>Waits until one of the events is set and gives its index.</summary>
        public int WaitAny()
        {
            EventWaitHandle[] handles;
            lock (events)
                handles = events.ToArray();
            return WaitHandle.WaitAny(handles);
        }

        public void Dispose()
        {
            lock (events)
            {
                foreach (EventWaitHandle handle in events)
                    handle.Close();
                events.Clear();
            }
        }
    }
}
