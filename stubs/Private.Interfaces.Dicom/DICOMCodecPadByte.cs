// Stand-in for the platform's pad bytes of DICOM string values.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public static class DICOMCodecPadByte
    {
        public const byte Space = 0x20;
    }
}
