/*
 * Declares the fixed set of log events that the MOD access classes check through isOn before
 * logging; each is an instance sharing one OID and carrying its own index and name.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
    /// <summary>
    /// LogEvents for Connectivity
    /// </summary>
    public sealed class LogEvent : BaseLogEvent
    {
        const int OID = 10020;

        /// <summary>
        /// Private, so the static fields below are the only instances; each one is built and then
        /// set up through Init.
        /// </summary>
        LogEvent() { }

        internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");
        internal static readonly BaseLogEvent abnormal = new LogEvent().Init(OID, 1, "ABNORMAL");

        internal static readonly BaseLogEvent decoding = new LogEvent().Init(OID, 2, "DECODING");
        internal static readonly BaseLogEvent decodingAttr = new LogEvent().Init(OID, 3, "DECODING_ATTR");
        internal static readonly BaseLogEvent keydirInfo = new LogEvent().Init(OID, 4, "KEYDIR_INFO");
        internal static readonly BaseLogEvent lsWarning = new LogEvent().Init(OID, 5, "LS_WARNING");
        internal static readonly BaseLogEvent mediaAccess = new LogEvent().Init(OID, 6, "MEDIA_ACCESS");
        internal static readonly BaseLogEvent objectDump = new LogEvent().Init(OID, 7, "OBJECT_DUMP");
        internal static readonly BaseLogEvent volumeInfo = new LogEvent().Init(OID, 8, "VOLUME_INFO");
    }
}
