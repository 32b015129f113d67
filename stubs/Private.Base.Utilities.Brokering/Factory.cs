// Stand-in for the platform's factory: creates the class registered for an alias in the default broker context.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public static class Factory
    {
        /// <summary>Broker context that Factory registrations go into.</summary>
        public const string DefaultContext = "DEFAULT";

        public static object CreateInstance(string alias)
        {
            return Broker.GetBroker(DefaultContext).CreateInstance(alias);
        }

        /// <summary>The storage-device access factory: the one registered as "IDeviceAccessFactory" in the default context, else the folder devices.</summary>
        public static Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository.IDeviceAccessFactory DeviceAccessFactory
        {
            get
            {
                Broker broker = Broker.GetBroker(DefaultContext);
                if (broker.IsRegistered("IDeviceAccessFactory"))
                    return (Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository.IDeviceAccessFactory)broker.CreateInstance("IDeviceAccessFactory");
                return new Zentevik.EvvaVex.Private.Base.DeviceAccess.FolderDeviceAccessFactory();
            }
        }

        /// <summary>A new, empty ordered collection.</summary>
        public static Zentevik.EvvaVex.Private.Interfaces.Utilities.IOrderedCollection CreateIOrderedCollection()
        {
            return new Zentevik.EvvaVex.Private.Base.Utilities.Collections.OrderedCollection();
        }


        /// <summary>The repository factory: the one registered as "IDataRepositoryFactory" in the default context, else the one that goes by the repository definitions.</summary>
        public static Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryFactory DataRepositoryFactory
        {
            get
            {
                Broker broker = Broker.GetBroker(DefaultContext);
                if (broker.IsRegistered("IDataRepositoryFactory"))
                    return (Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryFactory)broker.CreateInstance("IDataRepositoryFactory");
                return new Zentevik.EvvaVex.Private.Base.DataAccess.Repository.DataRepositoryFactory();
            }
        }

        /// <summary>The repository configured under the id, initialised with its definition (through DataRepositoryFactory).</summary>
        public static Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository CreateIDataRepository(string repositoryId)
        {
            return DataRepositoryFactory.CreateDataRepository(repositoryId);
        }

        /// <summary>The process's configuration access layer.</summary>
        public static Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer ConfigurationAccessLayer
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer.Instance; }
        }
    }
}
