namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

    /// <summary>
    /// Passes the insert and eject events of a drive (named by its media info, such as a drive
    /// letter) on to the listeners that subscribed for it.
    /// </summary>
    public interface IMediaEventsHelper
    {
        void Subscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent, IRemovableMediaEvents mediaDevice);
        void Unsubscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent, IRemovableMediaEvents mediaDevice);
    }
}
