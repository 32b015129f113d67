// Stand-in for the platform's InitializationException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class InitializationException : Exception
    {
        public InitializationException() { }
        public InitializationException(string message) : base(message) { }
        public InitializationException(string message, Exception inner) : base(message, inner) { }
    }
}
