namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// A medium that tells when it is full, so that an export can go on to the next medium.
    /// </summary>
    public interface IMediaFullEvent
    {
        event MediaFullEventHandler MediaFull;
    }
}
