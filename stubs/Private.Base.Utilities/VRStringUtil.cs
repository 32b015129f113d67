// Stand-in for the platform's representation names and the check of an attribute's representations against its dictionary definition.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities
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
    }
}
