// Stand-in for the platform toolkit's tags of the DICOM image pixel module (PS3.3 C.7.6.3).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class DicomPixelTags
    {
        public const uint BITS_ALLOCATED = 0x00280100u;
        public const uint BITS_STORED = 0x00280101u;
        public const uint HIGH_BIT = 0x00280102u;
        public const uint PIXEL_DATA = 0x7FE00010u;
    }
}
