namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// Handles an N-EVENT-REPORT received by an N-EVENT daemon.
    /// </summary>
    public delegate void DICOMNEventHandler(IDICOMNEventReceived nEvent);
}
