// Stand-in for the platform's repository framework: an open connection to a data repository, with the root of its object hierarchy.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataRepositoryConnection
    {
        IHierarchicalDataObject Root { get; }
        void CloseRepositoryConnection();
    }
}
