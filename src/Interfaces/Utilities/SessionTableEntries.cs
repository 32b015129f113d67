namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities
{
    /// <summary>
    /// Keys of a session table (SessionStore): whether the session only reports errors, and the
    /// DIMSE responses remembered for the session (the store responses of DICOMSessionConstants,
    /// which the transfer performers read back).
    /// </summary>
    public static class SessionTableEntries
    {
        public const int ErrorReportOnly = 200;
        public const int DICOMResponseMemory = Zentevik.EvvaVex.Private.Connectivity.Utilities.DICOMSessionConstants.StoreResponse;
    }
}
