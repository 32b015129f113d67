// Stand-in for the platform's NotEnoughResourcesException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class NotEnoughResourcesException : Exception
    {
        public NotEnoughResourcesException() { }
        public NotEnoughResourcesException(string message) : base(message) { }
        public NotEnoughResourcesException(string message, Exception inner) : base(message, inner) { }
    }
}
