// Stand-in for the platform's DICOM VR enumeration (codes in the standard VR table order, as TypeCode.VR_Code).
namespace Zentevik.EvvaVex.Private
{
    public enum VR
    {
        LO = TypeCode.VR_Code.LO,
    }
}
