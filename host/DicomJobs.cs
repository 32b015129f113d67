using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM file jobs, run through the library's DICOM file connection:
    ///   dicom print FILE                                   read a DICOM file and print its meta header and data set
    ///   dicom write IN OUT [TSUID] [TAG=VALUE ...]         read IN, set string values (in the file's character set),
    ///                                                      write OUT in the transfer syntax TSUID (default: IN's)
    ///   dicom decompress IN OUT [TSUID]                    read IN with its pixel data decompressed, write OUT
    ///                                                      (default explicit little endian)
    /// </summary>
    public static class DicomJobs
    {
        private const uint TransferSyntaxUidTag = 0x00020010u;
        private const int StringRepresentation = 15;
        private const int UIRepresentation = 21;

        public static int Run(List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("dicom needs an action and a file");
            string input = Path.GetFullPath(args[2]);
            bool decompress = args[1] == "decompress";
            var connection = new DICOMFileConnection();
            connection.DICOMHomeDir = Path.GetDirectoryName(input);
            if (decompress) connection.LazyBulkData = false;
            IDataObjectModify meta = NewObject(), dataSet = NewObject();
            connection.ReadDataObject(input, meta, dataSet);
            if (args[1] == "print")
            {
                output.WriteLine(DICOMObjectPrintWriter.PrintDataObjectToString(meta));
                output.WriteLine(DICOMObjectPrintWriter.PrintDataObjectToString(dataSet));
                return 0;
            }
            if (args[1] != "write" && !decompress) throw new ArgumentException("unknown dicom action " + args[1]);
            if (args.Count < 4) throw new ArgumentException("dicom " + args[1] + " needs an output file");
            string target = Path.GetFullPath(args[3]);
            int next = 4;
            string transferSyntax = decompress ? "1.2.840.10008.1.2.1" : null;
            if (args.Count > next && !args[next].Contains("="))
                transferSyntax = args[next++];
            if (transferSyntax != null && connection.LazyBulkData && transferSyntax != DAIUtil.GetStringValue(meta, TransferSyntaxUidTag))
            {
                // Lazily read pixel data stays in the file's transfer syntax: for another one it is read decompressed.
                connection.LazyBulkData = false;
                meta = NewObject();
                dataSet = NewObject();
                connection.ReadDataObject(input, meta, dataSet);
            }
            if (transferSyntax != null)
                meta.SetString(TransferSyntaxUidTag, StringRepresentation, UIRepresentation, new[] { transferSyntax });
            for (; next < args.Count; next++)
            {
                int eq = args[next].IndexOf('=');
                uint tag = HostConfig.ParseTag(args[next].Substring(0, eq), 0);
                DAIUtil.SetStringValue(dataSet, tag, args[next].Substring(eq + 1));
            }
            connection.DICOMHomeDir = Path.GetDirectoryName(target);
            connection.WriteDataObject(target, meta, dataSet);
            output.WriteLine("written " + target + " (" + new FileInfo(target).Length + " bytes)");
            return 0;
        }

        internal static IDataObjectModify NewObject()
        {
            return (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
        }
    }
}
