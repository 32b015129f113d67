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

        /// <summary>A new, empty ordered collection.</summary>
        public static Zentevik.EvvaVex.Private.Interfaces.Utilities.IOrderedCollection CreateIOrderedCollection()
        {
            return new Zentevik.EvvaVex.Private.Base.Utilities.Collections.OrderedCollection();
        }

        /// <summary>The process's configuration access layer.</summary>
        public static Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer ConfigurationAccessLayer
        {
            get { return Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer.Instance; }
        }
    }
}
