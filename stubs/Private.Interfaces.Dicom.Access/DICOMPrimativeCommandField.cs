// Stand-in for the platform's DIMSE response status values (PS3.7 C, Status (0000,0900)).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMPrimativeCommandField : ushort
    {
        /// <summary>Failure: unable to process (0xC000).</summary>
        FAILURE_RESPONSE = 0xC000,
    }
}
