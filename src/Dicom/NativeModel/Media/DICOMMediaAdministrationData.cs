namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    /// <summary>
    /// Tags of the DICOMDIR directory record attributes (PS3.3 F.3) that the media administration
    /// reads from each record.
    /// </summary>
    public static class DICOMMediaAdministrationData
    {
        /// <summary>(0004,1400) Offset of the Next Directory Record</summary>
        public const uint OFFSET_OF_NEXT_DIRECTORY_RECORD_TAG = 0x00041400u;

        /// <summary>(0004,1410) Record In-use Flag</summary>
        public const uint RECORD_IN_USE_FLAG_TAG = 0x00041410u;

        /// <summary>(0004,1430) Directory Record Type</summary>
        public const uint DIRECTORY_RECORD_TYPE_TAG = 0x00041430u;

        /// <summary>(0004,1510) Referenced SOP Class UID in File</summary>
        public const uint DIRECT_DIRECTORY_REFERENCED_SOP_CLASS = 0x00041510u;

        /// <summary>(0004,1511) Referenced SOP Instance UID in File</summary>
        public const uint DIRECT_DIRECTORY_REFERENCED_SOP_INSTANCE_UID = 0x00041511u;

        /// <summary>(0008,0016) SOP Class UID</summary>
        public const uint DICOM_SOP_CLASS_UID_TAG = 0x00080016u;

        /// <summary>(0008,0018) SOP Instance UID</summary>
        public const uint DICOM_SOP_INSTANCE_UID_TAG = 0x00080018u;

        /// <summary>(0020,000D) Study Instance UID</summary>
        public const uint DICOM_STUDY_INSTANCE_UID_TAG = 0x0020000Du;
    }
}
