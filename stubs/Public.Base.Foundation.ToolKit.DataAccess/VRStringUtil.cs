// Stand-in for the platform toolkit's representation names: DICOM VR and in-memory representation codes as text.
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class VRStringUtil
    {
        public static string DicomVrString(int dicomRepresentation)
        {
            return Zentevik.EvvaVex.Private.Base.Utilities.VRStringUtil.DicomVrString(dicomRepresentation);
        }

        public static string DorlelioVrString(int dorlelioRepresentation)
        {
            return Zentevik.EvvaVex.Private.Base.Utilities.VRStringUtil.DorlelioVrString(dorlelioRepresentation);
        }

        /// <summary>The VR name of a dictionary definition; fails on a code that names no VR.</summary>
        public static string DicomVrDefinitionString(int dicomRepresentation)
        {
            if (dicomRepresentation < 0 || dicomRepresentation >= DicomValueRepresentationStrings.dicomVRStrings.Length)
                throw new FailException("No DICOM VR with code " + dicomRepresentation);
            return DicomVrString(dicomRepresentation);
        }

        /// <summary>The representation name of a dictionary definition; fails on an unknown code.</summary>
        public static string DorlelioVrDefinitionString(int dorlelioRepresentation)
        {
            string name = DorlelioVrString(dorlelioRepresentation);
            if (name == dorlelioRepresentation.ToString())
                throw new FailException("No representation with code " + dorlelioRepresentation);
            return name;
        }
    }
}
