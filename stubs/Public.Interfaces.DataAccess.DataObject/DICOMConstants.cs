// Stand-in for the platform's DICOM constants: tags of the standard attributes the code names (PS3.6), and encoding sizes (PS3.5 section 7.1): an element header is tag (4) + VR (2) + reserved (2) + length (4) with explicit VR, tag (4) + length (4) with implicit VR.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMConstants
    {
        /// <summary>(0004,1130) File-set ID</summary>
        public const uint FileSetIDTag = 0x00041130u;
        /// <summary>(0008,0008) Image Type</summary>
        public const uint ImageTypeTag = 0x00080008u;
        /// <summary>(0004,1600) Number of References (MRDR)</summary>
        public const uint MrdrDirectoryNumberOfReferencesTag = 0x00041600u;
        /// <summary>(0028,0008) Number of Frames</summary>
        public const uint NumberOfFramesTag = 0x00280008u;
        /// <summary>(0010,0020) Patient ID</summary>
        public const uint PatientIDTag = 0x00100020u;
        /// <summary>(7FE0,0010) Pixel Data</summary>
        public const uint PixelDataTag = 0x7FE00010u;
        /// <summary>(0004,1500) Referenced File ID</summary>
        public const uint RefFileIDTag = 0x00041500u;
        /// <summary>(0008,0016) SOP Class UID</summary>
        public const uint SOPClassUIDTag = 0x00080016u;
        /// <summary>(0008,0018) SOP Instance UID</summary>
        public const uint SOPInstanceUIDTag = 0x00080018u;
        /// <summary>(0004,1400) Offset of the Next Directory Record</summary>
        public const uint SQItemOffsetOfNextRecordTag = 0x00041400u;
        /// <summary>(0004,1420) Offset of Referenced Lower-Level Directory Entity</summary>
        public const uint SQItemOffsetOfRefLowerLevelDirEntityTag = 0x00041420u;
        /// <summary>(0004,1432) Private Record UID</summary>
        public const uint SQItemPrivateRecordUIDTag = 0x00041432u;
        /// <summary>(0004,1410) Record In-use Flag</summary>
        public const uint SQItemRecordInUseFlagTag = 0x00041410u;
        /// <summary>(0004,1430) Directory Record Type</summary>
        public const uint SQItemRecordTypeTag = 0x00041430u;
        /// <summary>(0004,1510) Referenced SOP Class UID in File</summary>
        public const uint SQItemReferencedSOPClassUIDTag = 0x00041510u;
        /// <summary>(0004,1511) Referenced SOP Instance UID in File</summary>
        public const uint SQItemReferencedSOPInstanceUIDTag = 0x00041511u;
        /// <summary>(0004,1512) Referenced Transfer Syntax UID in File</summary>
        public const uint SQItemReferencedTransferSyntaxUIDTag = 0x00041512u;
        /// <summary>(0020,000E) Series Instance UID</summary>
        public const uint SeriesInstanceUIDTag = 0x0020000Eu;
        /// <summary>(0008,0060) Modality</summary>
        public const uint SeriesModalityTag = 0x00080060u;
        /// <summary>(0020,0011) Series Number</summary>
        public const uint SeriesNumberTag = 0x00200011u;
        /// <summary>(0008,0020) Study Date</summary>
        public const uint StudyDateTag = 0x00080020u;
        /// <summary>(0020,0010) Study ID</summary>
        public const uint StudyIDTag = 0x00200010u;
        /// <summary>(0020,000D) Study Instance UID</summary>
        public const uint StudyInstanceUIDTag = 0x0020000Du;
        /// <summary>(0008,0030) Study Time</summary>
        public const uint StudyTimeTag = 0x00080030u;
        /// <summary>(0002,0010) Transfer Syntax UID</summary>
        public const uint TransferSyntaxUIDTag = 0x00020010u;

        /// <summary>(0000,0002) Affected SOP Class UID</summary>
        public const uint DICOM_AFFECTED_SOP_CLASS_UID_TAG = 0x00000002u;
        /// <summary>(0000,0100) Command Field</summary>
        public const uint DICOM_COMMAND_FIELD_TAG = 0x00000100u;
        /// <summary>(0000,0110) Message ID</summary>
        public const uint DICOM_MESSAGE_ID_TAG = 0x00000110u;
        /// <summary>(0000,0120) Message ID Being Responded To, the move request's ID in a C-MOVE response</summary>
        public const uint DICOM_MOVE_MESSAGE_ID_TAG = 0x00000120u;
        /// <summary>(0000,0800) Command Data Set Type</summary>
        public const uint DICOM_COMMAND_DATA_SET_TYPE_TAG = 0x00000800u;
        /// <summary>(0000,0900) Status</summary>
        public const uint DICOM_STATUS_TAG = 0x00000900u;
        /// <summary>(0000,1020) Number of Remaining Sub-operations</summary>
        public const uint DICOM_MOVE_SUB_OPERATIONS_REMAINING_TAG = 0x00001020u;
        /// <summary>(0000,1021) Number of Completed Sub-operations</summary>
        public const uint DICOM_MOVE_SUB_OPERATIONS_COMPLETED_TAG = 0x00001021u;
        /// <summary>(0000,1022) Number of Failed Sub-operations</summary>
        public const uint DICOM_MOVE_SUB_OPERATIONS_FAILED_TAG = 0x00001022u;
        /// <summary>(0000,1023) Number of Warning Sub-operations</summary>
        public const uint DICOM_MOVE_SUB_OPERATIONS_WARNING_TAG = 0x00001023u;
        /// <summary>(0008,0052) Query/Retrieve Level</summary>
        public const uint DICOM_QUERY_RETRIEVE_LEVEL_TAG = 0x00080052u;
        /// <summary>(0008,0058) Failed SOP Instance UID List</summary>
        public const uint DICOM_SOP_FAILED_TAG = 0x00080058u;

        /// <summary>Command Field values (PS3.7 E.1).</summary>
        public const ushort DICOM_C_MOVE_RQ = 0x0021;
        public const ushort DICOM_C_MOVE_RSP = 0x8021;
        public const ushort DICOM_C_CANCEL_RQ = 0x0FFF;
        public const ushort C_STORE_RQ = 0x0001;
        public const ushort C_FIND_RQ = 0x0020;
        public const ushort C_MOVE_RQ = DICOM_C_MOVE_RQ;
        public const ushort C_ECHO_RQ = 0x0030;
        public const ushort C_CANCEL_RQ = DICOM_C_CANCEL_RQ;
        public const ushort N_EVENT_REPORT_RQ = 0x0100;
        public const ushort N_ACTION_RQ = 0x0130;
        /// <summary>Command Data Set Type meaning no data set follows.</summary>
        public const ushort DICOM_COMMAND_DATA_SET_MISSING_TYPE = 0x0101;
        /// <summary>C-MOVE statuses (PS3.4 C.4.2.1.5): success, and pending while sub-operations go on.</summary>
        public const ushort MOVE_OPERATION_COMPLETED_SUCCESSFULLY_STATUS = 0x0000;
        public const ushort PENDING_SUB_OPERATION_STATUS = 0xFF00;

        public static class TAG
        {
            public const int SIZE_OF_ATTRIBUTE_HEADER_EXPLICIT_VR = 12;
            public const int SIZE_OF_ATTRIBUTE_HEADER_IMPLICIT_VR = 8;
        }
    }
}
