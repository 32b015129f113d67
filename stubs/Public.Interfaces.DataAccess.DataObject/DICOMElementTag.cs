// Stand-in for the platform's DIMSE command element tags (PS3.7 annex E).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMElementTag
    {
        public const uint DICOM_AFFECTED_SOP_CLASS_UID = 0x00000002;
        public const uint DICOM_AFFECTED_SOP_INSTANCE_UID = 0x00001000;
        public const uint DICOM_COMMAND_DATA_SET_TYPE = 0x00000800;
        public const uint DICOM_COMMAND_FIELD = 0x00000100;
        public const uint DICOM_MESSAGE_ID = 0x00000110;
        public const uint DICOM_MESSAGE_ID_BEING_RESPONDED_TO = 0x00000120;
        public const uint DICOM_REQUESTED_SOP_CLASS_UID = 0x00000003;
        public const uint DICOM_REQUESTED_SOP_INSTANCE_UID = 0x00001001;
        public const uint DICOM_STATUS = 0x00000900;
    }
}
