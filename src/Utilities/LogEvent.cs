/*
 * Defines the connectivity log events as static LogEvent instances. Each is built through the
 * private constructor and initialised with the shared oid, its own number and a name string.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// The constructor is private, so the entries below are the only LogEvent instances.
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{
		/// <summary>
		/// Every entry shares this value; the second Init argument tells the entries apart.
		/// </summary>
		private const int oid = 10750;

		private LogEvent()
		{

		}

		/// <summary>
		/// Init is called on the new instance and its result is stored, which is why each field is
		/// typed as BaseLogEvent.
		/// </summary>
		internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "unknown");

		internal static readonly BaseLogEvent charsetDetails = new LogEvent().Init(oid, 1, "charsetDetails");

		/// <summary>
		/// The numbers listed skip 2, 201, 210, 246 and 249. Check this list before choosing a
		/// number for a new entry.
		/// </summary>
		internal static readonly BaseLogEvent nameMatching = new LogEvent().Init(oid, 3, "NAME_MATCHING");

		/// <summary>
		/// The name string differs from the field name, so log searches must use
		/// "PMSLEVEL_DETAILS".
		/// </summary>
		internal static readonly BaseLogEvent detailsDORLELIOLevel = new LogEvent().Init(oid, 4, "PMSLEVEL_DETAILS");

		internal static readonly BaseLogEvent anonymizePlugIn = new LogEvent().Init(oid, 5, "AnonymizePlugIn");

		internal static readonly BaseLogEvent anonymizeController = new LogEvent().Init(oid, 6, "AnonymizeController");

		internal static readonly BaseLogEvent fileCopyUtils = new LogEvent().Init(oid, 7, "FileCopyUtils");
		
		/// <summary>
		/// Both this entry and the next carry QStore names, although their fields are named for
		/// service and hardware failures.
		/// </summary>
		internal static readonly BaseLogEvent serviceFailure = new LogEvent().Init(oid, 8, "QStore_service");

		internal static readonly BaseLogEvent hardwareNotConnected = new LogEvent().Init(oid, 9, "QStore_service_Initialization");

		internal static readonly BaseLogEvent multipleConversion = new LogEvent().Init(oid, 10, "MultipleConversion");

		/// <summary>
		/// From this entry on, the fields are not readonly and can be reassigned; the ten entries
		/// above are readonly.
		/// </summary>
		internal static BaseLogEvent bindingUtilities = new LogEvent().Init(oid, 11, "bindingUtilities");

        /// <summary>
        /// The 200 range begins here. Each Remote entry further down is its local counterpart plus
        /// 9: noResources 202 pairs with noResourcesRemote 211.
        /// </summary>
        internal static BaseLogEvent genericError = new LogEvent().Init(oid, 200, "genericError");
        
        internal static BaseLogEvent noResources = new LogEvent().Init(oid, 202, "noResources");
    	
		internal static BaseLogEvent findNoSOP = new LogEvent().Init(oid, 203, "findNoSOP");
    	
		internal static BaseLogEvent findCantProcess = new LogEvent().Init(oid, 204, "findCantProcess");
    	
		internal static BaseLogEvent remoteCancelled = new LogEvent().Init(oid, 205, "remoteCancelled");
    	
		internal static BaseLogEvent moveDestUnknown = new LogEvent().Init(oid, 206, "moveDestUnknown");
    	
		/// <summary>
		/// The rejection entries carry separate numbers for the calling and called AE titles.
		/// </summary>
		internal static BaseLogEvent rejectBadCallingAET = new LogEvent().Init(oid, 207, "rejectBadCallingAET");
    	
		internal static BaseLogEvent rejectBadCalledAET = new LogEvent().Init(oid, 208, "rejectBadCalledAET");
    	
		internal static BaseLogEvent associationError = new LogEvent().Init(oid, 209, "associationError");
    	
		/// <summary>
		/// The Remote entries 211 to 215 follow the same order as the local entries 202 to 206.
		/// </summary>
		internal static BaseLogEvent noResourcesRemote = new LogEvent().Init(oid, 211, "noResourcesRemote");
    	
		internal static BaseLogEvent findNoSOPRemote = new LogEvent().Init(oid, 212, "findNoSOPRemote");
    	
		internal static BaseLogEvent findCantProcessRemote = new LogEvent().Init(oid, 213, "findCantProcessRemote");
    	
		internal static BaseLogEvent remoteCancelledRemote = new LogEvent().Init(oid, 214, "remoteCancelledRemote");
    	
		internal static BaseLogEvent moveDestUnknownRemote = new LogEvent().Init(oid, 215, "moveDestUnknownRemote");
    	
		/// <summary>
		/// Entries 216 to 226 cover socket-level TLS conditions. The certificate and negotiation
		/// entries follow.
		/// </summary>
		internal static BaseLogEvent tlsInvalidSocket = new LogEvent().Init(oid, 216, "tlsInvalidSocket");
    	
		internal static BaseLogEvent tlsSocketAccess = new LogEvent().Init(oid, 217, "tlsSocketAccess");
    	
		internal static BaseLogEvent tlsSocketAddressInUse = new LogEvent().Init(oid, 218, "tlsSocketAddressInUse");
    	
		internal static BaseLogEvent tlsSocketBlockedSocket = new LogEvent().Init(oid, 219, "tlsSocketBlockedSocket");
    	
		internal static BaseLogEvent tlsSocketConRefused = new LogEvent().Init(oid, 220, "tlsSocketConRefused");
    	
		internal static BaseLogEvent tlsSocketHostUnreachable = new LogEvent().Init(oid, 221, "tlsSocketHostUnreachable");
    	
		internal static BaseLogEvent tlsSocketInvalidAddress = new LogEvent().Init(oid, 222, "tlsSocketInvalidAddress");
    	
		internal static BaseLogEvent tlsSocketConAborted = new LogEvent().Init(oid, 223, "tlsSocketConAborted");
    	
		internal static BaseLogEvent tlsSocketTimedOut = new LogEvent().Init(oid, 224, "tlsSocketTimedOut");
    	
		internal static BaseLogEvent tlsSocketNetDown = new LogEvent().Init(oid, 225, "tlsSocketNetDown");
    	
		internal static BaseLogEvent tlsGeneric = new LogEvent().Init(oid, 226, "tlsGeneric");
    	
		/// <summary>
		/// Entries 227 to 240 cover certificate, negotiation and authentication failures.
		/// </summary>
		internal static BaseLogEvent tlsErrBadCertificate = new LogEvent().Init(oid, 227, "tlsErrBadCertificate");
    	
		internal static BaseLogEvent tlsErrCertificateNotFound = new LogEvent().Init(oid, 228, "tlsErrCertificateNotFound");
    	
		internal static BaseLogEvent tlsErrNegotiate = new LogEvent().Init(oid, 229, "tlsErrNegotiate");
    	
		internal static BaseLogEvent tlsGenericSocket = new LogEvent().Init(oid, 230, "tlsGenericSocket");
    	
		internal static BaseLogEvent tlsErrAuthentication = new LogEvent().Init(oid, 231, "tlsErrAuthentication");
    	
		internal static BaseLogEvent tlsErrCertCnNoMatch = new LogEvent().Init(oid, 232, "tlsErrCertCnNoMatch");
    	
		internal static BaseLogEvent tlsErrCertExpired = new LogEvent().Init(oid, 233, "tlsErrCertExpired");
    	
		internal static BaseLogEvent tlsErrCertUntrustedRoot = new LogEvent().Init(oid, 234, "tlsErrCertUntrustedRoot");
    	
		internal static BaseLogEvent tlsErrAuthUsageWrong = new LogEvent().Init(oid, 235, "tlsErrAuthUsageWrong");
    	
		internal static BaseLogEvent tlsErrAuthCertNotFound = new LogEvent().Init(oid, 236, "tlsErrAuthCertNotFound");
    	
		internal static BaseLogEvent tlsErrAuthCertNotInChain = new LogEvent().Init(oid, 237, "tlsErrAuthCertNotInChain");
    	
		internal static BaseLogEvent tlsErrAuthCertNotInTrust = new LogEvent().Init(oid, 238, "tlsErrAuthCertNotInTrust");
    	
		internal static BaseLogEvent tlsErrAuthSelfsigCertNotAllowed = new LogEvent().Init(oid, 239, "tlsErrAuthSelfsigCertNotAllowed");
    	
		internal static BaseLogEvent tlsErrAuthGeneric = new LogEvent().Init(oid, 240, "tlsErrAuthGeneric");
    	
		/// <summary>
		/// Entries 241 to 254 are media errors. Their field names are capitalised, and each name
		/// string equals its field name.
		/// </summary>
		internal static BaseLogEvent MediaWriteProtected = new LogEvent().Init(oid, 241, "MediaWriteProtected");

		internal static BaseLogEvent MediaNoSpace = new LogEvent().Init(oid, 242, "MediaNoSpace");

		internal static BaseLogEvent MediaBadData = new LogEvent().Init(oid, 243, "MediaBadData");

		internal static BaseLogEvent MediaUnsupportedObject = new LogEvent().Init(oid, 244, "MediaUnsupportedObject");

		internal static BaseLogEvent MediaDeviceError = new LogEvent().Init(oid, 245, "MediaDeviceError");

		/// <summary>
		/// The media numbers skip 246 here and 249 after MediaUnknownExportFile.
		/// </summary>
		internal static BaseLogEvent MediaRepositoryError = new LogEvent().Init(oid, 247, "MediaRepositoryError");

		internal static BaseLogEvent MediaUnknownExportFile = new LogEvent().Init(oid, 248, "MediaUnknownExportFile");

		internal static BaseLogEvent MediaRejectedSafety = new LogEvent().Init(oid, 250, "MediaRejectedSafety");

		internal static BaseLogEvent MediaRejected = new LogEvent().Init(oid, 251, "MediaRejected");

		internal static BaseLogEvent MediaProtocolErrorInvalidMedium = new LogEvent().Init(oid, 252, "MediaProtocolErrorInvalidMedium");

		internal static BaseLogEvent MediaProtocolError = new LogEvent().Init(oid, 253, "MediaProtocolError");

		/// <summary>
		/// The last entry, at 254.
		/// </summary>
		internal static BaseLogEvent MediaRepositoryStoreError = new LogEvent().Init(oid, 254, "MediaRepositoryStoreError");
	}
}
