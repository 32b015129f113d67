using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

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
