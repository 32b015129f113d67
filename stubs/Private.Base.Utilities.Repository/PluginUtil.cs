// Stand-in for the platform's connection plug-in helper: creates the plug-ins a repository definition lists (0x300110F0, aliases in the default broker context), initialises them on a connection and disposes them at its end.
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public static class PluginUtil
    {
        /// <summary>The initialised plug-ins (IConnectionPlugin) of the definition, for the connection context given; empty when it lists none.</summary>
        public static ArrayList InitConnectionPlugin(IDataObject repositoryDefinition, string repositoryId, IDataRepository repository, IDataRepositoryConnection connection, string connectionContext)
        {
            ArrayList plugins = new ArrayList();
            string[] aliases = DAIUtil.GetStringArrayValue(repositoryDefinition, TagConstants.CONNECTION_PLUGINS);
            if (aliases == null)
                return plugins;
            foreach (string alias in aliases)
            {
                if (string.IsNullOrEmpty(alias))
                    continue;
                IConnectionPlugin plugin = Factory.CreateInstance(alias.Trim()) as IConnectionPlugin;
                if (plugin == null)
                    throw new FailException("Class registered as '" + alias + "' is not a connection plug-in");
                plugin.Initialize(repositoryId, repository, connection, connectionContext);
                plugins.Add(plugin);
            }
            return plugins;
        }

        /// <summary>Lets each plug-in consolidate its work, then disposes those that are disposable.</summary>
        public static void DisposePlugins(IList plugins)
        {
            if (plugins == null)
                return;
            foreach (IConnectionPlugin plugin in plugins)
            {
                plugin.Consolidate();
                IDisposable disposable = plugin as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            plugins.Clear();
        }
    }
}
