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
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM normalized-service jobs (MPPS, storage commitment, print), each on the library's own SCU classes.
    ///   service mpps PEER STATUS FILE      the MPPS performer (PMSDICOMMppsPerformer) sends the MPPS attributes of the DICOM file
    ///                                      to the peer repository: N-CREATE for "IN PROGRESS" with the scheduled step attributes
    ///                                      sequence, else N-SET ("COMPLETED", "DISCONTINUED" end the step)
    ///   service mpps-scp PORT FOLDER       the MPPS SCP stand-in for one association (stubs/Services.Mpps)
    ///   service commit PEER FILE...        storage commitment (IStorageCommit on the peer's repository connection): N-ACTION for the SOP
    ///                                      instances of the files, then the N-EVENT-REPORT with the result on the same association
    ///   service commit-scp REPOSITORY FOLDER [N]   the SCP repository connection for one (or N) associations: answers N-ACTION storage commitment
    ///                                      and sends the N-EVENT-REPORT: committed are the instances kept as FOLDER/SOPINSTANCEUID.dcm
    ///                                      (as network scp keeps them) with their SOP class, the others fail with 0x0112 (0x0122: other class)
    ///   service session-scp REPOSITORY FOLDER  the SCP repository connection as the node of a transfer's service session: one
    ///                                      association after the other until one brought the service-session N-ACTION; keeps the
    ///                                      stored objects and the request as FOLDER/SOPINSTANCEUID.dcm
    ///   service session REPOSITORY INPARAMS-FILE   the service session of a transfer (DORLELIOServiceSessionPerformerDelegate) to
    ///                                      the native network repository: the transfer performer's in-params, the objects of the
    ///                                      selection (0x30012004) in the source (0x30012005) and below, then the N-ACTION
    ///                                      (DICOMServiceSessionSCU); prints the session's status (out 0x3001201C)
    ///   service print PRINTER FILE...      prints one grayscale page (DICOMPrintSCU) with one image box per DICOM image file: printer
    ///                                      status (N-GET), film session, presentation LUT, film box (N-CREATE), image boxes (N-SET),
    ///                                      print (N-ACTION), then the page is deleted (N-DELETE)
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
                case "commit":
                    return Commit(config, args, output);
                case "commit-scp":
                    return CommitScp(config, args, output);
                case "session-scp":
                    return SessionScp(config, args, output);
                case "session":
                    return Session(config, args, output);
                case "print":
                    return Print(config, args, output);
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
            IDataObject fileData = MediaJobs.ReadFile(args[4]);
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

        private const string StorageCommitSopClass = "1.2.840.10008.1.20.1", StorageCommitInstance = "1.2.840.10008.1.20.1.1";
        private const uint TransactionUidTag = 0x00081195u, ReferencedSopSequenceTag = 0x00081199u, FailedSopSequenceTag = 0x00081198u;
        private const uint ReferencedClassTag = 0x00081150u, ReferencedInstanceTag = 0x00081155u, FailureReasonTag = 0x00081197u;

        /// <summary>Asks the peer to commit the SOP instances of the files; prints the result and the committed and failed instances.</summary>
        private static int Commit(HostConfig config, List<string> args, TextWriter output)
        {
            config.Repository(args[2]);
            var request = new List<IDataObject>();
            for (int i = 3; i < args.Count; i++)
            {
                IDataObject image = MediaJobs.ReadFile(args[i]);
                IDataObjectModify item = DicomJobs.NewObject();
                DAIUtil.SetStringValue(item, ReferencedClassTag, DAIUtil.GetStringValue(image, 0x00080016u), 21);
                DAIUtil.SetStringValue(item, ReferencedInstanceTag, DAIUtil.GetStringValue(image, 0x00080018u), 21);
                request.Add(item);
            }
            var connection = Factory.CreateIDataRepository(args[2]).ConnectToRepository();
            try
            {
                int result;
                string transaction = Zentevik.EvvaVex.Private.Base.Utilities.DicomUIDGenerator.DicomUID;
                IDataObject report = ((IStorageCommit)connection).Commit(request.ToArray(), transaction, out result);
                output.WriteLine("commit result " + result + " transaction " + (report != null ? DAIUtil.GetStringValue(report, TransactionUidTag) : "-"));
                foreach (uint tag in new[] { ReferencedSopSequenceTag, FailedSopSequenceTag })
                    foreach (IDataObject item in DAIUtil.GetDataObjectArrayValue(report, tag) ?? new IDataObject[0])
                        output.WriteLine((tag == ReferencedSopSequenceTag ? "committed " : "failed ") + DAIUtil.GetStringValue(item, ReferencedInstanceTag) +
                            (item.HasAttribute(FailureReasonTag) ? " reason 0x" + DAIUtil.GetUInt16Value(item, FailureReasonTag).ToString("X4") : ""));
                return result == 2 ? 0 : 1;   // 2: all committed (event type 1), 1: some failed or no answer, 0: the answer comes later
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        /// <summary>The project's SCP side for one association on the repository's port, answering storage commitment requests.</summary>
        private static int CommitScp(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject scpConfig = config.Repository(args[2]);
            string folder = Path.GetFullPath(args[3]);
            NetworkJobs.KnowNodes(config, scpConfig);
            var repository = Factory.CreateIDataRepository(args[2]);
            var network = new TCPIPNetwork("127.0.0.1", int.Parse(DAIUtil.GetStringRepresentationOfValue(scpConfig, 0x30011029u)));
            output.WriteLine("listening");
            output.Flush();
            try
            {
                for (int association = 0; association < (args.Count > 4 ? int.Parse(args[4]) : 1); association++)
                {
                ((ISetTCPIPConnection)repository).TCPIPConnection = network.AcceptIncomingRequest();
                var connection = repository.ConnectToRepository();
                IDaemonCmd command;
                while ((command = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestCommand()) != null)
                {
                    if (command.CmdType == 0x0030)
                    {
                        command.Response = 0;   // C-ECHO
                        continue;
                    }
                    if (command.CmdType != 0x0130 || DAIUtil.GetStringValue(command.RequestCommand, 0x00000003u) != StorageCommitSopClass)
                    {
                        output.WriteLine("request 0x" + command.CmdType.ToString("X4") + " refused");
                        command.Response = 0x0211;   // unrecognized operation
                        continue;
                    }
                    IDataObject action = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestData();
                    var committed = new List<IDataObject>();
                    var failed = new List<IDataObject>();
                    foreach (IDataObject item in DAIUtil.GetDataObjectArrayValue(action, ReferencedSopSequenceTag) ?? new IDataObject[0])
                    {
                        string instance = DAIUtil.GetStringValue(item, ReferencedInstanceTag);
                        string path = Path.Combine(folder, instance + ".dcm");
                        IDataObjectModify answer = DicomJobs.NewObject();
                        DAIUtil.SetStringValue(answer, ReferencedClassTag, DAIUtil.GetStringValue(item, ReferencedClassTag), 21);
                        DAIUtil.SetStringValue(answer, ReferencedInstanceTag, instance, 21);
                        ushort reason = !File.Exists(path) ? (ushort)0x0112 : DAIUtil.GetStringValue(MediaJobs.ReadFile(path), 0x00080016u) != DAIUtil.GetStringValue(item, ReferencedClassTag) ? (ushort)0x0122 : (ushort)0;
                        if (reason != 0) DAIUtil.SetUInt16Value(answer, FailureReasonTag, reason);
                        (reason == 0 ? committed : failed).Add(answer);
                    }
                    command.Response = 0;
                    IDataObjectModify report = DicomJobs.NewObject();
                    DAIUtil.SetStringValue(report, TransactionUidTag, DAIUtil.GetStringValue(action, TransactionUidTag), 21);
                    if (committed.Count > 0) report.SetDataObject(ReferencedSopSequenceTag, 20, Zentevik.EvvaVex.Private.TypeCode.VR_Code.SQ, committed.ToArray());
                    if (failed.Count > 0) report.SetDataObject(FailedSopSequenceTag, 20, Zentevik.EvvaVex.Private.TypeCode.VR_Code.SQ, failed.ToArray());
                    ((IEventReport)connection).SendEventReportRequest(
                        StorageCommitSopClass, StorageCommitInstance, failed.Count == 0 ? 1 : 2, report);
                    output.WriteLine("commitment: " + committed.Count + " committed, " + failed.Count + " failed");
                }
                connection.CloseRepositoryConnection();
                }
                return 0;
            }
            finally
            {
                network.CloseListener();
            }
        }

        private const string ServiceSessionSopClass = "1.3.46.670589.2.1.1.1";

        /// <summary>
        /// The project's SCP side as a service node (print, reconstruction) on the repository's port: the transfer stores its
        /// images on one association and asks for the service on the next (N-ACTION, action type 1, of the service-session
        /// SOP class); the request is kept as a DICOM object of that class and the action's instance.
        /// </summary>
        private static int SessionScp(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject scpConfig = config.Repository(args[2]);
            string folder = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(folder);
            NetworkJobs.KnowNodes(config, scpConfig);
            var network = new TCPIPNetwork("127.0.0.1", int.Parse(DAIUtil.GetStringRepresentationOfValue(scpConfig, 0x30011029u)));
            output.WriteLine("listening");
            output.Flush();
            try
            {
                for (bool served = false; !served; )
                {
                    var repository = Factory.CreateIDataRepository(args[2]);
                    ((ISetTCPIPConnection)repository).TCPIPConnection = network.AcceptIncomingRequest();
                    var connection = repository.ConnectToRepository();
                    IDaemonCmd command;
                    while ((command = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestCommand()) != null)
                    {
                        int parent, control;
                        if (command.CmdType == 0x0001)
                        {
                            IDataObject image = ((IDataSourceConnection)connection).PullObject(out parent, out control);
                            NetworkJobs.WriteFile(image, Path.Combine(folder, DAIUtil.GetStringValue(image, 0x00080018u) + ".dcm"));
                            output.WriteLine("stored " + DAIUtil.GetStringValue(image, 0x00080018u));
                        }
                        else if (command.CmdType == 0x0130 && DAIUtil.GetStringValue(command.RequestCommand, 0x00000003u) == ServiceSessionSopClass)
                        {
                            IDataObject request = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestData();
                            string instance = DAIUtil.GetStringValue(command.RequestCommand, 0x00001001u);
                            DAIUtil.SetStringValue(request, 0x00080016u, ServiceSessionSopClass, 21);
                            DAIUtil.SetStringValue(request, 0x00080018u, instance, 21);
                            NetworkJobs.WriteFile(request, Path.Combine(folder, instance + ".dcm"));
                            output.WriteLine("service session " + instance);
                            served = true;
                        }
                        else if (command.CmdType != 0x0030)
                        {
                            output.WriteLine("request 0x" + command.CmdType.ToString("X4") + " refused");
                            command.Response = 0x0211;   // unrecognized operation
                            continue;
                        }
                        command.Response = 0;
                    }
                    connection.CloseRepositoryConnection();
                }
                return 0;
            }
            finally
            {
                network.CloseListener();
            }
        }

        /// <summary>
        /// The transfer's part for its service session delegate (TransferPerformerDelegate) on a native network repository's
        /// SCU connection, which a transfer does not take as its target: the delegate is made for the transfer performer with
        /// the in-params and its source, is handed each selected object and those below it, and sends the session at the end.
        /// </summary>
        private static int Session(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject inParams = HostConfig.LoadDataObject(args[3]);
            IPerformer performer = new PerformerFactory().CreatePerformerOfType("Transfer");
            performer.SetStartValues(inParams, 0, PerformerRunMode.Normal);
            string sourceName = DAIUtil.GetStringValue(inParams, 0x30012005u);
            config.Repository(sourceName);
            config.Repository(args[2]);
            IDataRepositoryConnection source = Factory.CreateIDataRepository(sourceName).ConnectToRepository();
            IDataRepositoryConnection target = Factory.CreateIDataRepository(args[2]).ConnectToRepository();
            try
            {
                var session = DORLELIOServiceSessionPerformerDelegate.CreateDelegatefor(performer, source, target);
                if (session == null) throw new ArgumentException("the in-params ask for no service (0x30017001)");
                session.InitializeSteps();
                foreach (string roid in DAIUtil.GetDataROIDArrayValue(inParams, 0x30012004u))
                    ProcessBelow(session, ((IDataAccess)source).AccessObject(roid));
                short status = DAIUtil.GetInt16Value(session.FinalizeTransfer(), 0x3001201Cu);
                output.WriteLine("out 0x3001201C = " + status);
                return status == 0 ? 0 : 1;
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.FailException e)
            {
                output.WriteLine("failure: " + e.Message);
                return 1;
            }
            finally
            {
                target.CloseRepositoryConnection();
                source.CloseRepositoryConnection();
            }
        }

        private static void ProcessBelow(DORLELIOServiceSessionPerformerDelegate session, IDataObject dataObject)
        {
            session.ProcessDataObject(dataObject);
            System.Collections.IList children = ((IHierarchicalDataObject)dataObject).Children;
            for (int i = 0; children != null && i < children.Count; i++)
                ProcessBelow(session, (IDataObject)children[i]);
        }

        private const uint NumberOfCopiesKey = 0x91011010u, PrintPriorityKey = 0x91011030u, FilmSizeIdKey = 0x91011110u, ImageDisplayFormatKey = 0x91011140u;
        private const uint PolarityKey = 0x910111D0u, PixelDataKey = 0x910112A0u, ImageBoxPositionKey = 0x910112C0u;
        private const uint PhotometricInterpretationKey = 0x91011220u;
        /// <summary>Image pixel module tags and the page keys the print SCU reads them from.</summary>
        private static readonly uint[,] pixelModuleKeys =
        {
            { 0x00280002u, 0x91011210u }, { 0x00280010u, 0x91011230u }, { 0x00280011u, 0x91011240u }, { 0x00280100u, 0x91011260u },
            { 0x00280101u, 0x91011270u }, { 0x00280102u, 0x91011280u }, { 0x00280103u, 0x91011290u },
        };

        /// <summary>
        /// A page of one film box in a one-row standard format, its image boxes taken from the image files; the association
        /// configuration is composed from this node and the printer (grayscale print and presentation LUT SOP classes).
        /// </summary>
        private static int Print(HostConfig config, List<string> args, TextWriter output)
        {
            var compose = (Zentevik.EvvaVex.Private.Interfaces.Config.Setting.IComposeConfigSettings)Factory.CreateInstance("IComposeConfigSettings");
            compose.Init(DAIDictionaryUtil.ConfigDictionary);
            IDataObject printer = compose.ComposeDICOMNetworkSCURepositories(config.Repository("System"), config.Repository(args[2]),
                new[] { "1.2.840.10008.5.1.1.9", "1.2.840.10008.5.1.1.23" });
            var page = NewNode("PrintPage");
            page.SetInt32(NumberOfCopiesKey, 6, -1, new[] { 1 });
            page.SetString(PrintPriorityKey, 0, 0, new[] { "MED" });
            var filmBox = NewNode("PrintFilmBox");
            filmBox.SetString(ImageDisplayFormatKey, 0, 0, new[] { "STANDARD\\" + (args.Count - 3) + ",1" });
            filmBox.SetString(FilmSizeIdKey, 0, 0, new[] { "8INX10IN" });
            page.AddChild(filmBox);
            for (int i = 3; i < args.Count; i++)
            {
                IDataObject image = MediaJobs.ReadFile(args[i]);
                var box = NewNode("PrintImageBox");
                DAIUtil.SetUInt16Value(box, ImageBoxPositionKey, (ushort)(i - 2));
                box.SetString(PolarityKey, 0, 0, new[] { "NORMAL" });
                box.SetString(PhotometricInterpretationKey, 0, 0, new[] { DAIUtil.GetStringValue(image, 0x00280004u) });
                for (int k = 0; k < pixelModuleKeys.GetLength(0); k++)
                    DAIUtil.SetUInt16Value(box, pixelModuleKeys[k, 1], DAIUtil.GetUInt16Value(image, pixelModuleKeys[k, 0]));
                DAIUtil.SetBulkDataValue(box, PixelDataKey, DAIUtil.GetBulkDataValue(image, 0x7FE00010u), DAIUtil.GetDicomValueRepresentation(image, 0x7FE00010u));
                filmBox.AddChild(box);
            }
            var scu = new DICOMPrintSCU();
            scu.Initialize(printer, DAIDictionaryUtil.DICOMDictionary, true, "IDENTITY");
            scu.Page = page;
            try
            {
                scu.Associate();
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.FailException e)
            {
                output.WriteLine("association refused: error 0x" + e.ErrorCode.ToString("X4") + " sub-error 0x" + e.SubErrorCode.ToString("X4"));
                return 1;
            }
            bool ready = scu.ReportPrinterStatus();
            output.WriteLine("printer status " + scu.PrinterStatus + (scu.PrinterStatusInfo != null ? " " + scu.PrinterStatusInfo : ""));
            if (ready)
            {
                scu.CreateAndPrintPage();
                scu.DeletePageAfterPrint();
                output.WriteLine("printed " + (args.Count - 3) + " image(s)");
            }
            scu.Release();
            return ready ? 0 : 1;
        }

        private static HierarchicalDataObject NewNode(string type)
        {
            var node = new HierarchicalDataObject();
            node.Init(type, DAIDictionaryUtil.PIMDictionary);
            return node;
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
    }
}
