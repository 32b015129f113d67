using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace ConnectivityHost
{
    /// <summary>
    /// The SOP-class conversion job, run as the platform's codec runs a converter:
    ///   sopconvert ALIAS IN OUTDIR [TAG[/TAG...]=VALUE ...]
    /// creates the converter ALIAS through the Factory, gives it the context data (the local system's implementation
    /// class UID, a session id and the in-params TAG=VALUE, a TAG/TAG path naming a value in nested data objects,
    /// values split on '\'), reads the DICOM file IN, asks CanConvert, and writes each converted object as
    /// OUTDIR/SOPINSTANCEUID.dcm. Objects the converter skips are listed from the session store.
    ///   cdhelpers REPOSITORY [TAG[/TAG...]=VALUE ...]
    /// finishes a medium as a media export does: on the home folder of the media repository REPOSITORY it copies the
    /// additional files (in-params 0x30011208 source folder, 0x30011209 file patterns, 0x3001120A target folder,
    /// 0x30011452 write policy) through the repository connection, the DICOM viewer (in-param 0x300114A4 = true; where
    /// from and which files: the local system's viewer settings), and, with in-param 0x300114B8 = true, writes the IHE
    /// media files README.TXT and INDEX.HTM from the templates for the patients on the medium (in-param
    /// 0x30011468 = true anonymizes the creating institute).
    /// </summary>
    public static class ConversionJobs
    {
        private const uint ImplementationClassUidTag = 0x00020012u;
        private const uint SessionIdTag = 0x4001650Au;

        public static int SopConvert(List<string> args, TextWriter output)
        {
            if (args.Count < 4) throw new ArgumentException("sopconvert needs ALIAS IN OUTDIR");
            var converter = (IMultipleConversion)Factory.CreateInstance(args[1]);
            string sessionId = "sopconvert-" + Guid.NewGuid().ToString("N");
            IDataObject context = DataItemsFactoryUtil.CreateIDataObject((Broker)null);
            context.Init((string)null);
            DAIUtil.SetStringValue(context, ImplementationClassUidTag,
                DAIUtil.GetStringValue(ConfigurationAccessLayer.Instance.LocalSystem, ImplementationClassUidTag));
            DAIUtil.SetStringValue(context, SessionIdTag, sessionId);
            for (int i = 4; i < args.Count; i++) HostConfig.Assign(context, args[i]);
            var contextData = converter as IContextData;
            if (contextData != null) contextData.ContextData = context;

            string input = Path.GetFullPath(args[2]);
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = Path.GetDirectoryName(input);
            IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
            file.ReadDataObject(input, meta, dataSet);
            if (!converter.CanConvert(dataSet))
            {
                output.WriteLine(args[1] + " cannot convert " + DAIUtil.GetStringValue(dataSet, 0x00080016u));
                return 1;
            }
            IDataObject[] results = converter.Convert(dataSet);
            string outDir = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(outDir);
            file.DICOMHomeDir = outDir;
            for (int i = 0; results != null && i < results.Length; i++)
            {
                string sopClass = DAIUtil.GetStringValue(results[i], 0x00080016u);
                string sopInstance = DAIUtil.GetStringValue(results[i], 0x00080018u);
                // The input's meta header, naming the result.
                DAIUtil.SetStringValue(meta, 0x00020002u, sopClass);
                DAIUtil.SetStringValue(meta, 0x00020003u, sopInstance);
                DAIUtil.SetStringValue(meta, 0x00020010u, "1.2.840.10008.1.2.1");
                var written = results[i] as IDataObjectModify
                    ?? (IDataObjectModify)DataItemsFactoryUtil.CopyDataObject(results[i], DAIDictionaryUtil.DICOMDictionary, "DICOM");
                string target = Path.Combine(outDir, sopInstance + ".dcm");
                file.WriteDataObject(target, meta, written);
                output.WriteLine("written " + target + " " + sopClass);
            }
            if (results == null) output.WriteLine("no result");
            var session = SessionStore.Instance[sessionId];
            object skipped;
            if (session != null && session.TryGetValue(1, out skipped))
                foreach (DICOMResponse response in (ArrayList)skipped)
                    output.WriteLine("skipped " + response.SOPInstanceUID);
            return 0;
        }

        private const uint AdditionalFilesSourceDirTag = 0x30011208u, AdditionalFilesTag = 0x30011209u, AdditionalFilesTargetDirTag = 0x3001120Au;
        private const uint WritePolicyTag = 0x30011452u, DicomViewerRequiredTag = 0x300114A4u, IHEMediaRequiredTag = 0x300114B8u;

        /// <summary>An in-param switched on, as the export reads it: the value "true" in any case.</summary>
        private static bool IsTrue(IDataObject inParams, uint tag)
        {
            return string.Equals(DAIUtil.GetStringValue(inParams, tag), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static int CdHelpers(List<string> args, TextWriter output)
        {
            if (args.Count < 2) throw new ArgumentException("cdhelpers needs a media repository");
            IDataObject inParams = DataItemsFactoryUtil.CreateIDataObject((Broker)null);
            inParams.Init((string)null);
            for (int i = 2; i < args.Count; i++) HostConfig.Assign(inParams, args[i]);
            IDataRepository repository = Factory.CreateIDataRepository(args[1]);
            IDataRepositoryConnection connection = repository.ConnectToRepository();
            string homeDir = ((IDICOMHomeDir)repository).DICOMHomeDir;
            if (!homeDir.EndsWith("/", StringComparison.Ordinal)) homeDir += "/";

            // Additional files only when both a source folder and file patterns are given, as the export does.
            string sourceDir = DAIUtil.GetStringValue(inParams, AdditionalFilesSourceDirTag);
            string[] patterns = DAIUtil.GetStringArrayValue(inParams, AdditionalFilesTag);
            if (sourceDir != null && patterns != null)
            {
                IList fileNames;
                long size;
                FileCopyUtils.InitializeTransferAdditionalFiles(sourceDir, patterns, out fileNames, out size);
                bool toCD = FileCopyUtils.InsertedMediaIsCD(connection);
                foreach (string file in fileNames)
                    FileCopyUtils.TransferFile(connection, homeDir, sourceDir, DAIUtil.GetStringValue(inParams, AdditionalFilesTargetDirTag),
                        DAIUtil.GetStringValue(inParams, WritePolicyTag) ?? "DoNotOverwrite", file, toCD);
                output.WriteLine("additional files " + fileNames.Count + " (" + size + " bytes)");
            }

            if (IsTrue(inParams, DicomViewerRequiredTag))
            {
                FileCopyUtils.CopyDICOMViewer(homeDir);
                output.WriteLine("viewer copied");
            }

            if (!IsTrue(inParams, IHEMediaRequiredTag))
            {
                connection.CloseRepositoryConnection();
                return 0;
            }
            // The patients on the medium: the patient records of its DICOMDIR.
            var patients = new List<string[]>();
            IList children = connection.Root.Children;
            for (int i = 0; children != null && i < children.Count; i++)
            {
                var patient = (IDataObject)children[i];
                patients.Add(new[] { DAIUtil.GetStringValue(patient, 0x00100020u), DAIUtil.GetStringValue(patient, 0x00100010u) });
            }
            IHEMediaUtilities.CopyIHEInformation(homeDir);
            IHEMediaUtilities.FillTemplates(false, inParams, homeDir, patients, IHEMediaUtilities.SplitConstants.LastDisc);
            connection.CloseRepositoryConnection();
            output.WriteLine("IHE media files written for " + patients.Count + " patient(s)");
            return 0;
        }
    }
}
