// Stand-in for the platform's repository-client factory: creates the repository of the id through the repository factory and a client of it.
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public class RepositoryClientFactory : IRepositoryClientFactory
    {
        public IRepositoryClient GetRepositoryClient(string repositoryId)
        {
            return new RepositoryClient(Factory.DataRepositoryFactory.CreateDataRepository(repositoryId));
        }
    }
}
