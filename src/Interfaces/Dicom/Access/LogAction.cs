namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access
{
    /// <summary>
    /// Direction of a message written to the DICOM network log (the mode of DICOMNetworkLogger):
    /// received (201) or sent (202).
    /// </summary>
    public static class LogAction
    {
        public const int recv = 201;
        public const int send = 202;
    }
}
