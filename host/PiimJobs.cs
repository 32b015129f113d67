using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Base.Repository.Query;

namespace ConnectivityHost
{
    /// <summary>
    /// The PIIM jobs: the platform's view of a DICOM node as normalized objects. The platform creates the PIIM
    /// repository in the repository's platform-level broker context (its context 0x30011004 with "DORLELIO_" in
    /// front, e.g. DORLELIO_DICOM_SCU → PMSDICOMNetworkDataRepository), initialises it with the repository's data
    /// object and connects; the PIIM repository makes the native (DICOM) repository below it.
    ///   piim query REPOSITORY            list the Patient / Study / Series / Image objects below the root, with their ROIDs
    ///   piim retrieve REPOSITORY ROID    read the object (a retrieve of its composite) and print it normalized
    ///   piim transform REPOSITORY ROID OUTDIR   read the object as retrieve does, transform it to DICOM (IPIIMToDICOMTransform), write it
    ///   piim export SOURCE TARGET [ROID] store the objects below the source's root (those of ROID) level by level in the target
    ///   piim delete REPOSITORY ROID      delete the object (PMSDICOMDeleteController of a PIIM connection that deletes)
    ///   piim mpps REPOSITORY create|set FILE   an MPPS N-CREATE / N-SET through the PIIM MPPS controllers
    ///   piim worklist REPOSITORY [TAG=VALUE...]   a FindWorklist query through the PIIM worklist query controller
    ///   piim scp SCP-REPOSITORY TARGET   the PIIM SCP for one association (C-STORE imported, C-FIND and C-MOVE answered from TARGET)
    /// </summary>
    public static class PiimJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("piim needs an action and a repository");
            if (args[1] == "scp") return Scp(config, args, output);
            KnowNodes(config, args[2]);
            // A delete or transform works on a medium: its DICOM file access level on the repository's home, as in piim-media.
            string home = DAIUtil.GetStringValue(config.Repository(args[2]), DAI.RepositoryPath);
            if ((args[1] == "delete" || args[1] == "transform") && home != null) Wall.Set("DICOMFileAccessLevelBundle", "dicomHomeDir", home);
            IDataRepository repository = Open(config, args[2]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            try
            {
                switch (args[1])
                {
                    case "query":
                        List(connection.Root, "", output);
                        return 0;
                    case "retrieve":
                    {
                        // The read/import controller reads the composite object through the native level and
                        // presents it normalized: the object, its attributes, and the objects below it (frames).
                        IPersistentDataObject found = ((IDataAccess)connection).AccessObject(args[3]);
                        found.Load();
                        Print(found, "", output);
                        return 0;
                    }
                    case "transform":
                    {
                        // The object, read as retrieve reads it, through the platform's PIIM to DICOM transform (its
                        // attribute converter and presentation-state utilities); each result written through
                        // DICOMFileConnection as OUTDIR/SOPINSTANCEUID.dcm (explicit little endian).
                        IPersistentDataObject found = ((IDataAccess)connection).AccessObject(args[3]);
                        found.Load();
                        var transform = (IPIIMToDICOMTransform)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IPIIMToDICOMTransform");
                        var file = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMFileConnection();
                        file.DICOMHomeDir = Directory.CreateDirectory(args[4]).FullName;
                        foreach (IDataObject result in transform.Transform(found, null, default(PIIM2DICOMProcessingMode)))
                        {
                            IDataObjectModify meta = DicomJobs.NewObject();
                            DAIUtil.SetStringValue(meta, 0x00020002u, DAIUtil.GetStringValue(result, 0x00080016u));
                            DAIUtil.SetStringValue(meta, 0x00020003u, DAIUtil.GetStringValue(result, 0x00080018u));
                            DAIUtil.SetStringValue(meta, 0x00020010u, "1.2.840.10008.1.2.1");
                            string target = Path.Combine(file.DICOMHomeDir, DAIUtil.GetStringValue(result, 0x00080018u) + ".dcm");
                            // The file writer takes DICOM attributes: the result (a generic data object) copied into a DICOM one.
                            var dicom = new Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject.DICOMDataObject();
                            dicom.InitFrom(result);
                            file.WriteDataObject(target, meta, dicom);
                            output.WriteLine("written " + target + " " + result.Type);
                        }
                        return 0;
                    }
                    case "export":
                    {
                        // The objects below the source's root (those of the ROID and the levels above them, or all)
                        // are stored level by level in the target; its write/export controller makes a composite
                        // object of each leaf and stores it in the native (DICOM) repository below.
                        IDataRepositoryConnection target = Open(config, args[3]).ConnectToRepository();
                        try
                        {
                            int exported = Export(connection.Root, null, (IDataStore)target, args.Count > 4 ? args[4] : null, output);
                            output.WriteLine("exported " + exported);
                            return exported > 0 ? 0 : 1;
                        }
                        finally
                        {
                            target.CloseRepositoryConnection();
                        }
                    }
                    case "delete":
                    {
                        // The object of the ROID is deleted through the connection's delete controller.
                        IDataDelete delete = connection as IDataDelete;
                        if (delete == null)
                        {
                            output.WriteLine("the PIIM connection of " + args[2] + " deletes nothing");
                            return 1;
                        }
                        delete.DeleteObject(((IDataAccess)connection).AccessObject(args[3]));
                        // The medium is rewritten (DICOMDIR) when the connection closes; a new connection shows
                        // whether the object is really gone (the media level only warns of a file it cannot find).
                        connection.CloseRepositoryConnection();
                        connection = repository.ConnectToRepository();
                        bool gone = false;
                        try { ((IDataAccess)connection).AccessObject(args[3]).Load(); }
                        catch (Exception) { gone = true; }
                        output.WriteLine((gone ? "deleted " : "not deleted, still present: ") + args[3]);
                        return gone ? 0 : 1;
                    }
                    case "mpps":
                    {
                        // An MPPS (the data set of a DICOM file) created or set through the PIIM MPPS controllers.
                        string input = Path.GetFullPath(args[4]);
                        var file = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMFileConnection();
                        file.DICOMHomeDir = Path.GetDirectoryName(input);
                        IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
                        file.ReadDataObject(input, meta, dataSet);
                        ushort status;
                        if (args[3] == "create")
                        {
                            ((IDICOMNCreate)connection).Create(dataSet);
                            status = ((IDICOMNCreate)connection).NCreateResponseStatus;
                        }
                        else
                        {
                            string step = DAIUtil.GetStringValue(dataSet, 0x00400252u);
                            ((IDICOMNSet)connection).Set(dataSet, step == "COMPLETED" || step == "DISCONTINUED");
                            status = ((IDICOMNSet)connection).NSetResponseStatus;
                        }
                        output.WriteLine(args[3] + " status 0x" + status.ToString("X4"));
                        return status == 0 ? 0 : 1;
                    }
                    case "worklist":
                    {
                        // A FindWorklist query through the PIIM worklist query controller; TAG=VALUE keys match.
                        IDataQueryExpressionFactory factory = ((IGetDataQueryExpressionFactory)connection).DataQueryExpressionFactory;
                        IDataQueryExpression expression = null;
                        for (int i = 3; i < args.Count; i++)
                        {
                            int eq = args[i].IndexOf('=');
                            IDataQueryExpression match = factory.Matches(HostConfig.ParseTag(args[i].Substring(0, eq), 0), args[i].Substring(eq + 1));
                            expression = expression == null ? match : factory.And(expression, match);
                        }
                        IList results = ((IDataQueryEvaluate)connection).Evaluate(new DataQuery("FindWorklist", expression ?? factory.AlwaysTrue())) ?? new ArrayList();
                        output.WriteLine("found " + results.Count);
                        foreach (IHierarchicalDataObject result in results)
                            Print(result, "", output);
                        return 0;
                    }
                    default:
                        throw new ArgumentException("unknown piim action " + args[1]);
                }
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        /// <summary>
        /// The configuration access layer knows the DICOM nodes by AE title: first the node where this one listens for
        /// what a retrieve sends back (the repository's callback repository, 0x3001105A), then the other nodes.
        /// </summary>
        private static void KnowNodes(HostConfig config, string name)
        {
            KnowNodes(config, name, DAIUtil.GetStringValue(config.Repository(name), 0x3001105Au));
        }

        internal static void KnowNodes(HostConfig config, string name, string callback)
        {
            var nodes = ConfigurationAccessLayer.Instance.DICOMNetworkRepositories;
            nodes.Clear();
            if (callback != null) nodes.Add(config.Repository(callback));
            foreach (KeyValuePair<string, IDataObject> node in config.Repositories)
                if (node.Key != callback && node.Key != "System" && node.Value.HasAttribute(0x30011028u)) nodes.Add(node.Value);
        }

        /// <summary>The PIIM repository of a repository definition, created and initialised as the platform does.</summary>
        public static IDataRepository Open(HostConfig config, string name)
        {
            IDataObject definition = config.Repository(name);
            string context = ConfigUtil.DetermineDORLELIOBrokerContext(definition);
            var repository = (IDataRepository)Broker.GetBroker(context).CreateInstance("IDataRepository");
            repository.Init(definition);
            return repository;
        }

        private static void List(IHierarchicalDataObject parent, string indent, TextWriter output)
        {
            IList children = parent.Children;
            if (children == null) return;   // a leaf
            for (int i = 0; i < children.Count; i++)
            {
                var child = (IHierarchicalDataObject)children[i];
                output.WriteLine(indent + child.Type + " " + ((IPersistentDataObject)child).ROID + Keys(child));
                List(child, indent + "  ", output);
            }
        }

        private const int CStore = 0x0001, CFind = 0x0020, CMove = 0x0021, Success = 0x0000;

        /// <summary>
        /// The PIIM SCP for one association on the SCP repository's port: C-STORE objects come normalized through the import
        /// SCP controller; a C-FIND identifier becomes PIIM queries (query SCP controller with its hierarchical cache) that
        /// the target PIIM repository evaluates, and the matches go back as responses; a C-MOVE identifier becomes the
        /// ROIDs of the objects (move SCP controller), which the target moves to the destination AE title.
        /// </summary>
        private static int Scp(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject scpConfig = config.Repository(args[2]);
            KnowNodes(config, args[2], args[2]);
            var network = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.TCPIPNetwork("127.0.0.1", int.Parse(DAIUtil.GetStringRepresentationOfValue(scpConfig, 0x30011029u)));
            output.WriteLine("listening");
            output.Flush();
            IDataRepositoryConnection connection = null, target = null;
            try
            {
                IDataRepository repository = Open(config, args[2]);
                ((ISetTCPIPConnection)repository).TCPIPConnection = network.AcceptIncomingRequest();
                connection = repository.ConnectToRepository();
                while (true)
                {
                    IDaemonCmd command = ((IRequestDataRepositoryConnection)connection).PullDICOMRequestCommand();
                    if (command == null) break;   // the peer released the association
                    int parent, control;
                    if (command.CmdType == CStore)
                    {
                        // The import SCP controller gives the stored object normalized, one object a pull from its patient
                        // level down to the leaf (an object of a type with no child types).
                        var dictionary = ((Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IGetDataDictionary)connection).Dictionary;
                        IDataObject imported;
                        do
                        {
                            imported = ((IDataSourceConnection)connection).PullObject(out parent, out control);
                            if (imported == null)
                            {
                                // Transfer control STOP: the object is of a new patient, whose transfer starts with the next pull.
                                output.WriteLine("new patient: transfer control " + control);
                                imported = ((IDataSourceConnection)connection).PullObject(out parent, out control);
                            }
                            output.WriteLine("stored " + imported.Type + " (parent " + parent + ")" + Keys(imported));
                        }
                        while (dictionary.GetObjectTypeDefinition(imported.Type).Children.Count > 0);
                    }
                    else if (command.CmdType == CFind || command.CmdType == CMove)
                    {
                        if (target == null) target = Open(config, args[3]).ConnectToRepository();
                        IDataQueryExpressionFactory factory = ((IGetDataQueryExpressionFactory)target).DataQueryExpressionFactory;
                        if (command.CmdType == CFind)
                        {
                            IList domain;
                            IList queries = ((IQuerySCP)connection).GetDataQuery(factory, (IDataQueryItemsFactory)target, (IDataQueryEvaluate)target, false, out domain) ?? new ArrayList();   // null: no domain above, no match
                            foreach (IDataQuery query in queries)
                            {
                                IList matches = (domain == null ? ((IDataQueryEvaluate)target).Evaluate(query) : ((IDataQueryEvaluate)target).EvaluateRestrictedDomain(query, domain)) ?? new ArrayList();
                                output.WriteLine("find " + query.ObjectType + ": " + matches.Count + " match(es)");
                                if (matches.Count > 0) ((IQuerySCP)connection).SendQueryResponse(matches);
                            }
                        }
                        else
                        {
                            IDataROIDArray roids = ((IMoveSCP)connection).GetROIDS(factory, (IDataQueryItemsFactory)target, (IDataQueryEvaluate)target);
                            string destination = DAIUtil.GetStringValue(command.RequestCommand, 0x00000600u);
                            for (int i = 0; roids != null && i < roids.NrOfElements; i++)
                            {
                                string roid = roids.GetElementsRange(i, i)[0];
                                bool moved = ((IDICOMMove)target).Move(roid, new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.StringAttributeValue(destination));
                                output.WriteLine("move " + roid + " to " + destination + ": " + moved);
                            }
                        }
                    }
                    command.Response = Success;
                }
                return 0;
            }
            finally
            {
                if (target != null) target.CloseRepositoryConnection();
                if (connection != null) connection.CloseRepositoryConnection();
                network.CloseListener();
            }
        }

        /// <summary>Stores the children of parent (under storedParent) and what lies below them; returns the number of leaves stored.</summary>
        private static int Export(IHierarchicalDataObject parent, IPersistentDataObject storedParent, IDataStore target, string roid, TextWriter output)
        {
            IList children = parent.Children;
            int exported = 0;
            for (int i = 0; children != null && i < children.Count; i++)
            {
                var child = (IPersistentDataObject)children[i];
                bool leaf = child.Children == null || child.Children.Count == 0;
                if (roid != null && !(leaf ? child.ROID == roid : roid.Contains(child.ROID.Substring(child.ROID.IndexOf('+') + 1)))) continue;
                child.Load();   // the whole object (a leaf with its pixel data), as the platform's transfer copies it
                IPersistentDataObject stored;
                target.StoreObject(child, storedParent, out stored);
                if (leaf)
                {
                    output.WriteLine("exported " + child.Type + " " + child.ROID);
                    exported++;
                }
                else
                {
                    exported += Export(child, stored, target, roid, output);
                }
            }
            return exported;
        }

        internal static void Print(IHierarchicalDataObject dataObject, string indent, TextWriter output)
        {
            IPersistentDataObject persistent = dataObject as IPersistentDataObject;
            output.WriteLine(indent + "type " + dataObject.Type + (persistent != null ? " " + persistent.ROID : ""));
            foreach (uint tag in dataObject.AttributeTags)
                output.WriteLine(indent + "  0x" + tag.ToString("X8") + " " + DAIUtil.GetStringRepresentationOfValue(dataObject, tag));
            IList children = dataObject.Children;
            if (children != null)
                for (int i = 0; i < children.Count; i++)
                    Print((IHierarchicalDataObject)children[i], indent + "  ", output);
        }

        private static readonly uint[] KeyTags = { 0x00100010u, 0x00100020u, 0x0020000Du, 0x00080060u, 0x0020000Eu, 0x00080018u };

        private static string Keys(IDataObject dataObject)
        {
            string keys = "";
            foreach (uint tag in KeyTags)
                if (dataObject.HasAttribute(tag)) keys += " 0x" + tag.ToString("X8") + "=" + DAIUtil.GetStringRepresentationOfValue(dataObject, tag);
            return keys;
        }
    }
}
