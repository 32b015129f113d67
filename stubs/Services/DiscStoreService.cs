// Stand-in for the platform's disc-store (QStore) store service, reached over .NET remoting (ipc://PORT/QStore.StoreService): the stores of each storage id are folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;

namespace Zentevik.EvvaVex.Services
{
    /// <summary>
    /// Serves, on the IPC port name given, one store per storage id: the store id is the storage id and its
    /// access path the folder given for it. One instance serves all clients.
    /// </summary>
    public class DiscStoreService : MarshalByRefObject, IStoreService
    {
        public const string ServiceName = "QStore.StoreService";

        private static readonly object hostLock = new object();
        private static readonly Dictionary<string, DiscStoreService> served = new Dictionary<string, DiscStoreService>();

        private Dictionary<string, string> folders;

        public DiscStoreService(IDictionary<string, string> storageFolders)
        {
            folders = new Dictionary<string, string>(storageFolders, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Serves the storage folders (storage id to folder) on the IPC port name (the port number as text); on a port already served, the folders are added to the ones served (a storage id given again gets the new folder).</summary>
        public static void Start(string portName, IDictionary<string, string> storageFolders)
        {
            lock (hostLock)
            {
                DiscStoreService service;
                if (served.TryGetValue(portName, out service))
                {
                    foreach (KeyValuePair<string, string> storage in storageFolders) service.folders[storage.Key] = storage.Value;
                    return;
                }
                service = new DiscStoreService(storageFolders);
                Hashtable settings = new Hashtable();
                settings["name"] = "QStoreServer" + portName;
                settings["portName"] = portName;
                string socket = System.IO.Path.Combine("/tmp", portName);   // Mono's IPC channel is a Unix socket left behind by an earlier process
                if (Type.GetType("Mono.Runtime") != null && System.IO.File.Exists(socket)) System.IO.File.Delete(socket);
                IChannel channel = new IpcServerChannel(settings, null);
                ChannelServices.RegisterChannel(channel, false);
                RemotingServices.Marshal(service, ServiceName);
                served[portName] = service;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;   // served as long as the process runs
        }

        public string[] GetStoreIDs(string storageId, string userName)
        {
            return storageId != null && folders.ContainsKey(storageId) ? new[] { storageId } : new string[0];
        }

        /// <summary>A new store of the storage id (a folder below the temporary folder); a storage id that has one already is refused.</summary>
        public string CreateStore(string storageId, string userName)
        {
            lock (folders)
            {
                if (folders.ContainsKey(storageId)) throw new StoreAlreadyExistsException("A store of " + storageId + " is there already");
                string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qstore-" + storageId);
                System.IO.Directory.CreateDirectory(folder);
                folders[storageId] = folder;
                return storageId;
            }
        }

        /// <summary>Stores here are never frozen; an unknown store is refused.</summary>
        public void UnfreezeStore(string storeId)
        {
            if (storeId == null || !folders.ContainsKey(storeId)) throw new ArgumentException("No store " + storeId);
        }

        public QStoreStoreInfo GetStoreInfo(string storeId)
        {
            string folder;
            if (storeId == null || !folders.TryGetValue(storeId, out folder)) return null;
            return new QStoreStoreInfo { AccessPath = folder };
        }
    }
}
