using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.FileRepository;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Mpps;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace ConnectivityHost
{
    /// <summary>
    /// The MPPS jobs, on a repository of exams (a file data repository of the config) and the MPPS cache (the MPPS file
    /// repository in the folder of setting MPPS_FILE.Directory):
    ///   mpps load REPOSITORY FILE...            store data objects (files of "type = NAME" and TAG = VALUE lines), each
    ///                                          below the one before (patient, study, exam); print their ROIDs
    ///   mpps initial REPOSITORY EXAMROID        extract the in-progress MPPS of the exam (MppsExtractor) and keep it in the
    ///                                          cache under a new MPPS SOP instance UID; print it
    ///   mpps final REPOSITORY EXAMROID MPPSUID [SOURCE-FILE]   extract the final MPPS (from the exam, or the source data
    ///                                          of the file) and update the cached MPPS of that UID with it; print it
    ///   mpps list                               print the MPPS cache
    ///   mpps import REPOSITORY EXAMROID SERIES-FILE   store a series below the exam through the repository's connection
    ///                                          plug-ins (the MPPS import processor); print the exam's objects
    /// </summary>
    public static class MppsJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 2) throw new ArgumentException("mpps needs an action");
            IDataRepositoryConnection cache = MppsFileRepository.SetupCacheRepository(Wall.RootGetString("MPPS_FILE", "Directory", ".")).ConnectToRepository();
            if (args[1] == "list")
            {
                foreach (IDataObject mpps in cache.Root.Children) Print(mpps, "", output);
                return 0;
            }
            if (args.Count < 4) throw new ArgumentException("mpps " + args[1] + " needs a repository and an object");
            IDataObject definition = config.Repository(args[2]);
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            switch (args[1])
            {
                case "load":
                {
                    IPersistentDataObject parent = null;
                    for (int i = 3; i < args.Count; i++)
                    {
                        ((IDataStore)connection).StoreObject(HostConfig.LoadDataObject(args[i]), parent, out parent);
                        output.WriteLine("stored " + parent.Type + " " + parent.ROID);
                    }
                    ((FileDataRepositoryConnection)connection).SaveCache();
                    return 0;
                }
                case "initial":
                case "final":
                {
                    IMppsExtract extractor = new MppsExtractor();
                    extractor.Init(connection, cache);
                    IPersistentDataObject mpps;
                    if (args[1] == "initial")
                    {
                        mpps = extractor.ExtractInitial(args[3], null);
                        ((FileRepositoryDataObject)mpps).ROID = DicomUIDGenerator.DicomUID;
                    }
                    else
                    {
                        IPersistentDataObject source = null;
                        if (args.Count > 5)
                        {
                            source = (IPersistentDataObject)Broker.GetBroker("MPPS_FILE").CreateInstance("IPersistentDataObject");
                            source.Init(null);
                            DataObjectUtil.FilterObject(source, HostConfig.LoadDataObject(args[5]), false, 0, null);
                        }
                        mpps = extractor.ExtractFinal(args[3], source);
                        ((FileRepositoryDataObject)mpps).ROID = args[4];
                    }
                    ((IMppsUpdate)cache).Update(mpps);
                    Print(((IDataAccess)cache).AccessObject(mpps.ROID), "", output);
                    return 0;
                }
                case "import":
                {
                    IHierarchicalDataObject exam = ((IDataAccess)connection).AccessObject(args[3]);
                    IList plugins = PluginUtil.InitConnectionPlugin(definition, args[2], repository, connection, "Import");
                    try
                    {
                        IPersistentDataObject series;
                        ((IDataStore)connection).StoreObject(HostConfig.LoadDataObject(args[4]), (IPersistentDataObject)exam, out series);
                        ((FileDataRepositoryConnection)connection).SaveCache();
                    }
                    finally
                    {
                        PluginUtil.DisposePlugins(plugins);
                    }
                    foreach (IDataObject child in exam.Children) Print(child, "", output);
                    return 0;
                }
                default:
                    throw new ArgumentException("unknown mpps action " + args[1]);
            }
        }

        /// <summary>Prints an object (type, ROID, attributes, sequence items) and the objects below it, indented.</summary>
        private static void Print(IDataObject dataObject, string indent, TextWriter output)
        {
            IPersistentDataObject persistent = dataObject as IPersistentDataObject;
            output.WriteLine(indent + dataObject.Type + (persistent != null ? " " + persistent.ROID : ""));
            foreach (uint tag in dataObject.AttributeTags)
            {
                IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, tag);
                if (items != null)
                {
                    output.WriteLine(indent + "  0x" + tag.ToString("X8") + " " + items.Length + " item(s)");
                    foreach (IDataObject item in items) Print(item, indent + "    ", output);
                    continue;
                }
                string[] values = DAIUtil.GetStringArrayValue(dataObject, tag);
                output.WriteLine(indent + "  0x" + tag.ToString("X8") + " " + (values != null ? string.Join("\\", values) : dataObject.GetAttribute(tag).Value));
            }
            IHierarchicalDataObject node = dataObject as IHierarchicalDataObject;
            if (node != null && node.Children != null && persistent != null)
                foreach (IDataObject child in node.Children) Print(child, indent + "  ", output);
        }
    }
}
