namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    /// <summary>
    /// Marks a media device whose insert and eject events a media events helper listens to.
    /// </summary>
    public interface IRemovableMediaEvents
    {
    }
}
