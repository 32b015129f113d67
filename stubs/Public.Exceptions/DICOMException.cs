// Stand-in for the platform's DICOMException: a DICOM protocol error, an I/O error of the DICOM layer (callers catch it as IOException).
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class DICOMException : System.IO.IOException
    {
        public DICOMException() { }
        public DICOMException(string message) : base(message) { }
        public DICOMException(string message, Exception inner) : base(message, inner) { }
        public DICOMException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }

        /// <summary>A number that tells failures of one kind apart (0 when not set).</summary>
        public int ErrorCode { get; set; }

        /// <summary>True when the thrower has already logged the failure.</summary>
        public bool AlreadyLogged { get; set; }
    }
}
