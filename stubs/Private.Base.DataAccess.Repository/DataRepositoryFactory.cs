// Stand-in for the platform's repository factory: the repository definition of the id (configuration access layer) names a native broker context (0x30011004); that context's "IDataRepository" is created and initialised with the definition.
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Repository
{
    public class DataRepositoryFactory : IDataRepositoryFactory, IDataSourceFactory
    {
        /// <summary>Alias of the repository class in the repository's native broker context.</summary>
        public const string RepositoryAlias = "IDataRepository";

        /// <summary>Repository definition: the repository type (e.g. DICOMNetwork).</summary>
        public const uint RepositoryTypeTag = 0x30011060u;

        public IDataRepository CreateDataRepository(string repositoryId)
        {
            IDataObject definition = Factory.ConfigurationAccessLayer.GetRepositoryDefinition(repositoryId);
            if (definition == null)
                throw new FailException("No repository definition for '" + repositoryId + "'");
            string context = ConfigUtil.DetermineNativeBrokerContext(definition);
            if (context == null)
                throw new FailException("Repository definition of '" + repositoryId + "' names no broker context");
            // A definition that names its repository type (0x30011060) gets the platform-level (DORLELIO) class where one is registered.
            string platformContext = ConfigUtil.DetermineDORLELIOBrokerContext(definition);
            if (definition.HasAttribute(RepositoryTypeTag) && Broker.GetBroker(platformContext).IsRegistered(RepositoryAlias))
                context = platformContext;
            IDataRepository repository = Broker.GetBroker(context).CreateInstance(RepositoryAlias) as IDataRepository;
            if (repository == null)
                throw new FailException("Class registered as " + RepositoryAlias + " in context " + context + " is not a repository");
            repository.Init(definition);
            return repository;
        }

        /// <summary>The repository of the id as a data source; null when its class is no data source.</summary>
        public IDataSource CreateDataSource(string repositoryId)
        {
            return CreateDataRepository(repositoryId) as IDataSource;
        }
    }
}
