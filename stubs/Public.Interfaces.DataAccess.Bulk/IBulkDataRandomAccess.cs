// Stand-in for the platform's bulk data read at any position.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataRandomAccess : IBulkData
    {
        /// <summary>Reads up to length bytes from offset into buffer at offsetInBuffer (allocated as needed); returns how many were read.</summary>
        long GetBulkSegment(long offset, long length, ref byte[] buffer, long offsetInBuffer);
// Stand-in for the platform's random-access bulk data: any byte range can be read without reading what comes before it.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataRandomAccess
    {
        /// <summary>Copies up to length bytes from offset of the bulk into bulk at offsetInBulk; returns how many were copied.</summary>
        long GetBulkSegment(long offset, long length, ref byte[] bulk, long offsetInBulk);
    }
}
