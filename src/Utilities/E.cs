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

        /// <summary>SOP Class UID (0008,0016).</summary>
        SOP_CLASS_UID = 0x00080016,

        /// <summary>SOP Instance UID (0008,0018).</summary>
        SOP_INSTANCE_UID = 0x00080018,

        /// <summary>Original Specialized SOP Class UID (0008,001B): the class a raw data object was made from.</summary>
        ORIGINALSOP_CLASS_UID = 0x0008001B,

        /// <summary>Pixel Data (7FE0,0010).</summary>
        PIXEL_DATA = 0x7FE00010,

        /// <summary>Bulk data of a raw data object: the original pixel data (DAI.SpecificOriginalData).</summary>
        VAR_DATA_SET = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAI.SpecificOriginalData,

        /// <summary>Nested part of a raw data object holding the attributes of the original object.</summary>
        IMAGE_DATA_V2_PART = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAI.ImageDataV2Part,
    }
}
