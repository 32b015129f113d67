// Stand-in for the platform's DICOM type codes: VR_Code holds the DICOM VR codes (standard VR table order, AE=0 ... UT=25, OF=26).
namespace Zentevik.EvvaVex.Private
{
    public static class TypeCode
    {
        public static class VR_Code
        {
            public const int AE = 0, AS = 1, AT = 2, CS = 3, DA = 4, DS = 5, DT = 6, FL = 7, FD = 8, IS = 9;
            public const int LO = 10, LT = 11, OB = 12, OW = 13, PN = 14, SH = 15, SL = 16, SQ = 17, SS = 18, ST = 19;
            public const int TM = 20, UI = 21, UL = 22, UN = 23, US = 24, UT = 25, OF = 26;
        }
    }
}
