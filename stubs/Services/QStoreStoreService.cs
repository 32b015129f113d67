// Stand-in for the disc-store (QStore) service that virtual media repositories ask for their store, reached over IPC remoting at ipc://PORT/QStore.StoreService: the stores of a storage id are folders below one folder.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;

namespace Zentevik.EvvaVex.Services
{
    /// <summary>
    /// The store of storage id S is the folder FOLDER/S (its access path); a storage id without that folder has no store.
    /// </summary>
    public class QStoreStoreService : MarshalByRefObject, IStoreService
    {
        public const string ServiceName = "QStore.StoreService";

        private readonly string root;

        public QStoreStoreService(string folder)
        {
            root = Path.GetFullPath(folder);
        }

        /// <summary>Serves the folder at ipc://PORT/QStore.StoreService (the IPC port name is the port number) in this process.</summary>
        public static void Start(string folder, int port)
        {
            Hashtable settings = new Hashtable();
            settings["name"] = "QStoreServer" + port;
            settings["portName"] = port.ToString();
            ChannelServices.RegisterChannel(new IpcServerChannel(settings, null), false);
            RemotingServices.Marshal(new QStoreStoreService(folder), ServiceName);
        }

        public string[] GetStoreIDs(string storageId, string userName)
        {
            return Directory.Exists(Path.Combine(root, storageId)) ? new[] { storageId } : new string[0];
        }

        public QStoreStoreInfo GetStoreInfo(string storeId)
        {
            QStoreStoreInfo info = new QStoreStoreInfo();
            info.AccessPath = Path.Combine(root, storeId);
            return info;
        }

        public override object InitializeLifetimeService()
        {
            return null;   // served as long as the process runs
        }
    }
}
