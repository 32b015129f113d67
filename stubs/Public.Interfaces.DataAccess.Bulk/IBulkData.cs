// Stand-in for the platform's bulk data value (pixel data and other large values), read as a stream.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkData
    {
        CompareResult Compare(IDataAttributeValue compareValue);
        void InitFrom(IDataAttributeValue value);
        int NrOfElements { get; }
        /// <summary>Length of the bulk data in bytes.</summary>
        long Size { get; }
        /// <summary>Whether the size is known and will not change.</summary>
        bool IsFixed { get; }
        /// <summary>Reads at least numToReadMinimum (unless the end comes first) and at most numToReadMaximum bytes into buffer at offsetInBuffer; returns how many were read.</summary>
        long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd);
        /// <summary>Skips up to numToSkip bytes; returns how many were skipped.</summary>
        long SkipNext(long numToSkip, out bool atEnd);
    }
}
