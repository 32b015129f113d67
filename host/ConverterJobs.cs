using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Repository.Client;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM converter job:
    ///   convert-normalized FILE    convert the DICOM file to the normalized tree through DICOMConverter and print the tree,
    ///                              root first, each level with its type and attributes
    ///   convert-normalized FILE --extract COPY   the same through the platform's DICOM extractor (IDICOMExtractor): the
    ///                              data set is read into a composite while every byte of it is copied to COPY, then the
    ///                              composite is normalized; the normalized levels are printed, the top one first
    /// </summary>
    public static class ConverterJobs
    {
        public static int ConvertNormalized(List<string> args, TextWriter output)
        {
            if (args.Count > 3 && args[2] == "--extract")
                return Extract(Path.GetFullPath(args[1]), args[3], output);
            var converter = new DICOMConverter();
            converter.Init(null);
            var lowest = (StorableObject)converter.Convert(Path.GetFullPath(args[1]));
            StorableObject root = lowest;
            while (root.ParentKey != null)
                root = (StorableObject)root.ParentKey.StorableObject;
            Print(root, "", output);
            return 0;
        }

        /// <summary>
        /// The copy starts with the file's preamble and meta header as they are, so the data set lies at the same place
        /// in it as in the file (the extractor places the composite's bulk data by that offset).
        /// </summary>
        private static int Extract(string file, string copy, TextWriter output)
        {
            var connection = new DICOMFileConnection();
            connection.DICOMHomeDir = Path.GetDirectoryName(file);
            IDataObjectModify meta = DicomJobs.NewObject();
            int offset = connection.ReadMetaHeader(file, meta);
            var extractor = (IDICOMExtractor)Broker.GetBroker("DICOM").CreateInstance("IDICOMExtractor");
            extractor.Init(DAIDictionaryUtil.PIIMDictionary);
            IDataObject composite = new DICOMDataObject();
            using (FileStream input = File.OpenRead(file))
            using (FileStream target = File.Create(copy))
            {
                var header = new byte[offset];
                input.Read(header, 0, offset);
                target.Write(header, 0, offset);
                extractor.BuildComposite(composite, new StreamToByteInputStreamConverter(input), new StreamToByteOutputStreamConverter(target),
                    DAIUtil.GetStringValue(meta, 0x00020010u), offset);
            }
            // The normalized instances come lowest first (a list of frames before a multi-frame image).
            IList normalized = extractor.CompositeToNormalized(composite, null, new NormalizedFactory());
            string indent = "";
            for (int i = normalized.Count - 1; i >= 0; i--, indent += "    ")
                foreach (IDataObject level in normalized[i] as IList ?? new[] { normalized[i] })
                    PrintLevel(level, indent, output);
            return 0;
        }

        /// <summary>The normalized levels as the platform's generic data objects of the PIIM dictionary.</summary>
        private class NormalizedFactory : IDataObjectFactory
        {
            public IDataObject CreateDataObject(string type)
            {
                return DataItemsFactoryUtil.CreateDataObject(type, DAIDictionaryUtil.PIIMDictionary, "DEFAULT");
            }
        }

        private static void Print(StorableObject node, string indent, TextWriter output)
        {
            PrintLevel(node.OriginalDataObject, indent, output);
            foreach (IStorableObjectKey child in node.ChildKeys)
                Print((StorableObject)child.StorableObject, indent + "    ", output);
        }

        private static void PrintLevel(IDataObject level, string indent, TextWriter output)
        {
            output.WriteLine(indent + level.Type);
            foreach (uint tag in level.AttributeTags)
            {
                string text = DAIUtil.GetStringRepresentationOfValue(level, tag);
                if (text == null && level.GetBulkData(tag) != null)
                {
                    // Bulk data the extractor read stays in the copy, at its offset there.
                    var mapped = level.GetBulkData(tag)[0] as IFileMappedBulkData;
                    text = "(bulk data, " + level.GetBulkData(tag)[0].Size + " bytes" + (mapped != null ? " at " + mapped.OffSet : "") + ")";
                }
                output.WriteLine(indent + "  0x" + tag.ToString("X8") + " " + text);
            }
        }
    }
}
