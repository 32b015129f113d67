// Stand-in for the platform's device-change notification: insert and eject listeners of a drive, named by its letter.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media
{
    public interface IDeviceChangeNotification
    {
        void Subscribe(MediaEventHandler eventListener, char driveLetter, bool forEjectEvent);
        void Unsubscribe(MediaEventHandler eventListener, char driveLetter, bool forEjectEvent);
    }
}
