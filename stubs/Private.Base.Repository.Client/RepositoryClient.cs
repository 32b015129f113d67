// Stand-in for the platform's repository client: a source repository connection seen by a transfer, with its pull client and cache.
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public class RepositoryClient : IRepositoryClient
    {
        private IDataRepositoryConnection connection;
        private readonly RepositoryCache cache = new RepositoryCache();
        private PullClient pullClient;

        public RepositoryClient(IDataRepositoryConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        private IDataRepository repository;

        /// <summary>A client of the repository; Open connects to it.</summary>
        public RepositoryClient(IDataRepository repository)
        {
            if (repository == null)
                throw new ArgumentNullException("repository");
            this.repository = repository;
        }

        public IDataRepository DataRepository { get { return repository; } }

        /// <summary>A client of the repository the definition names; for an in-memory definition (no repository) the
        /// objects live only in the client's cache.</summary>
        public RepositoryClient(IRepositoryDefinition definition)
        {
            if (definition == null)
                throw new ArgumentNullException("definition");
            this.repository = definition.DataRepository;
        }

        /// <summary>Connects to the repository, when not yet connected (an in-memory client has nothing to connect to).</summary>
        public void Open()
        {
            if (connection == null && repository != null)
                connection = repository.ConnectToRepository();
        }

        public IDataRepositoryConnection RepositoryConnection { get { return connection; } }

        public IDataRepositoryConnection Connection { get { return connection; } }

        public IPullClient PullClient
        {
            get
            {
                if (pullClient == null)
                    pullClient = new PullClient(this);
                return pullClient;
            }
        }

        public RepositoryCache RepositoryCache { get { return cache; } }

        public IHierarchicalDataObject AccessStorableObjectForROID(string roid)
        {
            StorableObject entry = cache.GetStorableObject(roid);
            if (entry != null)
                return entry.OriginalDataObject as IHierarchicalDataObject;
            IDataAccess access = connection as IDataAccess;
            if (access == null)
                throw new NotSupportedException("The source connection has no IDataAccess");
            IPersistentDataObject dataObject = access.AccessObject(roid);
            if (dataObject == null)
                throw new NotPresentException("No object with ROID " + roid);
            cache.AddStorableObject(dataObject);
            return dataObject;
        }

        public void Close()
        {
            if (pullClient != null)
            {
                pullClient.Close();
                pullClient = null;
            }
            if (connection != null)
            {
                connection.CloseRepositoryConnection();
                connection = null;
            }
            cache.Clear();
        }
    }
}
