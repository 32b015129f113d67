// Stand-in for the platform's CancelledException: the operation was cancelled (by the user or the peer).
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class CancelledException : Exception
    {
        public CancelledException() { }
        public CancelledException(string message) : base(message) { }
        public CancelledException(string message, Exception inner) : base(message, inner) { }
    }
}
