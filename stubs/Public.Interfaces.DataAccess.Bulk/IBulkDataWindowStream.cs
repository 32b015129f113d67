// Stand-in for the platform's window (offset, length) onto a streamed bulk data; neighbouring windows share the stream in order.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataWindowStream : IBulkDataStreamAccess
    {
        void Init(long offset, long length, IBulkDataStreamAccess bulkData, bool ownsStream, IBulkDataWindowStream previous, IBulkDataWindowStream next, bool explicitClose);
    }
}
