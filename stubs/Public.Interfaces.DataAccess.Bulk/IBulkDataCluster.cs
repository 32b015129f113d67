// Stand-in for the platform's bulk data cluster: the bulk data handed along with a group of objects (the code only passes it on).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataCluster
    {
    }
}
