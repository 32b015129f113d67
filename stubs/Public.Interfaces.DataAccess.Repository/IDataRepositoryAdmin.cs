// Stand-in for the platform's repository framework: capacity and free space of a repository's administrative and bulk storage.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataRepositoryAdmin
    {
        long AdminCapacity { get; }
        long BulkCapacity { get; }
        float AdminFree { get; }
        float BulkFree { get; }
    }
}
