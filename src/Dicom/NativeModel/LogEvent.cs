/*
 * Log event identifiers for the native model code, each built from the shared OID plus its own
 * index and name.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel
{
    public sealed class LogEvent : BaseLogEvent
    {
        private const int OID = 10175;

        internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");
        internal static readonly BaseLogEvent dicomDictionaryFactory = new LogEvent().Init(OID, 1, "DICOM_DICTIONARY_FACTORY");

        private LogEvent()
        {
        }
    }
}
