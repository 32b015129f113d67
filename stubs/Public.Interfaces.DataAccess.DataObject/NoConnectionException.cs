// Stand-in for the platform's NoConnectionException.
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    [Serializable]
    public class NoConnectionException : Exception
    {
        public NoConnectionException() { }
        public NoConnectionException(string message) : base(message) { }
        public NoConnectionException(string message, Exception inner) : base(message, inner) { }
    }
}
