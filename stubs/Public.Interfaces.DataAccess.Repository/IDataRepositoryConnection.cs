// Stand-in for the platform's repository connection: the root of the repository's object hierarchy, closed when done.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataRepositoryConnection
    {
        IHierarchicalDataObject Root { get; }
        void CloseRepositoryConnection();
    }
}
