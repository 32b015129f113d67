using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;

namespace ConnectivityHost
{
    /// <summary>
    /// The start program. Usage: ConnectivityHost [--config FILE] COMMAND ARGS...
    ///   plugin store REPOSITORY FILE [SOPCLASSUID]   store a file through the Store plug-in
    ///   plugin read REPOSITORY PATH [OUTFILE]        read a stored file back through the Access plug-in
    ///   plugin list REPOSITORY                       list the files, free space and capacity (FileSystem plug-in)
    ///   plugin delete REPOSITORY PATH                delete a stored file (RepositoryDelete plug-in)
    ///   convert ALIAS INPARAMS-FILE                  run a conversion plug-in (e.g. MovePlugIn) on an in-params data object
    ///   dicom print|write|decompress ...              the DICOM file jobs (see DicomJobs)
    ///   repo store|list|access|delete ...             the repository jobs (see RepositoryJobs)
    ///   network echo|store|find|move|retrieve|scp|echo-scp ...  DICOM network jobs (see NetworkJobs)
    ///   piim query|retrieve|transform|export|delete|worklist ...  the PIIM (normalized) view of DICOM nodes (see PiimJobs)
    ///   media store|generate|extend|vr ...            the DICOM media jobs (see MediaJobs)
    ///   mpps load|initial|final|list|import ...      the MPPS jobs (see MppsJobs)
    ///   piim-media list|read|store|watch|eject REPOSITORY ...  the PIIM media repositories (see PiimMediaJobs)
    ///   listen DAEMON [SECONDS] [--no-nodes]          the DICOM listener daemons until standard input ends (see NetworkJobs)
    ///   service mpps|mpps-scp|commit|commit-scp|print ...  DICOM normalized-service jobs (see ServiceJobs)
    ///   disc-store REPOSITORY [SECONDS]              serve the disc-store service of a virtual repository (see DiscJobs)
    ///   media-export INPARAMS-FILE [TIMEOUT [ANSWER]] export to a disc: compose the image, burn it (see DiscJobs)
    ///   perform ALIAS INPARAMS-FILE [TIMEOUT]          run a performer job through the job scheduler (see PerformerJobs)
    ///   export SINK FILE... | anonymize IN OUT [INPARAMS]   export to image and text formats, anonymization (see ExportJobs)
    ///   convert-normalized FILE [--extract COPY]     a DICOM file as the normalized tree, through DICOMConverter or the DICOM extractor (see ConverterJobs)
    ///   sopconvert ALIAS IN OUTDIR [TAG=VALUE...]     run a SOP-class converter on a DICOM file (see ConversionJobs)
    ///   cdhelpers REPOSITORY [TAG=VALUE...]           copy additional files and the viewer, write the IHE media files (see ConversionJobs)
    ///   serve-files FOLDER PORT                      serve FOLDER with the stand-in file-transfer service on 127.0.0.1 until standard input ends
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                return Run(args, Console.Out);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        public static string DefaultConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConnectivityHost.config"); }
        }

        public static int Run(string[] args, TextWriter output)
        {
            var rest = new List<string>(args);
            string configPath = DefaultConfigPath;
            if (rest.Count >= 2 && rest[0] == "--config")
            {
                configPath = rest[1];
                rest.RemoveRange(0, 2);
            }
            if (rest.Count == 0)
            {
                output.WriteLine("usage: ConnectivityHost [--config FILE] plugin store|read|list|delete REPOSITORY ... | convert ALIAS INPARAMS-FILE | serve-files FOLDER PORT");
                return 2;
            }
            HostConfig config = HostConfig.Load(configPath);
            switch (rest[0])
            {
                case "plugin":
                    return RunPlugin(config, rest, output);
                case "convert":
                    return Convert(rest, output);
                case "repo":
                    return RepositoryJobs.Run(config, rest, output);
                case "media":
                    return MediaJobs.Run(config, rest, output);
                case "mpps":
                    return MppsJobs.Run(config, rest, output);
                case "piim-media":
                    return PiimMediaJobs.Run(config, rest, output);
                case "listen":
                    return NetworkJobs.Listen(config, rest, output);
                case "network":
                    return NetworkJobs.Run(config, rest, output);
                case "piim":
                    return PiimJobs.Run(config, rest, output);
                case "service":
                    return ServiceJobs.Run(config, rest, output);
                case "media-export":
                    return DiscJobs.MediaExport(config, rest, output);
                case "disc-store":
                    return DiscJobs.Run(config, rest, output);
                case "perform":
                    return PerformerJobs.Run(config, rest, output);
                case "export":
                    return ExportJobs.Export(config, rest, output);
                case "extract":
                    return ExportJobs.Extract(rest, output);
                case "convert-normalized":
                    return ConverterJobs.ConvertNormalized(rest, output);
                case "anonymize":
                    return ExportJobs.Anonymize(rest, output);
                case "dicom":
                    return DicomJobs.Run(rest, output);
                case "sopconvert":
                    return ConversionJobs.SopConvert(rest, output);
                case "cdhelpers":
                    return ConversionJobs.CdHelpers(rest, output);
                case "serve-files":
                    Zentevik.EvvaVex.Services.FileTransferService.Start(rest[1], int.Parse(rest[2]));
                    output.WriteLine("serving " + rest[1] + " on port " + rest[2]);
                    output.Flush();
                    while (Console.In.ReadLine() != null) { }
                    Zentevik.EvvaVex.Services.FileTransferService.Stop();
                    return 0;
                default:
                    output.WriteLine("unknown command " + rest[0]);
                    return 2;
            }
        }

        /// <summary>
        /// The file plug-in jobs, run through the platform's file device: ExtensibleFileDevice takes the
        /// repository's data object as its configuration and creates the plug-ins it names through the
        /// Factory.
        /// </summary>
        private static int RunPlugin(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("plugin needs an action and a repository");
            var device = new ExtensibleFileDevice();
            device.ConfigurationData = config.Repository(args[2]);
            string action = args[1];
            if (action == "store")
            {
                var info = new Dictionary<int, string>();
                info[524310] = args.Count > 4 ? args[4] : null;
                device.FileInfo = info;
                byte[] bytes = File.ReadAllBytes(args[3]);   // before the target is opened: a missing input leaves no file
                var target = (ExtensibleFileConnection)device.OpenFileWrite(Path.GetFileName(args[3]));
                target.WriteFinalBytes(bytes.Length, 0, bytes);
                target.Close();
                output.WriteLine("stored " + target.FileName);
                return 0;
            }
            if (action == "read")
            {
                IByteInputStream source;
                try
                {
                    source = device.OpenFileRead(args[3]);
                }
                catch (FileNotFoundException e)
                {
                    output.WriteLine("read failed: " + e.Message);
                    return 1;
                }
                var copy = new MemoryStream();
                var buffer = new byte[65536];
                while (!source.EndOfStream)
                {
                    int n = source.ReadBytesAvailable(buffer.Length, 0, buffer);
                    if (n <= 0) break;
                    copy.Write(buffer, 0, n);
                }
                ((ExtensibleFileConnection)source).Close();
                if (args.Count > 4) File.WriteAllBytes(args[4], copy.ToArray());
                output.WriteLine("read " + copy.Length + " bytes");
                return 0;
            }
            if (action == "list")
            {
                foreach (object file in device.Ls(""))
                    output.WriteLine("file " + file);
                output.WriteLine("free " + device.AvailableFreeSpace);
                output.WriteLine("capacity " + device.Capacity);
                return 0;
            }
            if (action == "delete")
            {
                try
                {
                    device.Rm(args[3]);
                }
                catch (FailException)
                {
                    output.WriteLine("deleted False");
                    return 1;
                }
                output.WriteLine("deleted True");
                return 0;
            }
            throw new ArgumentException("unknown plugin action " + action);
        }

        private static int Convert(List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("convert needs an alias and an in-params file");
            var conversion = (IConversion)Factory.CreateInstance(args[1]);
            IDataObject inParams = HostConfig.LoadDataObject(args[2]);
            IDataObject result = conversion.Convert(inParams);
            foreach (uint tag in result.AttributeTags)
                output.WriteLine("0x" + tag.ToString("X8") + " = " + string.Join("\\", result.GetString(tag) ?? new string[0]));
            return 0;
        }
    }
}
