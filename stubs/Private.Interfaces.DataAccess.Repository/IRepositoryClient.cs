// Stand-in for the platform's repository client: a source repository connection seen by a transfer, with its pull client and its cache of the objects met.
using Zentevik.EvvaVex.Private.Base.Repository.Client;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRepositoryClient
    {
        /// <summary>The client that pulls the selected objects from the connection.</summary>
        IPullClient PullClient { get; }

        /// <summary>The objects the client has read from the connection, by ROID.</summary>
        RepositoryCache RepositoryCache { get; }

        /// <summary>The object with the ROID, read once and then kept in the cache.</summary>
        IHierarchicalDataObject AccessStorableObjectForROID(string roid);

        /// <summary>The repository of the client (null for a client made over a connection).</summary>
        IDataRepository DataRepository { get; }

        /// <summary>Connects to the repository.</summary>
        void Open();

        /// <summary>The connection, once open.</summary>
        IDataRepositoryConnection RepositoryConnection { get; }

        /// <summary>Closes the pull client and the connection.</summary>
        void Close();
    }
}
