// Stand-in for the platform's DICOMPeerException: the DICOM peer answered with a failure status (SubErrorCode holds the status).
using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class DICOMPeerException : FailException
    {
        public DICOMPeerException() { }
        public DICOMPeerException(string message) : base(message) { }
        public DICOMPeerException(string message, Exception inner) : base(message, inner) { }
    }
}
