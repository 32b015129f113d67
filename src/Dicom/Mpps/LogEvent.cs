/*
 * Log events for the MPPS namespace, all under group id 10170 with indexes 0 to 4. MppsExtractor
 * logs under mppsExtractor and checks its isOn before building messages. Only the first four
 * fields are readonly.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;


namespace    Zentevik.EvvaVex.Private.Connectivity.Dicom.Mpps
{
    public sealed class LogEvent : BaseLogEvent
    {
        private const int oid = 10170;

        private LogEvent()
        {
        }
        internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "unknown");
        internal static readonly BaseLogEvent mppsExtractor = new LogEvent().Init(oid, 1, "mppsExtractor");
        internal static readonly BaseLogEvent mppsRepository = new LogEvent().Init(oid, 2, "mppsRepository");
        internal static readonly BaseLogEvent mppsRepositoryConnection = new LogEvent().Init(oid, 3, "mppsRepositoryConnection");
        internal static BaseLogEvent mppsImportProcessor = new LogEvent().Init(oid, 4, "MPPSImportProcessor");
    }
}
