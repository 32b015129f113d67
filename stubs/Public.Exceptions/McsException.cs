// Stand-in for the platform's base exception: a failure with an error code, and the application error codes a FailException can carry.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class McsException : ApplicationException
    {
        public enum ApplicationErrorCode
        {
            /// <summary>The operation failed; it may succeed when tried again.</summary>
            FailRetry = 0x0110
        }

        /// <summary>The error code of a call made by a caller that may not make it (or in a state that forbids it).</summary>
        public const int EC_IllegalCaller = 0x0101;
        /// <summary>The error code of a call given a parameter value it cannot take.</summary>
        public const int EC_IllegalParameterValue = 0x0102;

        public McsException() { }
        public McsException(string message) : base(message) { }
        public McsException(string message, Exception inner) : base(message, inner) { }

        /// <summary>A number that tells failures of one kind apart (0 when not set).</summary>
        public int ErrorCode { get; set; }
    }
}
