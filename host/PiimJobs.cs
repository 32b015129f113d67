using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Repository.Query;

namespace ConnectivityHost
{
    /// <summary>
    /// The PIIM jobs: the platform's view of a DICOM node as normalized objects. The platform creates the PIIM
    /// repository in the repository's platform-level broker context (its context 0x30011004 with "DORLELIO_" in
    /// front, e.g. DORLELIO_DICOM_SCU → PMSDICOMNetworkDataRepository), initialises it with the repository's data
    /// object and connects; the PIIM repository makes the native (DICOM) repository below it.
    ///   piim query REPOSITORY            list the Patient / Study / Series / Image objects below the root, with their ROIDs
    /// </summary>
    public static class PiimJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("piim needs an action and a repository");
            KnowNodes(config, args[2]);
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
            catch (Exception e) when (Environment.GetEnvironmentVariable("E1TRACE") != null)
            {
                Console.Error.WriteLine(e.ToString());
                throw;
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
            var nodes = ConfigurationAccessLayer.Instance.DICOMNetworkRepositories;
            nodes.Clear();
            string callback = DAIUtil.GetStringValue(config.Repository(name), 0x3001105Au);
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
                if (leaf) child.Load();   // the whole object, with its pixel data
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

        private static void Print(IHierarchicalDataObject dataObject, string indent, TextWriter output)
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
