// Stand-in for the platform's FailException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class FailException : Exception
    {
        public FailException() { }
        public FailException(string message) : base(message) { }
        public FailException(string message, Exception inner) : base(message, inner) { }

        /// <summary>A number that tells failures of one kind apart (0 when not set).</summary>
        public int ErrorCode { get; set; }
    }
}
