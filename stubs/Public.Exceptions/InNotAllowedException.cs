// Stand-in for the platform's InNotAllowedException: an input (e.g. a port or destination) is not allowed for the operation.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class InNotAllowedException : FailException
    {
        public InNotAllowedException() { }
        public InNotAllowedException(string message) : base(message) { }
        public InNotAllowedException(string message, Exception inner) : base(message, inner) { }
    }
}
