namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Utilities
{
    /// <summary>
    /// Error and sub-error codes a media export reports in its out-parameters; 0 means no error.
    /// ConnectivityErrorSupport turns them into service log messages.
    /// </summary>
    public static class ExportStatusCodes
    {
        public enum ErrorCodes
        {
            MEDIA_WRITE_PROTECTED = 1,
            MEDIA_NO_SPACE = 2,
            DATA_READ_FAILURE = 3,
            DATA_NOT_FOUND_ON_REPOSITORY = 4,
            MEDIA_UNSUPPORTED_OBJECT = 5,
            DESTINIATION_ACCESS_FAILURE = 6,
            DEVICE_INFO_NOT_FOUND = 7,
            STRUCTURE_ALREADY_EXISTS_ON_REPOSITORY = 8,
            REJECTED_DUE_TO_SAFETY_REASONS = 9,
            PROTOCOL_ERROR = 10,
        }

        /// <summary>Details of some error codes.</summary>
        public static class SubErrorCode
        {
            /// <summary>With REJECTED_DUE_TO_SAFETY_REASONS: the medium failed the safety check.</summary>
            public const int MEDIA_SAFETY_CHECK_FAILED = 1;

            /// <summary>With PROTOCOL_ERROR: the medium is not at a valid location.</summary>
            public const int INVALID_MEDIUM_LOCATION = 2;
        }
    }
}
