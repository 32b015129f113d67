// Stand-in for the platform's repository framework: a plug-in attached to a repository connection when it is opened.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IConnectionPlugin
    {
        void Initialize(string repositoryId, IDataRepository repository, IDataRepositoryConnection connection, string connectionContext);
        void Consolidate();
    }
}
