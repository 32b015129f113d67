// Stand-in for the platform's InConstraintException: an input does not meet a constraint of the operation.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class InConstraintException : Exception
    {
        public InConstraintException() { }
        public InConstraintException(string message) : base(message) { }
        public InConstraintException(string message, Exception inner) : base(message, inner) { }
    }
}
