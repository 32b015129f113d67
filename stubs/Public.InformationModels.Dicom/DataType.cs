// Stand-in for the platform's DICOM data types: the DICOM representation codes of the packager (the DicomValueRepresentation numbering).
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class DataType
    {
        public static class PackagerType
        {
            public const int OW = (int)Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DicomValueRepresentation.OW;
        }
    }
}
