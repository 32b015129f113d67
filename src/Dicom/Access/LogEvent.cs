/*
 * Defines the closed set of log event categories for the DICOM access code. Each is a LogEvent
 * built by chaining Init on a new instance with the shared group id, a numeric event id and a
 * name. Callers such as MediaDevice and MediaEventsHelperForMOD test an event's isOn flag before
 * building a message for Log.LogInfo. The private constructor means these static instances are the
 * only ones.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
	
	/// <summary>
	/// These are all the log events this component kicks out.
	/// </summary>
	public sealed class LogEvent: BaseLogEvent {

		/// <summary>
		/// oid is a const, so its value is substituted at compile time and is valid here even
		/// though it is declared below. If it were a non-const static field, it would still be zero
		/// when these initializers run, because static initializers execute in textual order. IDs 0
		/// to 23 are contiguous.
		/// </summary>
		internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid,  0, "unknown");
		internal static readonly BaseLogEvent abnormal = new LogEvent().Init(oid,  1, "abnormal");
		internal static readonly BaseLogEvent associateDetails = new LogEvent().Init(oid,  2, "associateDetails");
		internal static readonly BaseLogEvent compressor = new LogEvent().Init(oid,  3, "compressor");
		internal static readonly BaseLogEvent decoding = new LogEvent().Init(oid,  4, "decoding");
		internal static readonly BaseLogEvent decompressor = new LogEvent().Init(oid,  5, "decompressor");
		internal static readonly BaseLogEvent dicomDir = new LogEvent().Init(oid,  6, "dicomDir");
		internal static readonly BaseLogEvent dicomMessageTracking = new LogEvent().Init(oid,  7, "dicomMessageTracking");
		internal static readonly BaseLogEvent dulViolation = new LogEvent().Init(oid,  8, "dulViolation");
		internal static readonly BaseLogEvent encoding = new LogEvent().Init(oid,  9, "encoding");
		internal static readonly BaseLogEvent mediaAccess = new LogEvent().Init(oid, 10, "mediaAccess");
		internal static readonly BaseLogEvent objectDump = new LogEvent().Init(oid, 11, "objectDump");
		internal static readonly BaseLogEvent peer = new LogEvent().Init(oid, 12, "peer");
		internal static readonly BaseLogEvent state = new LogEvent().Init(oid, 13, "state");
		internal static readonly BaseLogEvent stateDetails = new LogEvent().Init(oid, 14, "stateDetails");
		internal static readonly BaseLogEvent timing = new LogEvent().Init(oid, 15, "timing");
		internal static readonly BaseLogEvent TLSTrace = new LogEvent().Init(oid, 16, "TLSTrace");
		internal static readonly BaseLogEvent associationManagementDetails = new LogEvent().Init(oid, 17, "associationManagementDetails"); 
		internal static readonly BaseLogEvent dicomPduTracking = new LogEvent().Init(oid, 18, "dicomPduTracking");
		internal static readonly BaseLogEvent networkNodeConfiguration = new LogEvent().Init(oid, 19, "networkNodeConfiguration");
		internal static readonly BaseLogEvent dicomLog = new LogEvent().Init(oid, 20, "dicomLog");
		/// <summary>
		/// The name passed to Init is "extensibleFileDevice", not the field name. The same holds
		/// for extFileConnection on the next line.
		/// </summary>
		internal static readonly BaseLogEvent extFileDevice = new LogEvent().Init(oid, 21, "extensibleFileDevice");
		internal static readonly BaseLogEvent extFileConnection = new LogEvent().Init(oid, 22, "extensibleFileConnection");
		internal static readonly BaseLogEvent accessor = new LogEvent().Init(oid, 23, "accessor");

		// this is a list of the the message strings matching IOException messages
		internal static readonly BaseLogEvent unreachableHost = new LogEvent().Init(oid, 102, "unreachableHost");
		/// <summary>
		/// IDs 100, 101 and 104 to 109 are unassigned. Any new entry must pick an ID not already
		/// used in this class.
		/// </summary>
		internal static readonly BaseLogEvent ipV4ipV6Mismatch = new LogEvent().Init(oid, 103, "ipV4ipV6Mismatch");

		/// <summary>
		/// IDs 110 to 116 form one contiguous block of network failure events.
		/// </summary>
		internal static readonly BaseLogEvent accessDenied = new LogEvent().Init(oid, 110, "accessDenied");
		internal static readonly BaseLogEvent addressInUse = new LogEvent().Init(oid, 111, "addressInUse");
		internal static readonly BaseLogEvent hostNotFound = new LogEvent().Init(oid, 112, "hostNotFound");
		internal static readonly BaseLogEvent networkDown = new LogEvent().Init(oid, 113, "networkDown");
		internal static readonly BaseLogEvent connectionRefused = new LogEvent().Init(oid, 114, "connectionRefused");
		internal static readonly BaseLogEvent connectionAborted = new LogEvent().Init(oid, 115, "connectionAborted");
		internal static readonly BaseLogEvent timedOut = new LogEvent().Init(oid, 116, "timedOut");

		/// <summary>
		/// IDs 200 to 204 are taken, leaving 205 up to the 299 ceiling for new entries.
		/// </summary>
		internal static readonly BaseLogEvent associationSummary = new LogEvent().Init(oid, 200, "associationSummary");

		internal static readonly BaseLogEvent secureSocketCreateFailed = new LogEvent().Init(oid, 201, "secureSocketCreateFailed");

		internal static readonly BaseLogEvent invalidHost = new LogEvent().Init(oid, 202, "invalidHost");

		internal static readonly BaseLogEvent socketAccessDenied = new LogEvent().Init(oid, 203, "socketAccessDenied");

		internal static readonly BaseLogEvent ioException = new LogEvent().Init(oid, 204, "ioException");
				
		// DO NOT consume event IDs above 299
		private const int oid = 10130;

		// don't want anyone else hacking a LogEvent.
		private LogEvent() {
		}
	}
}
