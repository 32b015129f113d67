// Stand-in for the platform's bulk cluster factory: a connection that allocates the bulk data of the objects pushed to it in clusters (one per cluster-level object).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkClusterFactory : IBulkDataFactory
    {
    }
}
