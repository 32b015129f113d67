namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities
{
    /// <summary>
    /// Keys of a session table (SessionStore) beside those of DICOMSessionConstants: whether the
    /// session only reports errors, and the DIMSE responses remembered for the session.
    /// </summary>
    public static class SessionTableEntries
    {
        public const int ErrorReportOnly = 200;
        public const int DICOMResponseMemory = 201;
    }
}
