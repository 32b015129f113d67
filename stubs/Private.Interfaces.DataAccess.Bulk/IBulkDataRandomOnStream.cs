// Stand-in for the platform's bulk data read from a stream that also serves parts of it at random.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataRandomOnStream
    {
        /// <summary>A bulk data of the length bytes from offset.</summary>
        IBulkData MakeBulkDataWindow(long offset, long length);
    }
}
