// Stand-in for the platform's audit trail component: writes each audit record, with its nested objects, to the "AuditTrail" log event and, when the setting Audit.File names one, appends it to that file.
using System;
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public class AuditTrail : IAuditTrail
    {
        private static readonly BaseLogEvent auditEvent = new BaseLogEvent().Init(1, 2, "AuditTrail");
        private static readonly object fileLock = new object();

        public IDataObjectReadAccess Context { get; set; }

        public void Audit(IDataObject auditRecord)
        {
            if (auditRecord == null)
                return;
            StringBuilder text = new StringBuilder();
            if (Context is IDataObject)
                Append(text, (IDataObject)Context, "");
            Append(text, auditRecord, "");
            Log.LogInfoAlways(auditEvent, text.ToString());
            string file = Wall.RootGetString("Audit", "File", null);
            if (!string.IsNullOrEmpty(file))
            {
                lock (fileLock)
                    File.AppendAllText(file, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
        }

        private static void Append(StringBuilder text, IDataObject record, string indent)
        {
            text.Append(record.Type ?? "?").Append(" {");
            foreach (uint tag in record.AttributeTags)
            {
                text.Append(' ').Append(indent).Append(tag.ToString("X8")).Append('=');
                IDataObject[] items = record.GetDataObject(tag);
                if (items != null)
                {
                    foreach (IDataObject item in items)
                        if (item != null) Append(text, item, indent);
                    continue;
                }
                Array values = (Array)record.GetString(tag) ?? (Array)record.GetInt32(tag) ?? (Array)record.GetUInt16(tag)
                    ?? (Array)record.GetInt16(tag) ?? (Array)record.GetUInt32(tag) ?? (Array)record.GetInt64(tag) ?? (Array)record.GetDataROID(tag);
                if (values == null)
                    continue;
                string[] parts = new string[values.Length];
                for (int i = 0; i < values.Length; i++)
                    parts[i] = System.Convert.ToString(values.GetValue(i));
                text.Append(string.Join("\\", parts));
            }
            text.Append(" }");
        }
    }
}
