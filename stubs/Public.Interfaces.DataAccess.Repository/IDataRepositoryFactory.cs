// Stand-in for the platform's repository framework: makes the repository configured under a repository id, initialised with its definition.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataRepositoryFactory
    {
        IDataRepository CreateDataRepository(string repositoryId);
    }
}
