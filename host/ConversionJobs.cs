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
            for (int i = 4; i < args.Count; i++) SetPath(context, args[i]);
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
                IDataObjectModify resultMeta = meta;
                DAIUtil.SetStringValue(resultMeta, 0x00020002u, sopClass);
                DAIUtil.SetStringValue(resultMeta, 0x00020003u, sopInstance);
                DAIUtil.SetStringValue(resultMeta, 0x00020010u, "1.2.840.10008.1.2.1");
                var written = results[i] as IDataObjectModify
                    ?? (IDataObjectModify)DataItemsFactoryUtil.CopyDataObject(results[i], DAIDictionaryUtil.DICOMDictionary, "DICOM");
                string target = Path.Combine(outDir, sopInstance + ".dcm");
                file.WriteDataObject(target, resultMeta, written);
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

        /// <summary>TAG/TAG/.../TAG=A\B: the last tag's string values, in data objects made for the tags before it.</summary>
        private static void SetPath(IDataObject context, string assignment)
        {
            int eq = assignment.IndexOf('=');
            string[] tags = assignment.Substring(0, eq).Split('/');
            IDataObject target = context;
            for (int i = 0; i < tags.Length - 1; i++)
            {
                uint tag = HostConfig.ParseTag(tags[i], 0);
                IDataObject inner = DAIUtil.GetDataObjectValue(target, tag);
                if (inner == null)
                {
                    inner = DataItemsFactoryUtil.CreateIDataObject((Broker)null);
                    inner.Init((string)null);
                    DAIUtil.SetDataObjectValue(target, tag, inner);
                }
                target = inner;
            }
            target.SetString(HostConfig.ParseTag(tags[tags.Length - 1], 0), 0, 0, assignment.Substring(eq + 1).Split('\\'));
        }
    }
}
