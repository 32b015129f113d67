// Stand-in for the platform's value representation codes: the DICOM VR codes (standard VR table order, as TypeCode.VR_Code) and the platform representations (as StandardDataDictionary.PlatformRepresentation).
namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
    public static class Vr
    {
        public const int AE = 0, CS = 3, DA = 4, DT = 6, LO = 10, LT = 11, PN = 14, SH = 15, ST = 19, TM = 20, UT = 25;

        /// <summary>Platform representation of several strings (the text keys of the query models' dictionary, StandardDataDictionary.RootModels).</summary>
        public const int STRINGARRAY = 16;
        /// <summary>Platform representation of a date/time range (two strings: from, to).</summary>
        public const int DATETIMERANGE = 17;
        /// <summary>Platform representation of one nested data object.</summary>
        public const int NESTEDOBJECT = 19;
        /// <summary>Platform representation of a sequence (array of nested data objects).</summary>
        public const int NESTEDARRAY = 20;
    }
}
