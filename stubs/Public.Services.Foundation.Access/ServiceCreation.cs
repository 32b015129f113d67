// Stand-in for the platform's service access: one instance per service, made from the class registered for the service name in the broker context "Service"; null for a service that is not there.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Public.Services.Foundation.Access
{
    public static class ServiceCreation
    {
        /// <summary>Broker context of the service registrations.</summary>
        public const string BrokerContext = "Service";

        private static readonly Dictionary<string, object> services = new Dictionary<string, object>();

        /// <summary>The running service of that name (made on first use), or null when none is registered.</summary>
        public static object GetService(string clientName, string serviceName)
        {
            lock (services)
            {
                object service;
                if (!services.TryGetValue(serviceName, out service))
                {
                    Broker broker = Broker.GetBroker(BrokerContext);
                    if (!broker.IsRegistered(serviceName))
                        return null;
                    service = broker.CreateInstance(serviceName);
                    services[serviceName] = service;
                }
                return service;
            }
        }
    }
}
