// Stand-in for the platform's NotPresentException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class NotPresentException : Exception
    {
        public NotPresentException() { }
        public NotPresentException(string message) : base(message) { }
        public NotPresentException(string message, Exception inner) : base(message, inner) { }

        /// <summary>True when the thrower has already logged the failure.</summary>
        public bool AlreadyLogged { get; set; }
    }
}
