// Stand-in for the platform's data access tags: DICOM tags the data access code names (values from the DICOM data dictionary).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAITag
    {
        public const uint AffectedSOPClassUID = 0x00000002;
        public const uint AffectedSOPInstanceUID = 0x00001000;
        public const uint MediaStorageSOPClassUID = 0x00020002;
        public const uint MediaStorageSOPInstanceUID = 0x00020003;
        public const uint TransferSyntaxUID = 0x00020010;
        public const uint DICOM_PATIENT_ID = 0x00100020;
        public const uint SERIES_INSTANCE_UID = 0x0020000E;
    }
}
