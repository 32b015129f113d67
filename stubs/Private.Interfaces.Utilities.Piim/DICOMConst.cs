// Stand-in for the platform's PIIM utilities: DICOM tags they name (PS3.6).
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Piim
{
    public static class DICOMConst
    {
        public const uint TAG_SOPCLASSUID = 0x00080016;
        public const uint TAG_ROWS = 0x00280010;
        public const uint TAG_COLUMNS = 0x00280011;
        public const uint TAG_BITSALLOCATED = 0x00280100;
        public const uint TAG_IMAGE_PDATA = 0x7FE00010;
        /// <summary>Spectroscopy Data (5600,0020): the bulk of spectroscopy voxels.</summary>
        public const uint TAG_VOXELDATA = 0x56000020;
    }
}
