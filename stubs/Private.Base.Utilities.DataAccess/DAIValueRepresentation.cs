// Stand-in for the platform's data access value representations: the representation codes of data object attributes (ByteArray=0 ... BulkData=21; bytes of an unknown representation 22).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DAIValueRepresentation
    {
        public const int OB = 0;
        public const int SS = 1;
        public const int SSList = 2;
        public const int US = 3;
        public const int USList = 4;
        public const int SL = 5;
        public const int SLList = 6;
        public const int UL = 7;
        public const int ULList = 8;
        public const int SLL = 9;
        public const int SLLList = 10;
        public const int FL = 11;
        public const int FLList = 12;
        public const int FD = 13;
        public const int FDList = 14;
        public const int STRING = 15;
        public const int StringList = 16;
        public const int RoidReference = 17;
        public const int RoidReferenceList = 18;
        public const int ObjectType = 19;
        public const int ObjectTypeList = 20;
        public const int BulkData = 21;
        /// <summary>Bytes of a representation the data objects do not know (held as a byte array).</summary>
        public const int OW = 22;
    }
}
