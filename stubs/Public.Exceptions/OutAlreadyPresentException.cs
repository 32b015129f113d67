// Stand-in for the platform's OutAlreadyPresentException: an object to be written out is already present at the target.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class OutAlreadyPresentException : FailException
    {
        public OutAlreadyPresentException() { }
        public OutAlreadyPresentException(string message) : base(message) { }
        public OutAlreadyPresentException(string message, Exception inner) : base(message, inner) { }
    }
}
