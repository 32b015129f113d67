// Stand-in for the platform's diagnostics cockpit: the providers published in this process, by short name.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Metrics;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Metrics
{
    public static class PublishedCockpitInfoProviders
    {
        private static readonly Dictionary<string, ICockpitInfoProvider> providers = new Dictionary<string, ICockpitInfoProvider>();

        public static void Publish(ICockpitInfoProvider provider)
        {
            lock (providers) providers[provider.ShortName] = provider;
        }

        /// <summary>The provider published under the short name, or null.</summary>
        public static ICockpitInfoProvider Get(string shortName)
        {
            ICockpitInfoProvider provider;
            lock (providers) return providers.TryGetValue(shortName, out provider) ? provider : null;
        }
    }
}
