// Stand-in for the platform's FailException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class FailException : McsException, IErrorReport
    {
        public FailException() { }
        public FailException(string message) : base(message) { }
        public FailException(string message, Exception inner) : base(message, inner) { }
        public FailException(string message, Exception inner, int errorCode) : base(message, inner) { ErrorCode = errorCode; }
        public FailException(string message, Exception inner, int errorCode, int detailCode) : base(message, inner) { ErrorCode = errorCode; DetailCode = detailCode; }
        public FailException(string message, Exception inner, ErrorClass errorClass, int errorCode) : base(message, inner) { ErrorClass = errorClass; ErrorCode = errorCode; }

        /// <summary>The class of the failure (0 when not set).</summary>
        public ErrorClass ErrorClass { get; set; }

        /// <summary>A second number that refines ErrorCode (0 when not set).</summary>
        public int DetailCode { get; set; }

        /// <summary>Another name of DetailCode.</summary>
        public int SubErrorCode { get { return DetailCode; } set { DetailCode = value; } }

        /// <summary>True when the thrower has already logged the failure.</summary>
        public bool AlreadyLogged { get; set; }
    }
}
