// Stand-in for the platform's DICOM element tags named by type id: DIMSE command elements (PS3.7 annex E) and the storage commitment elements (PS3.4 J.3).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess
{
    public static class TypeID
    {
        public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_MESSAGE_ID = 0x00000110;
        public const uint DICOM_MESSAGE_ID_RESPONDED = 0x00000120;
        public const uint DICOM_COMMANDGROUP_DATA_SET_TYPE = 0x00000800;
        public const uint DICOM_STATUS = 0x00000900;
        public const uint DICOM_AFFECTED_SOP_INSTANCE_UID = 0x00001000;
        public const uint DICOM_EVENT_TYPE_ID = 0x00001002;
        public const uint DICOM_REFERENCED_SOP_CLASS_UID = 0x00081150;
        public const uint DICOM_REFERENCED_SOP_INSTANCE_UID = 0x00081155;
        public const uint DICOM_TRANSACTION_UID = 0x00081195;
        public const uint DICOM_REF_SOP_SEQUENCE = 0x00081199;
        public const uint DICOM_FAILED_SOP_SEQUENCE = 0x00081198;
    }
}
