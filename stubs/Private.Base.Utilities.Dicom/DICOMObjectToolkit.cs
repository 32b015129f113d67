// Stand-in for the platform's DICOM object toolkit constants: tags the multi-frame code names.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public static class DICOMObjectToolkit
    {
        public static class TagValues
        {
            public const uint SOPClassUID = 0x00080016u;
            public const uint PerFrameFunctionalGroupsSequence = 0x52009230u;
            public const uint PixelData = 0x7FE00010u;
        }
    }
}
