// Stand-in for the platform's DICOM VR codes with a VR_ prefix (standard VR table order); VR_SS_NATIVE marks SS values kept in the machine's byte order.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public enum VR_Enum
    {
        VR_DS = 5, VR_IS = 9, VR_SL = 16, VR_SS = 18, VR_UL = 22, VR_US = 24,
        VR_SS_NATIVE = 27,
    }
}
