/*
 * Defines this assembly's fixed set of log events as static fields. Each field is a LogEvent
 * created through the private constructor and registered through Init with the shared object
 * identifier, a per-event number and a name. Code such as the MPPS accumulator checks an event's
 * isOn before building a message and then hands the event to the Log methods.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer{
	/// <summary>
	/// The log events in this DLL.
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{
		/// <summary>
		/// Private, so the only instances are the static fields declared below.
		/// </summary>
		private LogEvent()
		{
		}

        /// <summary>
        /// Every event in this class passes this same value as the first Init argument, so events
        /// are told apart only by the second number and the name.
        /// </summary>
        private const int OID = 10210;  // Object Identifier;

		/// <summary>
		/// Numbers 0 to 17 run without gaps; a new general event would take the next free number,
		/// and reusing a number would give two fields the same identity under this object
		/// identifier.
		/// </summary>
		internal static readonly BaseLogEvent unknown						    = new LogEvent().Init( OID,     0 , "unknown");
		internal static readonly BaseLogEvent connectionAcceptor			    = new LogEvent().Init( OID,     1 , "connectionAcceptor");
		internal static readonly BaseLogEvent DICOMDIRGenerate				    = new LogEvent().Init( OID,     2 , "DICOMDIRGenerate");
		internal static readonly BaseLogEvent imageTransfer				        = new LogEvent().Init( OID,     3 , "imageTransfer");
		internal static readonly BaseLogEvent move							    = new LogEvent().Init( OID,     4 , "move");
		internal static readonly BaseLogEvent moveSCP						    = new LogEvent().Init( OID,     5 , "moveSCP");
		internal static readonly BaseLogEvent mppsAccumulator				    = new LogEvent().Init( OID,     6 , "mppsAccumulator");
		internal static readonly BaseLogEvent mppsPerformer				        = new LogEvent().Init( OID,     7 , "mppsPerformer");
		internal static readonly BaseLogEvent performer					        = new LogEvent().Init( OID,     8 , "performer");
		internal static readonly BaseLogEvent querySCP						    = new LogEvent().Init( OID,     9 , "querySCP");
		internal static readonly BaseLogEvent SCPPerformer					    = new LogEvent().Init( OID,     10 , "SCPPerformer");
		internal static readonly BaseLogEvent serviceSession					= new LogEvent().Init( OID,     11 , "serviceSession");
		/// <summary>
		/// The registered name is the string argument, not the field name, so this event appears as
		/// SKIP_OBJECT while the other names match their fields.
		/// </summary>
		internal static readonly BaseLogEvent skipObject						= new LogEvent().Init( OID,     12 , "SKIP_OBJECT");
		internal static readonly BaseLogEvent storageCommit					= new LogEvent().Init( OID,     13 , "storageCommit");
		internal static readonly BaseLogEvent dicomCopy						    = new LogEvent().Init( OID,     14 , "dicomCopy");
		internal static readonly BaseLogEvent dicomCopyDetail					= new LogEvent().Init( OID,     15 , "dicomCopyDetail");
        internal static readonly BaseLogEvent nactionDelegate                   = new LogEvent().Init( OID,     16 , "nactionDelegate");
        internal static readonly BaseLogEvent neventReport                      = new LogEvent().Init( OID,     17 , "neventReport");

		/// <summary>
		/// Sits outside both the 0–17 run and the 200 block.
		/// </summary>
		internal static readonly BaseLogEvent configurationError				= new LogEvent().Init( OID,     117 , "configurationError");

		// 200 level log events are used as Errors in SCP Service logs due to high verbosity of log events defined
		internal static readonly BaseLogEvent SOPClassNotSupported				= new LogEvent().Init( OID,     200 , "SOPClassNotSupported");
		/// <summary>
		/// Numbers 200 to 203 belong to the block described in the comment above, so only SCP
		/// service errors should be added here.
		/// </summary>
		internal static readonly BaseLogEvent notAllSOPTxSupported				= new LogEvent().Init( OID,     201 , "notAllSOPTxSupported");
		internal static readonly BaseLogEvent scRepIdNotConfigured				= new LogEvent().Init( OID,     202 , "scRepIdNotConfigured");
		internal static readonly BaseLogEvent mppsSopNotConfigured				= new LogEvent().Init( OID,     203 , "mppsSopNotConfigured");

	}
}
