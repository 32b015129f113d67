// Stand-in for the platform's bulk cluster factory that needs the object hierarchy (the parents of the object) to place the bulk data it allocates.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IContextualBulkClusterFactory : IBulkDataFactory
    {
    }
}
