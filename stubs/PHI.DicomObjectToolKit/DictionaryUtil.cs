// Stand-in for the DICOM toolkit's choice of representations when the VR in a stream and the dictionary's definition meet.
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

namespace PHI.DicomObjectToolKit
{
    public static class DictionaryUtil
    {
        /// <summary>The VR to read an implicit-VR element with: the dictionary's VR, UN when it has none.</summary>
        public static int DefaultVRForImplicitVR(uint tag, int dictionaryDicomVR)
        {
            return dictionaryDicomVR < 0 ? (int)DorlelioValueRepresentation.vrUnknown : dictionaryDicomVR;
        }

        /// <summary>
        /// The platform representation for a value read with dicomVR: the dictionary's representation
        /// when the VRs agree (or the dictionary holds it as bulk data and it came as OB/OW/OF/UN),
        /// else the one that holds values of the VR read.
        /// </summary>
        public static int MatchingDorlelioVR(uint tag, int dicomVR, int dictionaryDicomVR, int dictionaryRepresentation, bool singleValued)
        {
            if (dicomVR == dictionaryDicomVR) return dictionaryRepresentation;
            bool binary = dicomVR == 12 || dicomVR == 13 || dicomVR == 23 || dicomVR == 26;
            if (dictionaryRepresentation == 21 && binary) return dictionaryRepresentation;
            string name = dicomVR >= 0 && dicomVR < DicomValueRepresentationStrings.dicomVRStrings.Length ? DicomValueRepresentationStrings.dicomVRStrings[dicomVR] : "OB";
            return StandardDataDictionary.PlatformRepresentation(name, singleValued ? 1 : int.MaxValue);
        }
    }
}
