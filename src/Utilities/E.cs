namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Keys and values of the per-session message tables (see SessionStoreUtils). The message
    /// kinds are the log levels of DICOMSessionConstants, which callers pass as numbers.
    /// </summary>
    public enum E : uint
    {
        /// <summary>In-parameter tag holding the id of an already open session (DICOMSessionConstants.SessionIdentifierTag).</summary>
        OPEN_SESSION_ID = DICOMSessionConstants.SessionIdentifierTag,

        /// <summary>Messages logged when the job ends (DICOMSessionConstants.ErrorLog).</summary>
        FAILURE_MESSAGE_INDEX = DICOMSessionConstants.ErrorLog,

        /// <summary>DICOMSessionConstants.WarningLog.</summary>
        WARNING_MESSAGE_INDEX = DICOMSessionConstants.WarningLog,

        /// <summary>DICOMSessionConstants.InfoLog.</summary>
        SUCCESS_MESSAGE_INDEX = DICOMSessionConstants.InfoLog,

        /// <summary>Messages logged only when the job failed (DICOMSessionConstants.InfoLogOnFail).</summary>
        READ_FAILURE_MESSAGE_INDEX = DICOMSessionConstants.InfoLogOnFail,

        /// <summary>Job status for which the READ_FAILURE messages are logged too: the performer's executionFailed (4).</summary>
        DATASET_READ_ERROR_STATUS = 4,
    }
}
