// Stand-in for the DICOM toolkit's well-known tags (values from the DICOM standard, PS3.6 and PS3.5).
namespace PHI.DicomObjectToolKit
{
    public static class PHI_DICOM
    {
        public const uint TagSpecificCharacterSet = 0x00080005u;
        public const uint TagPhotometricInterpretation = 0x00280004u;
        public const uint TagNumberOfFrames = 0x00280008u;
        public const uint TagPlanarConfiguration = 0x00280006u;
        public const uint TagRows = 0x00280010u;
        public const uint TagColumns = 0x00280011u;
        public const uint TagBitsAllocated = 0x00280100u;
        public const uint TagPixelData = 0x7FE00010u;
        public const uint TagItem = 0xFFFEE000u;
        public const uint TagItemDelimitationItem = 0xFFFEE00Du;
        public const uint TagSequenceDelimitationItem = 0xFFFEE0DDu;
    }
}
