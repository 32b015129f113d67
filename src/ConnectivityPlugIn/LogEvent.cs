/*
 * Defines the log event categories for the connectivity plug-ins. Each category is a static
 * singleton of this class, created with the same OID, an index from 0 to 8 and a name. The private
 * constructor lets only these static fields create instances, and the plug-in classes pass the
 * matching field to every Log call.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    public sealed class LogEvent : BaseLogEvent
    {
        #region Constructors
       
        private const int OID = 70330;
        private LogEvent()
        {

        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Each field keeps its own index under the shared OID, so a new event needs an index that
        /// is not used yet.
        /// </summary>
        internal static BaseLogEvent movePlugin = new LogEvent().Init(OID, 0, "movePlugin");
        internal static BaseLogEvent accessPlugin = new LogEvent().Init(OID, 1, "accessPlugin");
        internal static BaseLogEvent storePlugin = new LogEvent().Init(OID, 2, "storePlugin");
        internal static BaseLogEvent remoteAccessPlugin = new LogEvent().Init(OID,3, "remoteAccessPlugin");
        internal static BaseLogEvent remoteStorePlugin = new LogEvent().Init(OID,4, "remoteStorePlugin");
        internal static BaseLogEvent deletePlugin = new LogEvent().Init(OID,
                                                  5, "deletePlugin");
        internal static BaseLogEvent remoteDeletePlugin = new LogEvent().Init(OID,
                                                  6, "remoteDeletePlugin");
        internal static BaseLogEvent fileSystemPlugin = new LogEvent().Init(OID,
                                                  7, "fileSystemPlugin");
        internal static BaseLogEvent remoteFileSystemPlugin = new LogEvent().Init(OID,
                                                  8, "remoteFileSystemPlugin");
        #endregion
    }
}
