using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Job.Scheduler;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace ConnectivityHost
{
    /// <summary>
    /// A performer job, submitted the way the platform does it: the job scheduler creates the performer by its alias
    /// (broker context Performer), hands it the in-params data object and starts it.
    ///   perform ALIAS INPARAMS-FILE [TIMEOUT-SECONDS [DATA-FILE...]]    prints its progress (steps done/steps), the end status, the error code and the out-params;
    ///   an interactive performer gets each data file through SetData (the file's type names the control), then SetInteractiveDone
    /// </summary>
    public static class PerformerJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("perform needs an alias and an in-params file");
            // The configuration access layer knows the DICOM nodes by AE title (a retrieve's callback answers their associations),
            // unless a job of the process (a listener) has set them already.
            if (Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigurationAccessLayer.Instance.DICOMNetworkRepositories.Count == 0) PiimJobs.KnowNodes(config, null, null);
            IDataObject inParams = HostConfig.LoadDataObject(args[2]);
            int timeout = args.Count > 3 ? int.Parse(args[3]) * 1000 : 600000;
            IPerformer performer = new JobScheduler().Run(args[1], inParams, timeout, delegate(IPerformer started)
            {
                started.PerformerProgressChanged += delegate(IPerformer p, int progress, int completion, IDataObject outParameters)
                {
                    lock (output) output.WriteLine("progress " + progress + "/" + completion);
                };
                // An interactive performer takes each data file (its type names the control, e.g. AddROIDsControl), then the end of input.
                IInteractive interactive = started as IInteractive;
                if (interactive == null) return;
                for (int i = 4; i < args.Count; i++)
                {
                    IDataObject data = HostConfig.LoadDataObject(args[i]);
                    interactive.SetData(new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject(data.Type), data);
                }
                interactive.SetInteractiveDone();
            });
            bool success = performer.Status == PerformerStatus.Success;
            lock (output) output.WriteLine("status " + (success ? "Success" : performer.Status == PerformerStatus.Cancelled ? "Cancelled" : "Failure"));
            IDataObject outParams = performer.OutParameters;
            if (outParams != null)
            {
                foreach (uint tag in outParams.AttributeTags)
                    output.WriteLine("out 0x" + tag.ToString("X8") + " = " + outParams.GetAttribute(tag).Value);
            }
            return success ? 0 : 1;
        }
    }
}
