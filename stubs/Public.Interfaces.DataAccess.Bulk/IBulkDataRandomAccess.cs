// Stand-in for the platform's bulk data read at any position.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataRandomAccess : IBulkData
    {
        /// <summary>Reads up to length bytes from offset into buffer at offsetInBuffer (allocated as needed); returns how many were read.</summary>
        long GetBulkSegment(long offset, long length, ref byte[] buffer, long offsetInBuffer);
    }
}
