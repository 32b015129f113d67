// Stand-in for the platform's exception of a stopped object queue.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Threading
{
    public class QueueStoppedException : Exception
    {
        public QueueStoppedException(string message) : base(message) { }
    }
}
