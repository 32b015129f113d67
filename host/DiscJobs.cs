using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The platform's disc-store service for the media export jobs:
    ///   disc-store REPOSITORY [SECONDS]   serves the stores of the repository's storage ids (0x30011E03, overflow 0x30011E04;
    ///   the folder of each is the setting QStore.ID) on its IPC port (0x30011E06) until standard input ends or the seconds
    ///   have passed; within this process the service stays served.
    /// </summary>
    public static class DiscJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 2) throw new ArgumentException("disc-store needs a repository");
            IDataObject definition = config.Repository(args[1]);
            var folders = new Dictionary<string, string>();
            foreach (uint tag in new[] { DAI.StorageId, DAI.OverflowStorageId })
            {
                string storageId = DAIUtil.GetStringValue(definition, tag);
                if (storageId == null) continue;
                folders[storageId] = Wall.RootGetString("QStore", storageId, null);
                Directory.CreateDirectory(folders[storageId]);
            }
            string port = DAIUtil.GetUInt32Value(definition, DAI.ListeningPort).ToString();
            Zentevik.EvvaVex.Services.DiscStoreService.Start(port, folders);
            output.WriteLine("serving " + string.Join(", ", folders.Keys) + " on IPC port " + port);
            output.Flush();
            if (args.Count > 2)
                Thread.Sleep(int.Parse(args[2]) * 1000);
            else
                while (Console.In.ReadLine() != null) { }
            return 0;
        }
    }
}
