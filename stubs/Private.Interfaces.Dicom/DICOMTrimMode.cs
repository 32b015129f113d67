// Stand-in for the platform's trim modes of the DICOM character-set codec (0 trim all spaces, 1 trim up to one pad space, 2 trim only a value of spaces down to one).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public static class DICOMTrimMode
    {
        public const int NoTrim = 2;
    }
}
