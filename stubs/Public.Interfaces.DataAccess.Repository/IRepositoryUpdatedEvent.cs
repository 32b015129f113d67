// Stand-in for the platform interface of a repository (or connection) that tells its listeners when its content changed.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IRepositoryUpdatedEvent
    {
        event RepositoryUpdatedEventHandler RepositoryUpdated;
    }
}
