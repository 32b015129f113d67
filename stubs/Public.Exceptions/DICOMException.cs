// Stand-in for the platform's DICOMException.
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class DICOMException : Exception
    {
        public DICOMException() { }
        public DICOMException(string message) : base(message) { }
        public DICOMException(string message, Exception inner) : base(message, inner) { }
        public DICOMException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }

        /// <summary>A number that tells failures of one kind apart (0 when not set).</summary>
        public int ErrorCode { get; set; }
    }
}
