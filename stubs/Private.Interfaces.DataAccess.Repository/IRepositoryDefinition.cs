// Stand-in for the platform's repository client: the definition of the repository a client is made for.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRepositoryDefinition
    {
        /// <summary>The repository the client connects to; null for an in-memory repository (objects kept in the client's cache only).</summary>
        IDataRepository DataRepository { get; }
    }
}
