/*
 * Defines the log events for this component as static fields, each created once through Init with
 * the shared OID, its own number and a name. Other classes pass these fields to the Log methods
 * and check them before logging, as HierarchicalCache does with hierarchicalCache.isOn.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

	/// <summary> 
	/// Sealed class containing all message definitions for logging according to MIP standard.  
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{
		/// <summary>
		/// The private constructor means only this class's own static initializers create
		/// instances, so the set of events is fixed here.
		/// </summary>
		private LogEvent(){}

		/// <summary>
		/// Every event in this class shares this OID and is told apart by Init's second argument.
		/// </summary>
		private const int OID = 10220;

		internal static readonly BaseLogEvent unknown				= new LogEvent().Init(OID,  0, "unknown");
		internal static readonly BaseLogEvent decorater				= new LogEvent().Init(OID,  1, "decorater");
		internal static readonly BaseLogEvent dicomconnection		= new LogEvent().Init(OID,  2, "dicomconnection");
		/// <summary>
		/// HierarchicalCache checks this event's isOn before writing each info message, and Failure
		/// logs its non-recoverable errors under it.
		/// </summary>
		internal static readonly BaseLogEvent hierarchicalCache		= new LogEvent().Init(OID,  3, "hierarchicalCache"); 
		internal static readonly BaseLogEvent moveController		= new LogEvent().Init(OID,  4, "moveController");
		internal static readonly BaseLogEvent mppsController		= new LogEvent().Init(OID,  5, "mppsController");
		internal static readonly BaseLogEvent dorlelioConverter			= new LogEvent().Init(OID,  6, "dorlelioConverter");
		/// <summary>
		/// The name passed here is "pmscreate", not the field's name, so log output shows that
		/// string; the same applies to the other fields whose name argument differs.
		/// </summary>
		internal static readonly BaseLogEvent dorlelioCreate				= new LogEvent().Init(OID,  7, "pmscreate");
		internal static readonly BaseLogEvent dorlelioDelete				= new LogEvent().Init(OID,  8, "pmsdelete");
		internal static readonly BaseLogEvent dorlelioDicomCodec			= new LogEvent().Init(OID,  9, "dorlelioDicomCodec");
		/// <summary>
		/// Each field has its own number under this OID. Number 10 is not used here, and neither
		/// are 25 through 61, which matters when picking a number for a new event.
		/// </summary>
		internal static readonly BaseLogEvent dorlelioDictionaryFactory	= new LogEvent().Init(OID, 11, "dorlelioDictionaryFactory");
		internal static readonly BaseLogEvent query					= new LogEvent().Init(OID, 12, "query");
		internal static readonly BaseLogEvent queryRequest			= new LogEvent().Init(OID, 13, "queryrequest");
		internal static readonly BaseLogEvent queryController		= new LogEvent().Init(OID, 14, "queryController");
		internal static readonly BaseLogEvent repository			= new LogEvent().Init(OID, 15, "repository");
		internal static readonly BaseLogEvent repositoryConnection	= new LogEvent().Init(OID, 16, "repositoryConnection");
		internal static readonly BaseLogEvent repositoryDetails		= new LogEvent().Init(OID, 17, "repositoryDetails");
		internal static readonly BaseLogEvent serviceSession			= new LogEvent().Init(OID, 18, "servicesession");
		internal static readonly BaseLogEvent skipObject				= new LogEvent().Init(OID, 19, "skipObject");
		internal static readonly BaseLogEvent typeMismatch		= new LogEvent().Init(OID, 20, "typemismatch");
		internal static readonly BaseLogEvent frameAccess			= new LogEvent().Init(OID, 21, "frameAccess");		
		internal static readonly BaseLogEvent filtering			= new LogEvent().Init(OID, 22, "filtering"); 
		internal static readonly BaseLogEvent touchDirInfo		= new LogEvent().Init(OID, 23, "touchDirInfo");
		internal static readonly BaseLogEvent decoraterDetail	= new LogEvent().Init(OID, 24, "decorater_detail");

		internal static readonly BaseLogEvent dorlelioFrameCodec			= new LogEvent().Init(OID, 62, "pmsframecodec");
		internal static readonly BaseLogEvent dorlelioVoxelCodec			= new LogEvent().Init(OID, 63, "pmsvoxelcodec");

		internal static readonly BaseLogEvent dorlelioVolumeCodec		= new LogEvent().Init(OID,	64,	"dorlelioVolumeCodec");  

			
		internal static readonly BaseLogEvent dorlelioPerformanceTimer   = new LogEvent().Init(OID, 65, "dorlelioPerformanceTimer");


		internal static readonly BaseLogEvent preLoadHeader = new LogEvent().Init(OID, 66, "preLoadHeader");
	}
}
