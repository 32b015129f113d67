using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace ConnectivityHost
{
    /// <summary>
    /// The DICOM media jobs: the repository of the config is created through the platform's repository factory and
    /// opened with ConnectToRepository; closing the connection rewrites the DICOMDIR as the platform does it.
    ///   media store REPOSITORY FILE...      store the data sets of DICOM files on the medium, print their ROIDs
    ///   media generate REPOSITORY [FOLDER]  a new DICOMDIR of the DICOM files below FOLDER (default the medium's home)
    ///   media extend REPOSITORY [FOLDER]    add the DICOM files below FOLDER to the medium's DICOMDIR
    ///   media vr REPOSITORY DISCS FILE...   a CD/DVD image with the viewer files (DICOMVRDataRepository): store the
    ///                                       files; each full medium is "burned" to DISCS/DISCn and emptied, the
    ///                                       last one is copied there on close
    /// </summary>
    public static class MediaJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("media needs an action and a repository");
            IDataObject definition = config.Repository(args[2]);
            return Run(definition, args, output);
        }

        private static int Run(IDataObject definition, List<string> args, TextWriter output)
        {
            if (args[1] == "vr") return Vr(definition, args, output);
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            try
            {
                switch (args[1])
                {
                    case "store":
                        for (int i = 3; i < args.Count; i++)
                        {
                            IPersistentDataObject stored;
                            IDataObject dataSet = ReadFile(args[i]);
                            ((IDataStore)connection).StoreObject(dataSet, null, out stored);
                            output.WriteLine("stored " + RepositoryJobs.Listed(connection.Root, DAIUtil.GetStringValue(dataSet, 0x00080018u)));
                        }
                        return 0;
                    case "generate":
                        ((IDICOMDirGenerate)connection).DicomDirGenerate(args.Count > 3 ? args[3] : "", null);
                        output.WriteLine("generated");
                        return 0;
                    case "extend":
                        ((IDICOMDirGenerate)connection).DicomDirExtend(args.Count > 3 ? args[3] : "");
                        output.WriteLine("extended");
                        return 0;
                    default:
                        throw new ArgumentException("unknown media action " + args[1]);
                }
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
        }

        /// <summary>
        /// The disc-image job: the platform's disc-store service (its stand-in, on the repository's IPC port) knows the
        /// medium folder and the overflow folder by their storage ids (settings QStore.ID); the viewer files are copied
        /// onto the medium; a full medium is taken as burned: copied to the next DISCS/DISCn and its DICOM folder removed.
        /// </summary>
        private static int Vr(IDataObject definition, List<string> args, TextWriter output)
        {
            string storageId = DAIUtil.GetStringValue(definition, DAI.StorageId), overflowId = DAIUtil.GetStringValue(definition, DAI.OverflowStorageId);
            string medium = Wall.RootGetString("QStore", storageId, null), overflow = Wall.RootGetString("QStore", overflowId, null);
            var folders = new Dictionary<string, string>();
            folders[storageId] = medium;
            folders[overflowId] = overflow;
            Zentevik.EvvaVex.Services.DiscStoreService.Start(DAIUtil.GetUInt32Value(definition, DAI.ListeningPort).ToString(), folders);
            Directory.CreateDirectory(overflow);
            // The DICOM file access level works on the medium.
            Wall.Set("DICOMFileAccessLevelBundle", "dicomHomeDir", medium);
            FileCopyUtils.CopyDICOMViewer(medium);
            int discs = 0;
            IDataRepository repository = Factory.CreateIDataRepository(args[2]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            var inParams = new DataObject("DEFAULT");
            ((IInParamsConfiguration)connection).InParamsData = inParams;
            ((IMediaFullEvent)connection).MediaFull += delegate(object sender)
            {
                string disc = Burn(medium, args[3], ++discs);
                Directory.Delete(Path.Combine(medium, "DICOM"), true);
                output.WriteLine("medium full: written " + disc);
            };
            try
            {
                for (int i = 4; i < args.Count; i++)
                {
                    IPersistentDataObject stored;
                    ((IDataStore)connection).StoreObject(ReadFile(args[i]), null, out stored);
                    output.WriteLine("stored " + args[i]);
                }
            }
            finally
            {
                connection.CloseRepositoryConnection();
            }
            output.WriteLine("last medium: written " + Burn(medium, args[3], ++discs));
            return 0;
        }

        /// <summary>Copies the medium folder to DISCS/DISCn.</summary>
        private static string Burn(string medium, string discs, int number)
        {
            string disc = Path.Combine(discs, "DISC" + number);
            foreach (string file in Directory.GetFiles(medium, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(disc, file.Substring(medium.TrimEnd('/').Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
            return disc;
        }

        /// <summary>The data set of a DICOM file.</summary>
        internal static IDataObject ReadFile(string path)
        {
            string input = Path.GetFullPath(path);
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = Path.GetDirectoryName(input);
            file.LazyBulkData = false;
            IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
            file.ReadDataObject(input, meta, dataSet);
            return dataSet;
        }
    }
}
