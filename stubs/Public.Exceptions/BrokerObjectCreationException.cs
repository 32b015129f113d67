// Stand-in for the platform's BrokerObjectCreationException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class BrokerObjectCreationException : Exception
    {
        public BrokerObjectCreationException() { }
        public BrokerObjectCreationException(string message) : base(message) { }
        public BrokerObjectCreationException(string message, Exception inner) : base(message, inner) { }
    }
}
