/*
 * Declares the log event categories for the DICOM network components as static fields of one
 * sealed subclass of BaseLogEvent. The static constructor builds each one by calling Init with the
 * shared OID 10200, a numeric code and a name that matches the field. Callers such as the worklist
 * connection check a field's isOn before logging to it. The constructor is private, so the static
 * constructor is the only place instances are made. The fields are readonly, so each category is
 * fixed once the type is initialised.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	#region Namespaces

    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

	#endregion

	/// <summary>
	/// <see cref="BaseLogEvent"></see>
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{
		/// <summary>
        /// OID
		/// </summary>
		private const int OID = 10200;

	    /// <summary>
	    /// Code 0, the only category with that code in this class.
	    /// </summary>
	    internal static readonly BaseLogEvent unknown;

	    /// <summary>
	    /// Log level given to a data-object verifier: errors and removed attributes are logged as warnings.
	    /// </summary>
	    internal const int warning = 2;

		#region Constructors

		/// <summary>
		/// Private, so no code outside this class can add categories.
		/// </summary>
		private LogEvent()
		{
		}

		#region PATCH MECH 3.0

		/// <summary>
		/// Codes 1 to 16 in the shown assignments are consecutive, one per field in this group up
		/// to protocolTiming.
		/// </summary>
		internal static readonly BaseLogEvent dicomConnection;

		internal static readonly BaseLogEvent dicomEchoSCP;

		internal static readonly BaseLogEvent dicomEchoSCU;

		internal static readonly BaseLogEvent dicomFindSCU;

		internal static readonly BaseLogEvent dicomFindWorklistSCU;

		internal static readonly BaseLogEvent dicomFindWorklistSCUDetails;

		internal static readonly BaseLogEvent dicomRequest;

		internal static readonly BaseLogEvent dicomResponse;

		internal static readonly BaseLogEvent dicomDataQueryExpressionFactory;

		internal static readonly BaseLogEvent Internal;

		internal static readonly BaseLogEvent move;

		internal static readonly BaseLogEvent moveStore;

		internal static readonly BaseLogEvent repository;

		internal static readonly BaseLogEvent repositoryConnection;

		internal static readonly BaseLogEvent auditTrail;

		internal static readonly BaseLogEvent protocolTiming;

		internal static readonly BaseLogEvent sopClassNotSupported;

		internal static readonly BaseLogEvent aeTitleNotRecognized;

		#endregion

		/// <summary>
		/// These categories use the 200–212 range, which keeps them apart from the 0–16 and 106–107
		/// codes below.
		/// </summary>
		internal static readonly BaseLogEvent connectFailed;

		internal static readonly BaseLogEvent pushFailed;

		internal static readonly BaseLogEvent requestReadFailed;

		internal static readonly BaseLogEvent cantStore;

		internal static readonly BaseLogEvent printGeneric;

		internal static readonly BaseLogEvent printNoMedia;

		internal static readonly BaseLogEvent printNoStock;

		internal static readonly BaseLogEvent printJam;

		internal static readonly BaseLogEvent printNoSupplyMag;

		internal static readonly BaseLogEvent printCoverOpen;

		internal static readonly BaseLogEvent printCheck;

		internal static readonly BaseLogEvent printChemical;

		internal static readonly BaseLogEvent printReceiverFull;


		#endregion

		#region Static Constructors

		/// <summary>
		/// Every field is assigned here exactly once. A new category needs both a field declaration
		/// and an Init line with an unused code, or it stays null.
		/// </summary>
		static LogEvent()
		{
			// The numeric second argument is the code within OID 10200. The string is the name and
			// always matches the field name.
			connectFailed = new LogEvent().Init(OID, 200, "connectFailed");
			pushFailed = new LogEvent().Init(OID, 201, "pushFailed");
			requestReadFailed = new LogEvent().Init(OID, 202, "requestReadFailed");
			cantStore = new LogEvent().Init(OID, 203, "cantStore");
			printGeneric = new LogEvent().Init(OID, 204, "printGeneric");
			printNoMedia = new LogEvent().Init(OID, 205, "printNoMedia");
			printNoStock = new LogEvent().Init(OID, 206, "printNoStock");
			printJam = new LogEvent().Init(OID, 207, "printJam");
			printNoSupplyMag = new LogEvent().Init(OID, 208, "printNoSupplyMag");
			printCoverOpen = new LogEvent().Init(OID, 209, "printCoverOpen");
			printCheck = new LogEvent().Init(OID, 210, "printCheck");
			printChemical = new LogEvent().Init(OID, 211, "printChemical");
			printReceiverFull = new LogEvent().Init(OID, 212, "printReceiverFull");

			#region Mip 3.0

			// The order of assignment doesn't matter, because nothing can read the fields until
			// the static constructor has finished.
			unknown = new LogEvent().Init(OID, 0, "unknown");
			dicomConnection = new LogEvent().Init(OID, 1, "dicomConnection");
			dicomEchoSCP = new LogEvent().Init(OID, 2, "dicomEchoSCP");
			dicomEchoSCU = new LogEvent().Init(OID, 3, "dicomEchoSCU");
			dicomFindSCU = new LogEvent().Init(OID, 4, "dicomFindSCU");
			dicomFindWorklistSCU = new LogEvent().Init(OID, 5, "dicomFindWorklistSCU");
			dicomFindWorklistSCUDetails = new LogEvent().Init(OID, 6, "dicomFindWorklistSCUDetails");
			dicomRequest = new LogEvent().Init(OID, 7, "dicomRequest");
			dicomResponse = new LogEvent().Init(OID, 8, "dicomResponse");
			dicomDataQueryExpressionFactory = new LogEvent().Init(OID, 9, "dicomDataQueryExpressionFactory");
			Internal = new LogEvent().Init(OID, 10, "Internal");
			move = new LogEvent().Init(OID, 11, "move");
			moveStore = new LogEvent().Init(OID, 12, "moveStore");
			repository = new LogEvent().Init(OID, 13, "repository");
			repositoryConnection = new LogEvent().Init(OID, 14, "repositoryConnection");
			auditTrail = new LogEvent().Init(OID, 15, "auditTrail");
			protocolTiming = new LogEvent().Init(OID, 16, "protocolTiming");
			// Codes 106 and 107 break the consecutive run, so the next free code after
			// protocolTiming is 17.
			sopClassNotSupported = new LogEvent().Init(OID, 106, "sopClassNotSupported");
			aeTitleNotRecognized = new LogEvent().Init(OID, 107, "aeTitleNotRecognized");

			#endregion
		}

		#endregion
	}
}
