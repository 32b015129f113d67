using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;

namespace ConnectivityHost
{
    /// <summary>
    /// The PIIM media jobs: a PIIM media repository (removable, USB, mountable, virtual, MOD) created as the platform
    /// does (see PiimJobs.Open), on a folder or disk image standing for the mounted medium (a drive X: is the folder
    /// "X:" in the working directory, its root "X:\" a link to it).
    ///   piim-media list REPOSITORY           the medium's volume label, the objects below the root level by level with their ROIDs
    ///   piim-media read REPOSITORY ROID      read an object, print its type, attributes and the objects below it
    ///   piim-media store REPOSITORY SOURCE [ROID]  write the objects of another PIIM repository onto the medium
    ///   piim-media watch REPOSITORY SECONDS  print the insert and eject events of the repository's drive meanwhile
    ///   piim-media eject REPOSITORY          eject the medium through the removable media service, print the eject event
    /// </summary>
    public static class PiimMediaJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("piim-media needs an action and a repository");
            IDataObject definition = config.Repository(args[2]);
            string home = DAIUtil.GetStringValue(definition, DAI.RepositoryPath), storageId = DAIUtil.GetStringValue(definition, DAI.StorageId);
            if (storageId != null)
            {
                // A virtual repository: the disc-store service (its stand-in, on the repository's IPC port) knows the
                // folder of its storage id (setting QStore.ID).
                home = Wall.RootGetString("QStore", storageId, null);
                var folders = new Dictionary<string, string>();
                folders[storageId] = home;
                Zentevik.EvvaVex.Services.DiscStoreService.Start(DAIUtil.GetUInt32Value(definition, DAI.ListeningPort).ToString(), folders);
            }
            // The DICOM file access level works on the repository's medium.
            if (home != null) Wall.Set("DICOMFileAccessLevelBundle", "dicomHomeDir", home);
            IDataRepository repository = PiimJobs.Open(config, args[2]);
            switch (args[1])
            {
                case "list":
                case "read":
                {
                    IDataRepositoryConnection connection = repository.ConnectToRepository();
                    try
                    {
                        if (args[1] == "list")
                        {
                            output.WriteLine("volume " + ((IGetVolumeLabel)connection).VolumeLabel);
                            List(connection.Root, "", output);
                        }
                        else
                        {
                            IPersistentDataObject found = ((IDataAccess)connection).AccessObject(args[3]);
                            found.Load();
                            PiimJobs.Print(found, "", output);
                        }
                    }
                    finally
                    {
                        connection.CloseRepositoryConnection();
                    }
                    return 0;
                }
                case "store":
                {
                    // The objects of the source (all, or those of the ROID) are exported onto this medium (piim export).
                    var export = new List<string> { "piim", "export", args[3], args[2] };
                    if (args.Count > 4) export.Add(args[4]);
                    return PiimJobs.Run(config, export, output);
                }
                case "watch":
                    return Watch((IMediaEvents)repository, int.Parse(args[3]) * 1000, null, output);
                case "eject":
                {
                    var service = (IMediaManagementService)ServiceCreation.GetService("PiimMediaJobs", "RemovableMediaService");
                    return Watch((IMediaEvents)repository, 5000, () => service.EjectMedia(DAIUtil.GetStringValue(config.Repository(args[2]), 0x30011059u)), output);
                }
                default:
                    throw new ArgumentException("unknown piim-media action " + args[1]);
            }
        }

        /// <summary>Listens to the insert and eject events for the time given; with an action (an eject), until its eject event.</summary>
        private static int Watch(IMediaEvents events, int milliseconds, Action action, TextWriter output)
        {
            var ejected = new ManualResetEvent(false);
            MediaEventHandler inserted = (sender, type) => { lock (output) output.WriteLine("inserted " + type); };
            MediaEventHandler ejectedHandler = (sender, type) => { lock (output) output.WriteLine("ejected " + type); ejected.Set(); };
            events.Inserted += inserted;
            events.Ejected += ejectedHandler;
            try
            {
                lock (output) output.WriteLine("watching");
                output.Flush();
                if (action == null)
                {
                    Thread.Sleep(milliseconds);
                    return 0;
                }
                action();
                return ejected.WaitOne(milliseconds) ? 0 : 1;
            }
            finally
            {
                events.Inserted -= inserted;
                events.Ejected -= ejectedHandler;
            }
        }

        private static void List(IHierarchicalDataObject parent, string indent, TextWriter output)
        {
            IList children = parent.Children;
            if (children == null) return;   // a leaf
            for (int i = 0; i < children.Count; i++)
            {
                var child = (IHierarchicalDataObject)children[i];
                output.WriteLine(indent + child.Type + " " + ((IPersistentDataObject)child).ROID);
                List(child, indent + "  ", output);
            }
        }
    }
}
