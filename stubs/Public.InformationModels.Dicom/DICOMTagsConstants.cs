// Stand-in for the platform's DICOM facts: tags of the data dictionary (PS3.6).
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DICOMTagsConstants
    {
        /// <summary>SOP Class UID (0008,0016).</summary>
        public const uint SOPCLASSUID = 0x00080016;
    }
}
