// Stand-in for the platform's encoding constants: byte sizes of binary values and DICOM VR codes (standard VR table order).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class CONSTANTS
    {
        public static class SIZE
        {
            public const int INT16 = 2, UINT16 = 2, INT32 = 4, UINT32 = 4;
        }

        public static class VALUE_REPRESENTATION
        {
            public const int AT = 2, DS = 5, FL = 7, FD = 8, IS = 9, SL = 16, SS = 18, UL = 22, US = 24;
        }
    }
}
