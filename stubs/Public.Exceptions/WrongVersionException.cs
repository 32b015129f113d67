// Stand-in for the platform's WrongVersionException: a stored object was changed by someone else since it was loaded, so saving this copy is refused.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class WrongVersionException : FailException
    {
        public WrongVersionException() { }
        public WrongVersionException(string message) : base(message) { }
        public WrongVersionException(string message, Exception inner) : base(message, inner) { }
    }
}
