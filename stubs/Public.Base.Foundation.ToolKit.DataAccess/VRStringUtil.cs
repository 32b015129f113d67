// Stand-in for the platform toolkit's representation names (DICOM VR and in-memory representation codes as text) and the check of an attribute's representations against its dictionary definition.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class VRStringUtil
    {
        private static readonly string[] dorlelioNames =
        {
            "ByteArray", "Int16", "Int16Array", "UInt16", "UInt16Array", "Int32", "Int32Array", "UInt32", "UInt32Array",
            "Int64", "Int64Array", "Single", "SingleArray", "Double", "DoubleArray", "String", "StringArray",
            "DataROID", "DataROIDArray", "DataObject", "DataObjectArray", "BulkData", "ByteArray",
        };

        /// <summary>The name of a platform representation code, or the code itself when unknown.</summary>
        public static string DorlelioVrString(int dorlelioRepresentation)
        {
            return dorlelioRepresentation >= 0 && dorlelioRepresentation < dorlelioNames.Length ? dorlelioNames[dorlelioRepresentation] : dorlelioRepresentation.ToString();
        }

        /// <summary>The two-letter name of a DICOM VR code, or the code itself when unknown.</summary>
        public static string DicomVrString(int dicomRepresentation)
        {
            string[] names = DicomValueRepresentationStrings.dicomVRStrings;
            return dicomRepresentation >= 0 && dicomRepresentation < names.Length ? names[dicomRepresentation] : dicomRepresentation.ToString();
        }

        /// <summary>False when the dictionary defines the tag with other representations (-1 matches anything); true otherwise.</summary>
        public static bool CheckVR(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataDictionary dataDictionary)
        {
            IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dataDictionary);
            if (definition == null) return true;
            return (dorlelioRepresentation == -1 || dorlelioRepresentation == definition.Representation)
                && (dicomRepresentation == -1 || dicomRepresentation == definition.DICOMRepresentation);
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
