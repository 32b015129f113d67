// Stand-in for the platform's result codes of the DICOM copy (IOD) jobs: the failure code of bad in-params and the end statuses a result handler gets.
namespace Zentevik.EvvaVex.Public.InformationModels.Dicom
{
    public static class IODConstants
    {
        /// <summary>Failure code: in-params missing or not usable (the performer code ERR_INPARS).</summary>
        public const int IOD_RESULT_INVALID_INPUT_PARAMETER = 8;
        /// <summary>End status of a job that succeeded (PerformerStatus.Success).</summary>
        public const int IOD_RESULT_HANDLER_OK = 3;
        /// <summary>End status of a job that failed (PerformerStatus.Failure).</summary>
        public const int IOD_RESULT_HANDLER_NOT_OK = 4;
    }
}
