/*
 * Defines the log events for the DataObject namespace. The constructor is private, so only this
 * class creates them. Init gives each event the shared group id 10140, its own index from 0 to 6
 * and a name. The first two fields are readonly and the other five are plain static fields.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;


namespace    Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    public sealed class LogEvent : BaseLogEvent
    {
        private const int oid = 10140;

        private LogEvent()
        {
        }

        internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "unknown");
        internal static readonly BaseLogEvent accessor = new LogEvent().Init(oid, 1, "accessor");
        internal static BaseLogEvent dataAttribute = new LogEvent().Init(oid, 2, "dataAttribute");
        internal static BaseLogEvent dataDictionaryNotPresent = new LogEvent().Init(oid, 3, "dataDictionaryNotPresent");
        internal static BaseLogEvent dataObject = new LogEvent().Init(oid, 4, "dataObject");
        internal static BaseLogEvent verifier = new LogEvent().Init(oid, 5, "verifier");
        internal static BaseLogEvent verifierDetails = new LogEvent().Init(oid, 6, "verifierDetails");



    }
}
