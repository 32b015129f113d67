// Stand-in for the platform's bulk data cluster: room for the bulk data of a group of objects, handed along with them.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataCluster
    {
        /// <summary>New bulk data of the size in the cluster; a NotEnoughResourcesException when the cluster has no room left.</summary>
        IBulkData CreateBulkData(long size);

        /// <summary>Makes room for the bytes more.</summary>
        void Extend(long size);
    }
}
