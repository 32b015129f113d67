// Stand-in for the platform toolkit's DICOM value representation codes (the standard's VR table order, as DicomValueRepresentation).
namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public enum ValueRepresentation
    {
        SQ = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DicomValueRepresentation.SQ
    }
}
