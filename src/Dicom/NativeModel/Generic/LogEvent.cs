using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Generic
{
    /// <summary>
    /// LogEvent class hold list of logs for Dicom.
    /// </summary>
    internal class LogEvent : BaseLogEvent
    {
        #region private constructor

        /// <summary>
        /// Prevents a default instance of the LogEvent class from being created.
        /// </summary>
        private LogEvent()
        {
        }

        #endregion private constructor

        #region public static LogEvent fields

        /// <summary>
        /// LE for UNKNOWN.
        /// </summary>
        internal new static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");
        /// <summary>
        /// LE for the Dicom object to PDO.
        /// </summary>
        internal static readonly BaseLogEvent dicomObjectToPDO = new LogEvent().Init(OID, 1, "dicomObjectToPDO");
        /// <summary>
        /// LE for the DAI start repository.
        /// </summary>
        internal static readonly BaseLogEvent daiStarRepository = new LogEvent().Init(OID, 2, "daiStarRepository");
        /// <summary>
        /// LE for the dai repository connection.
        /// </summary>
        internal static readonly BaseLogEvent daiStarRepositoryConnection = new LogEvent().Init(OID, 3, "daiStarRepositoryConnection");
        /// <summary>
        /// LE for the bulk data wrapper.
        /// </summary>
        internal static readonly BaseLogEvent bulkDataWrapper = new LogEvent().Init(OID, 4, "bulkDataWrapper");
        /// <summary>
        /// LE for the Root dataobject on Dicome object
        /// </summary>
        internal static readonly BaseLogEvent rootDataObjectOnDicomObject = new LogEvent().Init(OID, 5, "RootDataObjectOnDicomObject");
        /// <summary>
        /// LE for performance time.
        /// </summary>
        internal static readonly BaseLogEvent performanceTimers = new LogEvent().Init(OID, 6, "performanceTimers");
        #endregion public static LogEvent fields

        #region private constants

        /// <summary>
        /// Owner id shared by all events below. The numbers 0 to 6 identify each event within this
        /// owner, so a new event needs the next unused number.
        /// </summary>
        private const int OID = 10176;

        #endregion private constants
    }
}
