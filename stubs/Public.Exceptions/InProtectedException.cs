// Stand-in for the platform's InProtectedException: the object asked for is protected against the operation (e.g. deleting an object under protection).
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class InProtectedException : FailException
    {
        public InProtectedException() { }
        public InProtectedException(string message) : base(message) { }
        public InProtectedException(string message, Exception inner) : base(message, inner) { }
        public InProtectedException(string message, Exception inner, int errorCode, int subErrorCode) : base(message, inner, errorCode, subErrorCode) { }
    }
}
