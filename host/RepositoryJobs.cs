using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace ConnectivityHost
{
    /// <summary>
    /// The repository jobs: the platform's repository factory creates the repository of the config (its native broker
    /// context, tag 0x30011004, registers the class as IDataRepository) and initialises it with its data object; the
    /// job opens it with ConnectToRepository, as the platform does it.
    ///   repo store REPOSITORY FILE       store the data set of a DICOM file, print its ROID
    ///   repo list REPOSITORY             print the objects below the root, level by level, with their ROIDs
    ///   repo access REPOSITORY ROID      read an object, print its type and attributes
    ///   repo delete REPOSITORY ROID      delete an object and what lies below it
    /// </summary>
    public static class RepositoryJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("repo needs an action and a repository");
            config.Repository(args[2]);
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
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
                    output.WriteLine("stored " + Listed(connection.Root, DAIUtil.GetStringValue(dataSet, 0x00080018u)));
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
                    IRefObjectROID reference = found as IRefObjectROID;
                    if (reference != null && reference.RefObjectROID != null)
                        output.WriteLine("ref " + reference.RefObjectROID);
                    return 0;
                }
                case "delete":
                    ((IDataDelete)connection).DeleteObject(((IDataAccess)connection).AccessObject(args[3]));
                    output.WriteLine("deleted " + args[3]);
                    return 0;
                default:
                    throw new ArgumentException("unknown repo action " + args[1]);
            }
        }

        /// <summary>
        /// The ROID the repository lists the object of a SOP instance UID under (as "repo list" shows it): the stored
        /// object comes back as the data object given, without one. The UID itself when none is listed.
        /// </summary>
        internal static string Listed(IHierarchicalDataObject parent, string sopInstanceUid)
        {
            System.Collections.IList children = parent.Children;
            for (int i = 0; children != null && i < children.Count; i++)
            {
                var child = (IHierarchicalDataObject)children[i];
                string roid = ((IPersistentDataObject)child).ROID;
                if (roid.EndsWith(">" + sopInstanceUid)) return roid;
                string below = Listed(child, sopInstanceUid);
                if (below != sopInstanceUid) return below;
            }
            return sopInstanceUid;
        }

        private static void List(IHierarchicalDataObject parent, string indent, TextWriter output)
        {
            System.Collections.IList children = parent.Children;
            if (children == null) return;   // a leaf
            for (int i = 0; i < children.Count; i++)   // by index: a lazy collection may be its own enumerator
            {
                var child = (IHierarchicalDataObject)children[i];
                IRefObjectROID reference = child as IRefObjectROID;
                output.WriteLine(indent + child.Type + " " + ((IPersistentDataObject)child).ROID
                    + (reference != null && reference.RefObjectROID != null ? " ref " + reference.RefObjectROID : ""));
                List(child, indent + "  ", output);
            }
        }
    }
}
