// Stand-in for the platform's window (offset, length) onto another bulk data, read at any position.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataWindow : IBulkDataRandomAccess
    {
        void Init(long offset, long length, IBulkData bulkData);
    }
}
