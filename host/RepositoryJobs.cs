using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace ConnectivityHost
{
    /// <summary>
    /// The DAIStar storage repository jobs: the repository is initialised with its config data object and opened
    /// with ConnectToRepository, as the platform does it.
    ///   daistar store REPOSITORY FILE       store the data set of a DICOM file, print its ROID
    ///   daistar list REPOSITORY             print the patient / study / series / image ROIDs
    ///   daistar access REPOSITORY ROID      read an object, print its type and attributes
    ///   daistar delete REPOSITORY ROID      delete an object and what lies below it
    /// </summary>
    public static class RepositoryJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("daistar needs an action and a repository");
            var repository = new DAIStarRepository();
            repository.Init(config.Repository(args[2]));
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            switch (args[1])
            {
                case "store":
                {
                    string input = Path.GetFullPath(args[3]);
                    var file = new DICOMFileConnection();
                    file.DICOMHomeDir = Path.GetDirectoryName(input);
                    file.LazyBulkData = false;
                    IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
                    file.ReadDataObject(input, meta, dataSet);
                    IPersistentDataObject stored;
                    ((IDataStore)connection).StoreObject(dataSet, null, out stored);
                    // A data object that is not persistent itself comes back without a persistent form.
                    output.WriteLine("stored " + (stored != null ? stored.ROID : DAIUtil.GetStringValue(dataSet, 0x00080018u)));
                    return 0;
                }
                case "list":
                    List(connection.Root, "", output);
                    return 0;
                case "access":
                {
                    IPersistentDataObject found = ((IDataAccess)connection).AccessObject(args[3]);
                    output.WriteLine("type " + found.Type);
                    foreach (uint tag in found.AttributeTags)
                        output.WriteLine("0x" + tag.ToString("X8") + " " + found.GetAttribute(tag).Value);
                    return 0;
                }
                case "delete":
                    ((IDataDelete)connection).DeleteObject(((IDataAccess)connection).AccessObject(args[3]));
                    output.WriteLine("deleted " + args[3]);
                    return 0;
                default:
                    throw new ArgumentException("unknown daistar action " + args[1]);
            }
        }

        private static void List(IHierarchicalDataObject parent, string indent, TextWriter output)
        {
            foreach (IHierarchicalDataObject child in parent.Children)
            {
                output.WriteLine(indent + child.Type + " " + ((IPersistentDataObject)child).ROID);
                List(child, indent + "  ", output);
            }
        }
    }
}
