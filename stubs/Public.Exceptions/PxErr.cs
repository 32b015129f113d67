// Stand-in for the platform's detail error numbers (FailException.SubErrorCode).
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class PxErr
    {
        /// <summary>The DICOM peer's association could not be accepted or made (AE title not configured or not recognised).</summary>
        public const int CALL_DICOM_PEER = 0x00130010;
    }
}
