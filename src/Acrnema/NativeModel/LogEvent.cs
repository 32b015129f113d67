using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel
{
    /// <summary>
    /// Defines a set of All Log Events that will occur in signgle layer.
    /// </summary>
    public sealed class LogEvent: BaseLogEvent
    {        
        /// <summary>
        /// Oid of Connectivity Layer
        /// </summary>
        private const int oid = 10040;

        #region constructor

        /// <summary>
        /// initializes logevent class object(user cannot create instance of this class)
        /// </summary>
        private LogEvent () {} 
        #endregion
        /// <summary>
        /// Unknow Log Event
        /// </summary>
        internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "UNKNOWN");
       
		/// <summary>
		/// To reflect changes to acrnema dd module
		/// </summary>
        internal static readonly BaseLogEvent datadictionary = new LogEvent().Init(oid, 1, "DATADICTIONARY");

        /// <summary>
        /// LocalStorage Non Recoverable error
        /// </summary>
        internal static readonly BaseLogEvent lsNonRecoverable = new LogEvent().Init(oid, 2, "LS_NON_RECOVERABLE");        
    }
}
