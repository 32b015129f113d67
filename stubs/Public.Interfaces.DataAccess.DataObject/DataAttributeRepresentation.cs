// Stand-in for the platform's named attribute representation codes: the platform's own (20 data-object array) and DICOM's (VR table order, SQ=17).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataAttributeRepresentation
    {
        public static class DorlelioRepresentation
        {
            public const int DefiniteDataObjectArray = 20;
        }

        public static class DICOMRepresentation
        {
            public const int SQ = 17;
        }
    }
}
