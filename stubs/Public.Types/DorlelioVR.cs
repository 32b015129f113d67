// Stand-in for the platform's in-memory value representations (the RepresentationTypeEnum codes: ByteArray=0 ... BulkData=21, unknown held as bytes=22).
namespace Zentevik.EvvaVex.Public.Types
{
    public static class DorlelioVR
    {
        public enum Type
        {
            OB = 0, SS = 1, SS_ARRAY = 2, US = 3, US_ARRAY = 4, SL = 5, SL_ARRAY = 6, UL = 7, UL_ARRAY = 8,
            SV = 9, SV_ARRAY = 10, FL = 11, FL_ARRAY = 12, FD = 13, FD_ARRAY = 14, CS = 15, CS_ARRAY = 16,
            ROID = 17, ROID_ARRAY = 18, SQ = 19, SQ_ARRAY = 20, BULK = 21, UNKNOWN = 22,
        }
    }
}
