// Stand-in for the platform's DICOM encoding sizes (PS3.5 section 7.1): an element header is tag (4) + VR (2) + reserved (2) + length (4) with explicit VR, tag (4) + length (4) with implicit VR.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMConstants
    {
        public static class TAG
        {
            public const int SIZE_OF_ATTRIBUTE_HEADER_EXPLICIT_VR = 12;
            public const int SIZE_OF_ATTRIBUTE_HEADER_IMPLICIT_VR = 8;
        }
    }
}
