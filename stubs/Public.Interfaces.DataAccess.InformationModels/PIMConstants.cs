// Stand-in for the platform's patient information model constants: the DICOM tags of the model's attributes (values from the DICOM data dictionary).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public static class PIMConstants
    {
        public const uint SOP_CLASS = 0x00080016;
        public const uint SOP_INSTANCE = 0x00080018;
        public const uint SERIES_MODALITY = 0x00080060;
        public const uint REF_SOP_INSTANCE = 0x00081155;
        public const uint TRANSACTION_UID = 0x00081195;
        public const uint FAILED_SOP_SQ = 0x00081198;
        public const uint REF_SOP_SQ = 0x00081199;
        public const uint PATIENT_NAME = 0x00100010;
        public const uint PATIENT_ID = 0x00100020;
        public const uint OTHER_PATIENT_IDS = 0x00101000;
        public const uint STUDY_INSTANCE_UID = 0x0020000D;
    }
}
