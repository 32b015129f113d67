#region Using Directives

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	/// <summary>
	/// Defines the LogEvent objects used throughout the MediaRepository Package.
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{

		/// <summary>
		/// Every event in this class shares this id and is told apart by the second argument to
		/// Init, so each new event needs a number not already used here. The numbers are grouped: 0
		/// to 23 are operation categories such as format, eject and burnPerformer; 118 to 131 are
		/// media and configuration error categories; 200 and up are further failure categories. The
		/// name string passed to Init is what gets logged, and it does not always match the field
		/// name: storeNotFrozen logs as "stagingAreaNotLoaded", and nonQStoreDrive logs as
		/// "nonMedicalGradeDrive". The constructor is private, so the only instances are the static
		/// fields declared here.
		/// </summary>
		private const int oid = 10430;

		/// <summary> Private constructor for this class.
		/// </summary>
		/// <returns>
		/// returns a new LogEvent object.
		/// </returns>
		private LogEvent()
                {}

		/// <summary>
		/// Represents an unknown log event.  Can be used as a default or place holder.
		/// </summary>
		internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "unknown");
		/// <summary>
		/// Represents the MediaRepository Delete operation log event.
		/// </summary>
		internal static readonly BaseLogEvent delete = new LogEvent().Init(oid, 1, "delete");
		/// <summary>
		/// Represents the MediaRepository Eject operation log event.
		/// </summary>
		internal static readonly BaseLogEvent eject = new LogEvent().Init(oid, 2, "eject");
		/// <summary>
		/// Represents a MediaRepository extension operation log event.
		/// </summary>
		internal static readonly BaseLogEvent extension = new LogEvent().Init(oid, 3, "extension");
		/// <summary>
		/// Represents a MediaRepository extension debug log event.
		/// </summary>
		internal static readonly BaseLogEvent extensionDebug = new LogEvent().Init(oid, 4, "extensionDebug");
		/// <summary> Represents the MediaRepository Format operation log event.
		/// </summary>
		internal static readonly BaseLogEvent format = new LogEvent().Init(oid, 5, "format");
		/// <summary> Represents the MediaRepository ImageTransfer operation log event.
		/// </summary>
		internal static readonly BaseLogEvent imageTransfer = new LogEvent().Init(oid, 6, "imageTransfer");
		/// <summary> Represents the MediaRepository ImageTransferPush operation log event.
		/// </summary>
		internal static readonly BaseLogEvent imageTransferPush = new LogEvent().Init(oid, 7, "imageTransferPush");
		/// <summary> Represents the MediaRepository ImageTransferPushCVT operation log event.
		/// </summary>
		internal static readonly BaseLogEvent imageTransferPushCVT = new LogEvent().Init(oid, 8, "imageTransferPushCVT");
		/// <summary> Represents the MediaRepository ImageTransferPushDetails operation log event.
		/// </summary>
		internal static readonly BaseLogEvent imageTransferPushDetails = new LogEvent().Init(oid, 9, "imageTransferPushDetails");
		/// <summary> Represents the MediaRepository MPPSCookie operation log event.
		/// </summary>
		internal static readonly BaseLogEvent MPPSCookie = new LogEvent().Init(oid, 10, "MPPSCookie");
		/// <summary> Represents the MediaRepository Performer log event.
		/// </summary>
		internal static readonly BaseLogEvent performer = new LogEvent().Init(oid, 11, "performer");
		/// <summary> Represents the MediaRepository DORLELIO UID log event.
		/// </summary>
		internal static readonly BaseLogEvent PMSUIDToROIDSolving = new LogEvent().Init(oid, 12, "PMSUIDToROIDSolving");
		/// <summary> Represents the MediaRepository DORLELIO Debug log event.
		/// </summary>
		internal static readonly BaseLogEvent PMSUIDToROIDSolvingDebug = new LogEvent().Init(oid, 13, "PMSUIDToROIDSolvingDebug");
		/// <summary> Represents the MediaRepository RepositoryConnection log event.
		/// </summary>
		internal static readonly BaseLogEvent repositoryConnection = new LogEvent().Init(oid, 14, "repositoryConnection");
		/// <summary> Represents the MediaRepository SkipObject log event.
		/// </summary>
		internal static readonly BaseLogEvent skipObject = new LogEvent().Init(oid, 15, "skipObject");
		/// <summary> Represents the MediaRepository UserProgress log event.
		/// </summary>
		internal static readonly BaseLogEvent userProgress = new LogEvent().Init(oid, 16, "userProgress");
		/// <summary> Represents the MediaRepository Filter error log event.
		/// </summary>
		internal static readonly BaseLogEvent filterError = new LogEvent().Init(oid, 17, "filterError");
		/// <summary> Represents the MediaRepository Filter log event.
		/// </summary>
		internal static readonly BaseLogEvent filterTrack = new LogEvent().Init(oid, 18, "filterTrack");
		/// <summary> Represents the MediaRepository Filter Details log event.
		/// </summary>
		internal static readonly BaseLogEvent filterDetails = new LogEvent().Init(oid, 19, "filterDetails");
		/// <summary> Represents the MediaRepository Interactive Performer log event.
		/// </summary>
		internal static readonly BaseLogEvent interactivePerformer = new LogEvent().Init(oid, 20, "interactivePerformer");
		/// <summary> Represents the MediaRepository Erase operation log event.
		/// </summary>
		internal static readonly BaseLogEvent erase = new LogEvent().Init(oid, 21, "erase");
		/// <summary> Represents the statistics log event.
		/// </summary>
		internal static readonly BaseLogEvent Statistics = new LogEvent().Init(oid, 22, "Statistics");
		/// <summary> Error category for BurnMedia Performer
		/// </summary>
		internal static readonly BaseLogEvent burnPerformer = new LogEvent().Init(oid, 23, "burnPerformer");
		
		/// <summary> Error category for Configuration errors.
		/// </summary>
		internal static readonly BaseLogEvent configError = new LogEvent().Init(oid, 118, "configurationError");
		/// <summary> Error category for problems with a CD.
		/// </summary>
		internal static readonly BaseLogEvent mediaInvalid = new LogEvent().Init(oid, 119, "mediaInvalid");
		/// <summary> Error category for an invalid store ID.
		/// </summary>
		internal static readonly BaseLogEvent invalidStoreID = new LogEvent().Init(oid, 120, "invalidStoreID");
		/// <summary> Error category for an unfrozen store. 
		/// </summary>
		internal static readonly BaseLogEvent storeNotFrozen = new LogEvent().Init(oid, 121, "stagingAreaNotLoaded");
		/// <summary> Error category for a lack of data.
		/// </summary>
		internal static readonly BaseLogEvent noDataFound = new LogEvent().Init(oid, 122, "noDataFound");
		/// <summary> Error category for an invalid Drive ID 
		/// </summary>
		internal static readonly BaseLogEvent invalidDriveID = new LogEvent().Init(oid, 123, "invalidDriveID");
        /// <summary> Error category for an invalid Volume name 
        /// </summary>
        internal static readonly BaseLogEvent invalidVolumeName = new LogEvent().Init(oid, 124, "invalidVolumeName");
		/// <summary> Error category for an invalid media type 
		/// </summary>
		internal static readonly BaseLogEvent invalidMediaType = new LogEvent().Init(oid, 125, "invalidMediaType");
		/// <summary> Error category for CDs that cannot be used to store data
		/// because they are of a type too low a quality to meet the needs of a
		/// medical modality diagnostic workstation. 
		/// </summary>
		internal static readonly BaseLogEvent nonQStoreDrive = new LogEvent().Init(oid, 126, "nonMedicalGradeDrive");
		/// <summary> Error category for CDs that cannot be used to store data
		/// because they are of a type too low a quality to meet the needs of a
		/// medical modality diagnostic workstation. 
		/// </summary>
		internal static readonly BaseLogEvent nonQStoreMedia = new LogEvent().Init(oid, 127, "nonMedicalGradeMedia");
		/// <summary> Error category when a CD cannot have its quality checked. 
		/// </summary>
		internal static readonly BaseLogEvent rqmNotPossible = new LogEvent().Init(oid, 128, "recordQualityNotPossible");
		/// <summary> Error category for a CD Burn job has failed. 
		/// </summary>
		internal static readonly BaseLogEvent burnJobFailed = new LogEvent().Init(oid, 129, "burnJobFailed");
		/// <summary> Error category for a verification job has failed. 
		/// </summary>
		internal static readonly BaseLogEvent dataVerificationFailed = new LogEvent().Init(oid, 130, "dataVerificationFailed");
		/// <summary> Error category for a data quality failure. 
		/// </summary>
		internal static readonly BaseLogEvent rqmFailed = new LogEvent().Init(oid, 131, "recordQualityFailed");
		/// <summary> Reports an unconfigured HomeDir.
		/// </summary>
		internal static readonly BaseLogEvent homeDirNotConfigured = new LogEvent().Init(oid, 200, "homeDirNotConfigured");
		/// <summary> Reports a DriveID that cannot be found.
		/// </summary>
		internal static readonly BaseLogEvent driveIDNotFound = new LogEvent().Init(oid, 201, "driveIDNotFound");
		/// <summary> Allows the BurnMediaPerformer to report problems that may not
		/// be traceable to the underlying cdrw connection.
		/// </summary>
		internal static readonly BaseLogEvent burnMediaPerformerFailed = new LogEvent().Init(oid, 202, "burnMediaPerformerFailed");
		/// <summary> Allows the BurnMediaPerformer to report problems that may not have
		/// an underlying cause (such as not reporting underlying cause).
		/// </summary>
		internal static readonly BaseLogEvent burnMediaPerformerUnknownError = new LogEvent().Init(oid, 203, "burnMediaPerformerUnknownError");
		/// <summary> Error category for failures in repository init.
		/// </summary>
		internal static readonly BaseLogEvent initFailure = new LogEvent().Init(oid, 204, "initFailure");
		/// <summary> Error category for invalid filesystems.
		/// </summary>
		internal static readonly BaseLogEvent invalidFS = new LogEvent().Init( oid, 205, "invalidFS"); 
		/// <summary> Error category for Generic DORLELIO Exceptions.
		/// </summary>
		internal static BaseLogEvent dorlelioGenericFail = new LogEvent().Init( oid, 206, "dorlelioGenericFail"); 
        /// <summary>
        /// Error cateogry for IheConfigErrors.
        /// </summary>
		internal static BaseLogEvent iheConfigError = new LogEvent().Init( oid, 207, "iheConfigError"); 
		/// <summary>
		/// Error cateogry for ISOFileSystemViolationInvalidChars.
		/// </summary>
		internal static BaseLogEvent isoFileSystemViolationInvalidChars = new LogEvent().Init( oid, 208, "isoFileSystemViolationInvalidChars"); 
		/// <summary>
		/// Error cateogry for ISOFileSystemViolationInvalidLength.
		/// </summary>
		internal static BaseLogEvent isoFileSystemViolationInvalidLength = new LogEvent().Init( oid, 209, "isoFileSystemViolationInvalidLength"); 
		/// <summary>
		/// Error cateogry for ISOFileSystemViolationInvalidSize.
		/// </summary>
		internal static BaseLogEvent isoFileSystemViolationInvalidSize = new LogEvent().Init(oid, 210, "isoFileSystemViolationInvalidSize");
		
		/// <summary>
		/// Error cateogry for TransferPerformer when Removable Media, like CD/DVD is given as destination.
		/// </summary>
		internal static BaseLogEvent dorleLioTransferPerformer_RemovableMedia_Failed = new LogEvent().Init(oid, 211, "dorleLioTransferPerformer_RemovableMedia_Failed");
	}
}
