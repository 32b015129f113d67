namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An SCU that logs the DIMSE statuses of its responses itself, each distinct status once,
    /// instead of the default logging of the status handling.
    /// </summary>
    public interface IStatusLogging
    {
        void LogStatusOnce(ushort dicomStatus);

        /// <summary>Logs the summary for the status (for example all pending warnings at the end of a query).</summary>
        void LogStatus(ushort dicomStatus);
    }
}
