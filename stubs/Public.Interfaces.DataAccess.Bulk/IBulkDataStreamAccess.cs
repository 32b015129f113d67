// Stand-in for the platform's bulk data read as a stream from the start.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataStreamAccess : IBulkData
    {
        /// <summary>Reads at least numToReadMinimum (unless the end comes first) and at most numToReadMaximum bytes into buffer at offsetInBuffer; returns how many were read.</summary>
        long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd);
        /// <summary>Skips up to numToSkip bytes; returns how many were skipped.</summary>
        long SkipNext(long numToSkip, out bool atEnd);
    }
}
