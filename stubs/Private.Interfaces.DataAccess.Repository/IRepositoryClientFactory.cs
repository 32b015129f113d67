// Stand-in for the platform's repository-client factory: a client of a configured repository by its id.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRepositoryClientFactory
    {
        IRepositoryClient GetRepositoryClient(string repositoryId);
    }
}
