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

        /// <summary>True when the thrower has already logged the failure.</summary>
        public bool AlreadyLogged { get; set; }
    }
}
