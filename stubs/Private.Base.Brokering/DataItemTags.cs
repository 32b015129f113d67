// Stand-in for the platform's named data-item tags (standard DICOM tags).
namespace Zentevik.EvvaVex.Private.Base.Brokering
{
    public static class DataItemTags
    {
        public const uint DICOM_MODALITY = 0x00080060u;
        public const uint DICOM_SERIES_INSTANCE_UID = 0x0020000Eu;
        public const uint DICOM_PERFORMED_SERIES_SEQUENCE = 0x00400340u;
        public const uint DICOM_REFERENCED_IMAGE_SEQUENCE = 0x00081140u;
        public const uint DICOM_REFERENCED_SOP_CLASS_UID = 0x00081150u;
        public const uint DICOM_REFERENCED_SOP_INSTANCE_UID = 0x00081155u;
    }
}
