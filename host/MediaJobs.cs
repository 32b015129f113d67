using System;
using System.Collections.Generic;
using System.IO;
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
    /// </summary>
    public static class MediaJobs
    {
        public static int Run(HostConfig config, List<string> args, TextWriter output)
        {
            if (args.Count < 3) throw new ArgumentException("media needs an action and a repository");
            config.Repository(args[2]);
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
                            ((IDataStore)connection).StoreObject(ReadFile(args[i]), null, out stored);
                            output.WriteLine("stored " + (stored != null ? stored.ROID : args[i]));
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
