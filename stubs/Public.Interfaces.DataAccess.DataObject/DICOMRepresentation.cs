// Stand-in for the platform's DICOM VR codes as constants (standard VR table order).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMRepresentation
    {
        public const int AT = 2, DS = 5, IS = 9, SL = 16, SS = 18, UL = 22, US = 24;
    }
}
