using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Job.Scheduler;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM normalized-service jobs (MPPS, storage commitment, print), each on the library's own SCU classes.
    ///   service mpps PEER STATUS FILE      the MPPS performer (PMSDICOMMppsPerformer) sends the MPPS attributes of the DICOM file
    ///                                      to the peer repository: N-CREATE for "IN PROGRESS" with the scheduled step attributes
    ///                                      sequence, else N-SET ("COMPLETED", "DISCONTINUED" end the step)
    ///   service mpps-scp PORT FOLDER       the MPPS SCP stand-in for one association (stubs/MppsScp)
    /// </summary>
    public static class ServiceJobs
    {
        private const string MppsSopClass = "1.2.840.10008.3.1.2.3.3";

        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("service needs an action and its arguments");
            switch (args[1])
            {
                case "mpps":
                    return Mpps(config, args, output);
                case "mpps-scp":
                    return new Zentevik.EvvaVex.Services.Mpps.MppsScp(Path.GetFullPath(args[3]), output).Serve(int.Parse(args[2]));
                default:
                    throw new ArgumentException("unknown service action " + args[1]);
            }
        }

        /// <summary>
        /// Runs the MPPS performer as the platform does for an MPPS object it passes in (in-params: target repository 0x30012001,
        /// status 0x00400252, the MPPS object 0x30012100); the performer's configuration is this node's (its modality 0x00080060).
        /// </summary>
        private static int Mpps(HostConfig config, List<string> args, TextWriter output)
        {
            config.Repository(args[2]);
            IDataObject fileData = ReadFile(args[4]);
            var mpps = new DICOMNServiceDataObject();
            mpps.Init("MPPS", DAIDictionaryUtil.DICOMDictionary);
            mpps.SOPClassUID = MppsSopClass;
            mpps.SOPInstanceUID = DAIUtil.GetStringValue(fileData, 0x00080018u);
            foreach (uint tag in fileData.AttributeTags)
                if (tag != 0x00080016u && tag != 0x00080018u)
                    DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess)fileData, (IDataObjectWriteAccess)mpps, tag);
            var inParams = new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject("DEFAULT");
            inParams.SetString(0x30012001u, 0, 0, new[] { args[2] });
            inParams.SetString(0x00400252u, 0, 0, new[] { args[3] });
            inParams.SetDataObject(0x30012100u, 20, 17, new IDataObject[] { mpps });
            IPerformer performer = new PerformerFactory().CreatePerformerOfType("Mpps");
            ((Performer)performer).ConfigData = config.Repository("System");
            IPerformer ended = RunPerformer(performer, inParams);
            bool success = ended.Status == PerformerStatus.Success;
            output.WriteLine("mpps " + args[3] + " " + mpps.SOPInstanceUID + " " + (success ? "Success" : "Failure"));
            return success ? 0 : 1;
        }

        /// <summary>Starts the performer with its in-params and waits for its end, as the job scheduler does.</summary>
        private static IPerformer RunPerformer(IPerformer performer, IDataObject inParams)
        {
            performer.SetStartValues(inParams, 0, PerformerRunMode.Normal);
            using (var ended = new System.Threading.ManualResetEvent(false))
            {
                PerformerChangedEventHandler onChanged = delegate(IPerformer p, PerformerStatus status, bool hanging)
                {
                    if (JobScheduler.IsFinal(status)) ended.Set();
                };
                performer.PerformerChanged += onChanged;
                performer.Start();
                ended.WaitOne(120000);
                performer.PerformerChanged -= onChanged;
            }
            return performer;
        }

        /// <summary>The data set of a DICOM file.</summary>
        internal static IDataObject ReadFile(string path)
        {
            string input = Path.GetFullPath(path);
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = Path.GetDirectoryName(input);
            file.LazyBulkData = false;
            IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
            file.ReadDataObject(input, meta, dataSet);
            return dataSet;
        }
    }
}
