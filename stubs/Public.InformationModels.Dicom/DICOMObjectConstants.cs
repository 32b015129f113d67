// Stand-in for the platform's DICOM object constants: element tags (PS3.6, PS3.7 annex E) and the C-STORE command values.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DICOMObjectConstants
    {
        public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_MESSAGE_ID = 0x00000110;
        public const uint DICOM_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120;
        public const uint DICOM_PRIORITY = 0x00000700;
        public const uint DICOM_COMMAND_DATA_SET_TYPE = 0x00000800;
        public const uint DICOM_AFFECTED_SOP_INSTANCE_UID = 0x00001000;
        public const uint DICOM_MEDIA_STORAGE_SOP_CLASS_UID = 0x00020002;
        public const uint DICOM_MEDIA_STORAGE_SOP_INSTANCE_UID = 0x00020003;
        public const uint DICOM_TRANSFER_SYNTAX_UID = 0x00020010;
        public const uint DICOM_SOP_CLASS_UID = 0x00080016;
        public const uint SOPClassUIDTag = 0x00080016;
        public const uint DICOM_SOP_INSTANCE_UID = 0x00080018;
        public const uint NumberOfFramesTag = 0x00280008;
        public const uint DICOM_SCHEDULED_STATION_AE_TITLE = 0x00400001;
        public const uint DICOM_SCHEDULED_PROCEDURE_STEP_SEQUENCE = 0x00400100;

        public const ushort C_STORE_REQUEST_COMMAND = 0x0001;
        public const ushort C_STORE_RESPONSE_COMMAND = 0x8001;
        /// <summary>Priority (0000,0700): 0 medium, 1 high, 2 low.</summary>
        public const ushort PRIORITY_MEDIUM_VALUE = 0x0000;
        /// <summary>Command Data Set Type (0000,0800) when no data set follows.</summary>
        public const ushort NO_COMMAND_DATA_SET_PRESENT = 0x0101;
    }
}
