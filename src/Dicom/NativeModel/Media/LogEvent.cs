/*
 * Defines the fixed set of log categories for the media code as static BaseLogEvent instances.
 * Each one is built by Init with the shared group number OID, its own index from 0 to 4, and a
 * name.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    public sealed class LogEvent : BaseLogEvent
    {
        private const int OID = 0x2744;//10180

        /// <summary>
        /// Private, so the five static fields below are the only instances.
        /// </summary>
        private LogEvent()
        {
        }

    	internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");
        internal static readonly BaseLogEvent dicomdir = new LogEvent().Init(OID, 1, "DICOMDIR");
        internal static readonly BaseLogEvent dicomMedia = new LogEvent().Init(OID, 2, "DICOMMEDIA");
        internal static readonly BaseLogEvent dicomDetails = new LogEvent().Init(OID, 3, "DICOM_DETAILS");
        internal static readonly BaseLogEvent timing = new LogEvent().Init(OID, 4, "TIMING");
    }
}
