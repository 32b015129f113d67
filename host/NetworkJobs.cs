using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Repository.Query;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM network SCU jobs, on the library's network connection and DIMSE service classes. A peer is a
    /// repository of the config (called AE title 0x30011028, port 0x30011029, host 0x30011030); this node is the
    /// config's "System" repository (AE title 0x30011028, implementation class UID and version 0x00020012/13).
    ///   network echo PEER               C-ECHO, prints the status
    ///   network store PEER FILE...      C-STORE of each DICOM file
    ///   network find PEER LEVEL TAG=VALUE...   C-FIND through the peer's network repository (ConnectToRepository,
    ///                                   query expression, Evaluate) at PATIENT, STUDY, SERIES or IMAGE level, the levels
    ///                                   above queried first; prints each result's attributes
    ///   network scp REPOSITORY [FOLDER] the SCP repository connection for one association on the repository's port: answers
    ///                                   C-ECHO, keeps each C-STORE object as a DICOM file in FOLDER, answers C-FIND with
    ///                                   the kept objects whose keys match
    ///   network move PEER ROID DESTINATION-AE   C-MOVE through the peer's network repository
    ///   network retrieve PEER FOLDER ROID...   C-MOVE of each object to this node, received by the network repository's own
    ///                                   store SCP on the port of the peer's callback repository; kept in FOLDER
    ///   network echo-scp PORT           the SCP side for one association on 127.0.0.1:PORT: answers its C-ECHO requests
    /// </summary>
    public static class NetworkJobs
    {
        private const uint AETitleTag = 0x30011028u, PortTag = 0x30011029u, HostTag = 0x30011030u;
        private const uint ApplicationContextTag = 0x30011025u, ImplementationClassUIDTag = 0x00020012u, ImplementationVersionTag = 0x00020013u;
        private const string VerificationSopClass = "1.2.840.10008.1.1";

        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("network needs an action and a peer");
            if (args[1] == "echo-scp") return EchoScp(int.Parse(args[2]), output);
            if (args[1] == "find") return Find(config, args, output);
            if (args[1] == "scp") return Scp(config, args, output);
            if (args[1] == "move") return Move(config, args, output);
            if (args[1] == "retrieve") return Retrieve(config, args, output);
            IDataObject peer = config.Repository(args[2]);
            if (args[1] == "echo")
            {
                DICOMNetworkConnection connection = Associate(peer, new[] { VerificationSopClass });
                var echo = new DICOMEchoSCU();
                echo.Connection = connection;
                echo.Dictionary = DAIDictionaryUtil.DICOMDictionary;
                uint status;
                string text;
                bool verified = echo.VerifyUsability(out status, out text);
                connection.Release();
                output.WriteLine("echo " + (verified ? "verified" : "failed") + " status " + status + " " + text);
                return verified ? 0 : 1;
            }
            if (args[1] == "store")
            {
                var dataSets = new List<IDataObject>();
                var sopClasses = new List<string>();
                for (int i = 3; i < args.Count; i++)
                {
                    string input = Path.GetFullPath(args[i]);
                    var file = new DICOMFileConnection();
                    file.DICOMHomeDir = Path.GetDirectoryName(input);
                    file.LazyBulkData = false;
                    IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
                    file.ReadDataObject(input, meta, dataSet);
                    dataSets.Add(dataSet);
                    string sop = DAIUtil.GetStringValue(dataSet, 0x00080016u);
                    if (!sopClasses.Contains(sop)) sopClasses.Add(sop);
                }
                DICOMNetworkConnection connection = Associate(peer, sopClasses.ToArray());
                // The store SCU keeps the status of each response in the connection's session table (DICOMResponseMemory:
                // null for success, else a DICOMResponse).
                connection.SessionID = Guid.NewGuid().ToString("N");
                var store = new DICOMStoreSCU();
                store.Connection = connection;
                store.Dictionary = DAIDictionaryUtil.DICOMDictionary;
                int failed = 0, kept = 0;
                foreach (IDataObject dataSet in dataSets)
                {
                    store.WriteDataObject(dataSet);
                    object memory = null;
                    Dictionary<int, object> table = SessionStore.Instance[connection.SessionID];
                    if (table != null) table.TryGetValue(SessionTableEntries.DICOMResponseMemory, out memory);
                    var responses = (ArrayList)memory;
                    // A response without the affected SOP instance UID is not kept: taken as success.
                    var response = responses != null && responses.Count > kept ? (DICOMResponse)responses[responses.Count - 1] : null;
                    kept = responses == null ? 0 : responses.Count;
                    int status = response == null ? 0 : response.ResponseStatus;
                    // A warning (0xBxxx) still stores the object; any other status but success is a failure.
                    bool stored = status == 0 || (status & 0xF000) == 0xB000;
                    if (!stored) failed++;
                    output.WriteLine((stored ? "stored " : "not stored ") + DAIUtil.GetStringValue(dataSet, 0x00080018u) + (status != 0 ? " status 0x" + status.ToString("X4") : ""));
                }
                connection.Release();
                SessionStore.Instance.RemoveSessionTable(connection.SessionID);
                return failed == 0 ? 0 : 1;
            }
            throw new ArgumentException("unknown network action " + args[1]);
        }

        private const int CStore = 0x0001, CFind = 0x0020, Pending = 0xFF00, Success = 0x0000;

        private static int Scp(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject scpConfig = config.Repository(args[2]);
            string folder = args.Count > 3 ? Path.GetFullPath(args[3]) : Path.Combine(Path.GetTempPath(), "scp-received");
            Directory.CreateDirectory(folder);
            KnowNodes(config, scpConfig);
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
            var network = new TCPIPNetwork("127.0.0.1", int.Parse(DAIUtil.GetStringRepresentationOfValue(scpConfig, PortTag)));
            output.WriteLine("listening");
            output.Flush();
            try
            {
                ((ISetTCPIPConnection)repository).TCPIPConnection = network.AcceptIncomingRequest();
                IDataRepositoryConnection connection = repository.ConnectToRepository();
                while (true)
                {
                    IDaemonCmd command = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestCommand();
                    if (command == null) break;   // the peer released the association
                    int parent, control;
                    if (command.CmdType == CStore)
                    {
                        IDataObject dataSet = ((IDataSourceConnection)connection).PullObject(out parent, out control);
                        WriteFile(dataSet, Path.Combine(folder, DAIUtil.GetStringValue(dataSet, 0x00080018u) + ".dcm"));
                        output.WriteLine("stored " + DAIUtil.GetStringValue(dataSet, 0x00080018u));
                    }
                    else if (command.CmdType == CFind)
                    {
                        IDataObject query = ((IDataSourceConnection)connection).PullObject(out parent, out control);
                        int matches = 0;
                        var answered = new HashSet<string>();   // one match per entity of the level (PS3.4 C.2.2), not per file
                        foreach (IDataObject candidate in Stored(folder))
                            if (Matches(query, candidate))
                            {
                                IDataObject answer = Answer(query, candidate);
                                if (!answered.Add(string.Join("\\", Array.ConvertAll(answer.AttributeTags, tag => DAIUtil.GetStringRepresentationOfValue(answer, tag))))) continue;
                                ((IDICOMFindResult)connection).SendFindMatch(answer, Pending);
                                matches++;
                            }
                        output.WriteLine("find " + query.Type + ": " + matches + " match(es)");
                    }
                    else
                    {
                        output.WriteLine("request 0x" + command.CmdType.ToString("X4"));
                    }
                    command.Response = Success;
                }
                connection.CloseRepositoryConnection();
                return 0;
            }
            finally
            {
                network.CloseListener();
            }
        }

        /// <summary>The configuration access layer knows the nodes by AE title: the listener first, then the peers.</summary>
        internal static void KnowNodes(HostConfig config, IDataObject scpConfig)
        {
            var nodes = ConfigurationAccessLayer.Instance.DICOMNetworkRepositories;
            // Under the lock its readers take: two listeners of one process (a test's) must not interleave their lists.
            lock (nodes)
            {
                nodes.Clear();
                nodes.Add(scpConfig);
                foreach (KeyValuePair<string, IDataObject> node in config.Repositories)
                    if (node.Value != scpConfig && node.Key != "System" && node.Value.HasAttribute(AETitleTag)) nodes.Add(node.Value);
            }
        }

        /// <summary>
        /// Starts the DICOM listener daemons as the platform does (PMSDICOMSCPPerformer: a connection accepter per daemon,
        /// an SCP performer per association) for the daemon definitions named, and stops them when standard input ends
        /// or after the seconds given. With --no-nodes the configuration knows no node but this one, so every caller is
        /// an unconfigured one (attack throttling).
        /// </summary>
        public static int Listen(HostConfig config, List<string> args, TextWriter output)
        {
            bool noNodes = args.Remove("--no-nodes");
            IDataObject daemon = config.Repository(args[1]);
            IDataObject scpConfig = config.Repository(DAIUtil.GetStringValue(daemon, 0x30011086u));
            KnowNodes(config, scpConfig);
            if (noNodes)
            {
                ConfigurationAccessLayer.Instance.DICOMNetworkRepositories.Clear();
                ConfigurationAccessLayer.Instance.DICOMNetworkRepositories.Add(scpConfig);
            }
            ConfigurationAccessLayer.Instance.LocalDICOMNetworkRepository = scpConfig;
            ConfigurationAccessLayer.Instance.DICOMSCPPerformers.Clear();
            ConfigurationAccessLayer.Instance.DICOMSCPPerformers.Add(daemon);
            // The daemon only logs a port it cannot listen on (another program's): the job fails then, before it starts.
            new TCPIPNetwork(DAIUtil.GetStringValue(scpConfig, HostTag), int.Parse(DAIUtil.GetStringRepresentationOfValue(scpConfig, PortTag))).CloseListener();
            var daemons = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer.PMSDICOMSCPPerformer(true, null);
            output.WriteLine("listening");
            output.Flush();
            if (args.Count > 2) System.Threading.Thread.Sleep(int.Parse(args[2]) * 1000);
            else while (Console.In.ReadLine() != null) { }
            daemons.StopDaemons();
            output.WriteLine("stopped");
            return 0;
        }

        /// <summary>The data sets of the DICOM files kept in the folder.</summary>
        private static IEnumerable<IDataObject> Stored(string folder)
        {
            foreach (string path in Directory.GetFiles(folder, "*.dcm"))
            {
                var file = new DICOMFileConnection();
                file.DICOMHomeDir = folder;
                IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
                file.ReadDataObject(path, meta, dataSet);
                yield return dataSet;
            }
        }

        /// <summary>A candidate matches when each key of the query with a value (other than the level) has that value, '*' matching any rest.</summary>
        private static bool Matches(IDataObject query, IDataObject candidate)
        {
            foreach (uint tag in query.AttributeTags)
            {
                string key = DAIUtil.GetStringRepresentationOfValue(query, tag);
                if (tag == 0x00080052u || string.IsNullOrEmpty(key) || key == "*") continue;
                string value = DAIUtil.GetStringRepresentationOfValue(candidate, tag) ?? "";
                bool match = key.EndsWith("*") ? value.StartsWith(key.TrimEnd('*'), StringComparison.Ordinal) : value == key;
                if (!match) return false;
            }
            return true;
        }

        /// <summary>The query's keys with the candidate's values.</summary>
        private static IDataObject Answer(IDataObject query, IDataObject candidate)
        {
            IDataObjectModify answer = DicomJobs.NewObject();
            foreach (uint tag in query.AttributeTags)
            {
                string value = tag == 0x00080052u ? DAIUtil.GetStringValue(query, tag) : DAIUtil.GetStringRepresentationOfValue(candidate, tag);
                DAIUtil.SetStringValue(answer, tag, value);
            }
            return answer;
        }

        internal static void WriteFile(IDataObject dataSet, string path)
        {
            IDataObjectModify meta = DicomJobs.NewObject();
            DAIUtil.SetStringValue(meta, 0x00020010u, "1.2.840.10008.1.2.1");
            DAIUtil.SetStringValue(meta, 0x00020002u, DAIUtil.GetStringValue(dataSet, 0x00080016u));
            DAIUtil.SetStringValue(meta, 0x00020003u, DAIUtil.GetStringValue(dataSet, 0x00080018u));
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = Path.GetDirectoryName(path);
            file.WriteDataObject(path, meta, dataSet as IDataObjectModify ?? (IDataObjectModify)DataItemsFactoryUtil.CopyDataObject(dataSet, DAIDictionaryUtil.DICOMDictionary, "DICOM"));
        }

        /// <summary>C-MOVE of the object of a ROID (as find prints it) to a destination AE title, through the peer's network repository.</summary>
        private static int Move(HostConfig config, List<string> args, TextWriter output)
        {
            config.Repository(args[2]);
            IDataRepositoryConnection connection = Factory.CreateIDataRepository(args[2]).ConnectToRepository();
            try
            {
                IString destination = new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.StringAttributeValue(args[4]);
                bool moved = ((IDICOMMove)connection).Move(args[3], destination);
                output.WriteLine("moved " + moved);
                return moved ? 0 : 1;
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        private static readonly string[] Levels = { "PATIENT", "STUDY", "SERIES", "IMAGE" };
        private static readonly List<string> TextVRs = new List<string> { "AE", "CS", "LO", "LT", "PN", "SH", "ST", "UT" };

        /// <summary>
        /// C-MOVE of each object (an IMAGE ROID as find prints it) to this node: the peer's network repository moves it to the
        /// callback repository its config names (0x3001105A) and receives it there on its own store SCP
        /// (DICOMMoveSCUStoreSCPController); each object is kept as a DICOM file in FOLDER.
        /// </summary>
        private static int Retrieve(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject peer = config.Repository(args[2]);
            KnowNodes(config, config.Repository(DAIUtil.GetStringValue(peer, 0x3001105Au)));
            string folder = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(folder);
            IDataRepositoryConnection connection = Factory.CreateIDataRepository(args[2]).ConnectToRepository();
            try
            {
                for (int i = 4; i < args.Count; i++)
                {
                    IDataObject received = ((IDataAccess)connection).AccessObject("<ref>" + args[i]);
                    string uid = DAIUtil.GetStringValue(received, 0x00080018u);
                    WriteFile(received, Path.Combine(folder, uid + ".dcm"));
                    output.WriteLine("retrieved " + uid);
                }
                return 0;
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        private static int Find(HostConfig config, List<string> args, TextWriter output)
        {
            config.Repository(args[2]);
            if (Array.IndexOf(Levels, args[3]) < 0 && args[3] != "FindWorklist")
                throw new ArgumentException("unknown query level " + args[3] + " (PATIENT, STUDY, SERIES, IMAGE or FindWorklist)");
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            try
            {
                IDataQueryExpressionFactory factory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
                IDataQueryExpression expression = null;
                for (int i = 4; i < args.Count; i++)
                {
                    int eq = args[i].IndexOf('=');
                    uint tag = HostConfig.ParseTag(args[i].Substring(0, eq), 0);
                    string value = args[i].Substring(eq + 1);
                    // Text keys match with wildcards; other keys (UI, DA, IS ...) match by value.
                    IDataQueryExpression match = TextVRs.Contains(StandardDataDictionary.Instance.Find(tag).VR) ? factory.Matches(tag, value)
                        : factory.Equals(tag, new Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject.DICOMStringAttributeValue { Value = value });
                    expression = expression == null ? match : factory.And(expression, match);
                }
                var query = new DataQuery(args[3], expression ?? factory.AlwaysTrue());
                IList results = ((IDataQueryEvaluate)connection).Evaluate(query);
                // The query starts at the top level of the peer's root model (PATIENT, or STUDY in the study root model);
                // each level below is queried per result of the level above, restricted to it.
                int level = Array.IndexOf(Levels, args[3]);
                while (level >= 0 && results.Count > 0 && Array.IndexOf(Levels, ((IDataObject)results[0]).Type) < level)
                {
                    var below = new ArrayList();
                    foreach (IDataObject parent in results)
                        below.AddRange(((IDataQueryEvaluate)connection).EvaluateRestrictedDomain(query, new ArrayList { parent }));
                    results = below;
                }
                if (level >= 0 && results.Count > 0 && ((IDataObject)results[0]).Type != args[3])
                    throw new ArgumentException("the peer's query model starts below the " + args[3] + " level");
                output.WriteLine("found " + results.Count);
                foreach (IDataObject result in results)
                {
                    IPersistentDataObject persistent = result as IPersistentDataObject;
                    output.WriteLine("result " + result.Type + (persistent != null ? " " + persistent.ROID : ""));
                    PrintAttributes(result, "  ", output);
                }
                return 0;
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        /// <summary>Prints each attribute's value; a sequence's items below it, indented.</summary>
        private static void PrintAttributes(IDataObject dataObject, string indent, TextWriter output)
        {
            foreach (uint tag in dataObject.AttributeTags)
            {
                IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, tag);
                output.WriteLine(indent + "0x" + tag.ToString("X8") + " " + (items != null ? items.Length + " item(s)" : DAIUtil.GetStringRepresentationOfValue(dataObject, tag)));
                foreach (IDataObject item in items ?? new IDataObject[0]) PrintAttributes(item, indent + "  ", output);
            }
        }

        /// <summary>Accepts one association for this node's AE title, with the verification SOP class, and answers each C-ECHO request on it until the peer releases.</summary>
        private static int EchoScp(int port, TextWriter output)
        {
            IDataObject local = ConfigurationAccessLayer.Instance.LocalSystem;
            var network = new TCPIPNetwork("127.0.0.1", port);
            output.WriteLine("listening on " + port);
            output.Flush();
            try
            {
                var connection = new DICOMNetworkConnection();
                connection.Init();
                IDICOMAssociateDescriptor request = connection.WaitForAssociate(network.AcceptIncomingRequest(), 30);
                if (request.CalledAETitle != DAIUtil.GetStringValue(local, AETitleTag))
                {
                    // As the SCP: rejected permanent, by the service user, called AE title not recognized.
                    connection.RejectAssociate(1, 1, 7);
                    output.WriteLine("association to " + request.CalledAETitle + " rejected: called AE title not recognized");
                    return 1;
                }
                var accepted = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMAssociateDescriptor();
                accepted.CalledAETitle = DAIUtil.GetStringValue(local, AETitleTag);
                accepted.CallingAETitle = request.CallingAETitle;
                accepted.ImplementationClassUID = DAIUtil.GetStringValue(local, ImplementationClassUIDTag);
                accepted.ImplementationVersionName = DAIUtil.GetStringValue(local, ImplementationVersionTag);
                accepted.MaxDataPDULength = 16384;
                accepted.PresentationContexts = new IPresentationContext[] { new PresentationContext(VerificationSopClass, new[] { "1.2.840.10008.1.2.1", "1.2.840.10008.1.2" }, 1) };
                if (!connection.FinishAssociate(accepted))
                {
                    output.WriteLine("association from " + request.CallingAETitle + " not accepted");
                    return 1;
                }
                int answered = 0;
                while (true)
                {
                    IDataObjectModify command = DicomJobs.NewObject();
                    try
                    {
                        connection.ReadDataObject(command);
                    }
                    catch (Exception)
                    {
                        break;   // the peer released the association or closed the connection
                    }
                    var echo = new DICOMEchoSCP();
                    echo.Connection = connection;
                    echo.Dictionary = DAIDictionaryUtil.DICOMDictionary;
                    echo.RequestCommand = command;
                    if (!echo.IsValidRequest(command)) break;
                    echo.OnRequestCompleted(0);
                    answered++;
                }
                output.WriteLine("answered " + answered + " C-ECHO request(s) from " + request.CallingAETitle);
                return answered > 0 ? 0 : 1;
            }
            finally
            {
                network.CloseListener();
            }
        }

        /// <summary>Associates with the peer, one presentation context per SOP class (explicit and implicit little endian).</summary>
        private static DICOMNetworkConnection Associate(IDataObject peer, string[] sopClasses)
        {
            IDataObject local = ConfigurationAccessLayer.Instance.LocalSystem;
            var descriptor = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMAssociateDescriptor();
            descriptor.CalledAETitle = DAIUtil.GetStringValue(peer, AETitleTag);
            descriptor.CallingAETitle = DAIUtil.GetStringValue(local, AETitleTag);
            descriptor.TCPIPAddressURL = DAIUtil.GetStringValue(peer, HostTag) + "#" + DAIUtil.GetStringValue(peer, PortTag);
            descriptor.ApplicationContextName = DAIUtil.GetStringValue(local, ApplicationContextTag) ?? "1.2.840.10008.3.1.1.1";
            descriptor.ImplementationClassUID = DAIUtil.GetStringValue(local, ImplementationClassUIDTag);
            descriptor.ImplementationVersionName = DAIUtil.GetStringValue(local, ImplementationVersionTag);
            var contexts = new IPresentationContext[sopClasses.Length];
            for (int i = 0; i < sopClasses.Length; i++)
                contexts[i] = new PresentationContext(sopClasses[i], new[] { "1.2.840.10008.1.2.1", "1.2.840.10008.1.2" }, 2 * i + 1);
            descriptor.PresentationContexts = contexts;
            var connection = new DICOMNetworkConnection();
            connection.Init();
            if (!connection.Associate(descriptor))
                throw new IOException("Association with " + descriptor.CalledAETitle + " at " + descriptor.TCPIPAddressURL + " was not accepted");
            return connection;
        }
    }
}
