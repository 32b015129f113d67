using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim
{
    /// <summary>
    /// Defines a set of All Log Events that will occur in ACRNEMA-PIIM Connectivity layer..
    /// </summary>
    public sealed class LogEvent : BaseLogEvent
    {
        /// <summary>
        /// Oid of this Layer
        /// </summary>
        private const int oid = 10050;
        #region constructor

        /// <summary>
        /// initializes logevent class object(user cannot create instance of this class)
        /// </summary>
        private LogEvent()
        {
        } 
        #endregion

        /// <summary>
        /// Unknow Log Event
        /// </summary>
        internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "UNKNOWN");

        /// <summary>
        /// Acr-Nema Series Log Event
        /// </summary>
        internal static readonly BaseLogEvent acrnemaSeries = new LogEvent().Init(oid, 1, "ACRNEMA_SERIES");

        /// <summary>
        /// Decorator Log Event
        /// </summary>
        internal static readonly BaseLogEvent Decorator = new LogEvent().Init(oid, 2, "DECORATOR");

        /// <summary>
        /// DORLELIO Converter Log Event
        /// </summary>
        internal static readonly BaseLogEvent pmsconverter = new LogEvent().Init(oid, 3, "PMSCONVERTOR");

        /// <summary>
        /// Acrnema Query Log Event
        /// </summary>
        internal static readonly BaseLogEvent query = new LogEvent().Init(oid, 4, "QUERY");

        /// <summary>
        /// TypeMismatch Log Event
        /// </summary>
        internal static readonly BaseLogEvent typemismatch = new LogEvent().Init(oid, 5, "TYPEMISMATCH"); 
    }
}
