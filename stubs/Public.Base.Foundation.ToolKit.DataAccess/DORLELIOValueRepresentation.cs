// Stand-in for the platform toolkit's own (DORLELIO) value representations, named after the DICOM VR they take: the representation codes of the data objects.
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public enum DORLELIOValueRepresentation
    {
        FD = 13,
        ST = 15,
        SQ = 19,
        SQ_ARRAY = 20,
    }
}
