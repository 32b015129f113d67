// Stand-in for the platform's DICOM facts: attributes kept in DICOMDIR records so that a study can be described without reading its files (PS3.6).
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DICOMDIRFailSafeTagConstants
    {
        /// <summary>SOP Classes in Study (0008,0062).</summary>
        public const uint SOPCLASSESINSTUDY = 0x00080062;
    }
}
