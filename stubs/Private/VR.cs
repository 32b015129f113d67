// Stand-in for the platform's VR names of its own (DORLELIO) value representations: each names the representation code (as the data objects use it: 3 UInt16, 11 Single, 15 String, 20 data-object array, 21 bulk data) that a value of that DICOM VR takes.
namespace Zentevik.EvvaVex.Private
{
    public static class VR
    {
        public const int US = 3;
        public const int FL = 11;
        public const int CS = 15, LO = 15, SH = 15, UI = 15;
        public const int SQ = 20;
        /// <summary>The platform's own names: a string value, a data-object array.</summary>
        public const int STRING = 15, DATA_OBJECT = 20;
        public const int OB = 21, OT = 21;
    }
}
