// Stand-in for the platform's DIMSE status values (PS3.7 annex C).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMStatus
    {
        public const ushort PROCESSING_FAILURE = 0x0110;
    }
}
