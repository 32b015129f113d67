// Stand-in for the platform data model's choice of representations for a decoded value: the same rules as the DICOM toolkit's (PHI.DicomObjectToolKit.DictionaryUtil).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess
{
    public static class DictionaryUtil
    {
        /// <summary>The DICOM VR to read an implicit-VR element with: the dictionary's VR, UN when it has none.</summary>
        public static int DefaultVRForImplicitVR(uint tag, int dictionaryDicomVR)
        {
            return PHI.DicomObjectToolKit.DictionaryUtil.DefaultVRForImplicitVR(tag, dictionaryDicomVR);
        }

        /// <summary>The platform representation that holds a value read with dicomVR, given the dictionary's definition.</summary>
        public static int MatchingDorlelioVR(uint tag, int dicomVR, int dictionaryDicomVR, int dictionaryRepresentation, bool singleValued)
        {
            return PHI.DicomObjectToolKit.DictionaryUtil.MatchingDorlelioVR(tag, dicomVR, dictionaryDicomVR, dictionaryRepresentation, singleValued);
        }
    }
}
