// Stand-in for the platform's CancelledException: the operation was ended by a cancel request.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class CancelledException : FailException
    {
        public CancelledException() { }
        public CancelledException(string message) : base(message) { }
        public CancelledException(string message, Exception inner) : base(message, inner) { }
    }
}
