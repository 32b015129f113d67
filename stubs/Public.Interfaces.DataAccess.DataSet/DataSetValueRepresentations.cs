// Stand-in for the platform's DICOM value representation codes of data sets (standard VR table order, as TypeCode.VR_Code).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataSet
{
    public static class DataSetValueRepresentations
    {
        public const int AE = 0, AS = 1, CS = 3, DA = 4, DS = 5, DT = 6, IS = 9, LO = 10, LT = 11, PN = 14;
        public const int SH = 15, SQ = 17, ST = 19, TM = 20, UI = 21, UT = 25;
    }
}
