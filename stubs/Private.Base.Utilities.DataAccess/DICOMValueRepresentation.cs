// Stand-in for the platform's DICOM VR codes as constants (standard VR table order).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DICOMValueRepresentation
    {
        public const int DS = 5;
    }
}
