// Stand-in for the platform's NoConnectionException: no connection to a repository or peer, with error and sub error code.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class NoConnectionException : McsException
    {
        public NoConnectionException() { }
        public NoConnectionException(string message) : base(message) { }
        public NoConnectionException(string message, Exception inner) : base(message, inner) { }
        public NoConnectionException(string message, Exception inner, int errorCode) : base(message, inner) { ErrorCode = errorCode; }
        public NoConnectionException(string message, Exception inner, int errorCode, int subErrorCode) : base(message, inner) { ErrorCode = errorCode; SubErrorCode = subErrorCode; }

        /// <summary>A second number that refines ErrorCode (0 when not set).</summary>
        public int SubErrorCode { get; set; }
    }
}
