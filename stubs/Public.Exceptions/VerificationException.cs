// Stand-in for the platform's VerificationException: a data object did not pass verification (and is skipped).
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class VerificationException : Exception
    {
        public VerificationException() { }
        public VerificationException(string message) : base(message) { }
        public VerificationException(string message, Exception inner) : base(message, inner) { }
    }
}
