using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Job.Scheduler;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace ConnectivityHost
{
    /// <summary>
    /// The platform's disc-store service for the media export jobs:
    ///   disc-store REPOSITORY [SECONDS]   serves the stores of the repository's storage ids (0x30011E03, overflow 0x30011E04;
    ///   the folder of each is the setting QStore.ID) on its IPC port (0x30011E06) until standard input ends or the seconds
    ///   have passed; within this process the service stays served.
    ///   media-export INPARAMS-FILE [TIMEOUT-SECONDS]   the media export (ExportMedia) as the platform runs it: the disc-store
    ///   and disc-drive services on the IPC port of the target removable-media repository (0x30012001) serve the stores of
    ///   its virtual repository (0x30011E02) and its drive (its home folder), the drive is registered, then the job runs;
    ///   media-export INPARAMS-FILE TIMEOUT ANSWER-FILE   as above, each wait of the job (hanging) is answered: Resume with the
    ///   answer (its resume action 0x30012056 a UserAction), or a cancel for an answer of type Cancel.
    /// </summary>
    public static class DiscJobs
    {
        public static int MediaExport(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 2) throw new ArgumentException("media-export needs an in-params file");
            string target = DAIUtil.GetStringValue(HostConfig.LoadDataObject(args[1]), 0x30012001u);
            IDataObject removable = config.Repository(target), composed = config.Repository(DAIUtil.GetStringValue(removable, DAI.MappedRepositoryId));
            var folders = new Dictionary<string, string>();
            string image = null;
            foreach (uint tag in new[] { DAI.StorageId, DAI.OverflowStorageId })
            {
                string storageId = DAIUtil.GetStringValue(composed, tag);
                if (storageId == null) continue;
                folders[storageId] = Wall.RootGetString("QStore", storageId, null);
                Directory.CreateDirectory(folders[storageId]);
                if (image == null) image = folders[storageId];
            }
            Zentevik.EvvaVex.Services.DiscStoreService.Start(DAIUtil.GetUInt32Value(removable, DAI.ListeningPort).ToString(), folders);
            var drives = new Dictionary<string, string>();
            drives["DRIVE1"] = DAIUtil.GetStringValue(removable, DAI.RepositoryPath);
            Directory.CreateDirectory(drives["DRIVE1"]);
            Zentevik.EvvaVex.Services.DiscMediaService.Publish(drives);
            // The image is composed through the DICOM file access level on the store.
            Wall.Set("DICOMFileAccessLevelBundle", "dicomHomeDir", image);
            Zentevik.EvvaVex.Private.Connectivity.Utilities.QStoreServiceUtilities.RegisterDrive(target);
            // The platform hands the job its in-params as its own data object (the export copies and retypes them).
            IDataObject read = HostConfig.LoadDataObject(args[1]);
            IDataObject inParams = DataItemsFactoryUtil.CreateDataObject(read.Type, null, "DEFAULT");
            inParams.InitFrom(read);
            IDataObject answer = args.Count > 3 ? HostConfig.LoadDataObject(args[3]) : null;
            IPerformer performer = new JobScheduler().Run("ExportMedia", inParams, args.Count > 2 ? int.Parse(args[2]) * 1000 : 600000, delegate(IPerformer started)
            {
                // The user's side of a hang (e.g. the next medium of a spanned export): the answer resumes the job (IResume), "type = Cancel" cancels it.
                bool[] answered = { false };   // this hang has had its answer
                started.PerformerChanged += delegate(IPerformer p, PerformerStatus status, bool hanging)
                {
                    if (hanging)
                        ThreadPool.QueueUserWorkItem(delegate { Answer(p, answer, answered, output); });
                    else
                        lock (answered) answered[0] = false;
                };
            });
            output.WriteLine("status " + (performer.Status == PerformerStatus.Success ? "Success" : performer.Status == PerformerStatus.Cancelled ? "Cancelled" : "Failure"));
            if (performer.OutParameters != null)
                foreach (uint tag in performer.OutParameters.AttributeTags)
                    output.WriteLine("out 0x" + tag.ToString("X8") + " = " + performer.OutParameters.GetAttribute(tag).Value);
            return performer.Status == PerformerStatus.Success ? 0 : 1;
        }

        private static void Answer(IPerformer performer, IDataObject answer, bool[] answered, TextWriter output)
        {
            Thread.Sleep(100);
            lock (answered)
            {
                if (answered[0] || !performer.IsHanging) return;   // answered, or not a wait: the job only passed through a hang
                answered[0] = true;
            }
            output.WriteLine("hanging, sub-status " + DAIUtil.GetInt32Value(performer.OutParameters, 0x30011456u) + (answer == null ? "" : ": " + (answer.Type == "Cancel" ? "cancelled" : "resumed")));
            if (answer != null && answer.Type == "Cancel")
                performer.CancelRequest();
            else if (answer != null)
                ((IResume)performer).Resume(answer);
        }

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
