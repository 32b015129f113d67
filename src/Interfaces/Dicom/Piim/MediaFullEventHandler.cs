namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Called when the sender's medium is full.
    /// </summary>
    public delegate void MediaFullEventHandler(object sender);
}
