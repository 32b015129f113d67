// Stand-in for the platform's base exception: a failure with an error code, and the application error codes a FailException can carry.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class McsException : Exception
    {
        public enum ApplicationErrorCode
        {
            /// <summary>The operation failed; it may succeed when tried again.</summary>
            FailRetry = 0x0110
        }

        public McsException() { }
        public McsException(string message) : base(message) { }
        public McsException(string message, Exception inner) : base(message, inner) { }

        /// <summary>A number that tells failures of one kind apart (0 when not set).</summary>
        public int ErrorCode { get; set; }
    }
}
