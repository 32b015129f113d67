/*
 * Log events for the query namespace: a single unknown event, index 0 in group 10160.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;


namespace    Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query
{
    public sealed class LogEvent : BaseLogEvent
    {
        private const int oid = 10160;

        private LogEvent()
        {
        }

        internal static readonly BaseLogEvent unknown = new LogEvent().Init( oid , 0 , "unknown" );
    }
}
