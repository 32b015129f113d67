using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Repository.Client;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM converter job:
    ///   convert-normalized FILE    convert the DICOM file to the normalized tree through DICOMConverter and print the tree,
    ///                              root first, each level with its type and attributes
    /// </summary>
    public static class ConverterJobs
    {
        public static int ConvertNormalized(List<string> args, TextWriter output)
        {
            var converter = new DICOMConverter();
            converter.Init(null);
            var lowest = (StorableObject)converter.Convert(Path.GetFullPath(args[1]));
            StorableObject root = lowest;
            while (root.ParentKey != null)
                root = (StorableObject)root.ParentKey.StorableObject;
            Print(root, "", output);
            return 0;
        }

        private static void Print(StorableObject node, string indent, TextWriter output)
        {
            IDataObject level = node.OriginalDataObject;
            output.WriteLine(indent + level.Type);
            foreach (uint tag in level.AttributeTags)
            {
                string text = DAIUtil.GetStringRepresentationOfValue(level, tag);
                if (text == null && level.GetBulkData(tag) != null)
                    text = "(bulk data, " + level.GetBulkData(tag)[0].Size + " bytes)";
                output.WriteLine(indent + "  0x" + tag.ToString("X8") + " " + text);
            }
            foreach (IStorableObjectKey child in node.ChildKeys)
                Print((StorableObject)child.StorableObject, indent + "    ", output);
        }
    }
}
