// Stand-in for the platform DICOM toolkit's VR codes (index into the toolkit's two-letter VR names).
namespace DICOM
{
    public static class DICOMVR
    {
        /// <summary>UI, unique identifier.</summary>
        public const int VR_100Id1 = 21;
    }
}
