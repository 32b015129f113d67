// Stand-in for the platform's removable-media (disc drive) service: its drives, their media, and the tray.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService
{
    public interface IMediaService
    {
        string[] GetDriveIDs();
        QStoreDriveInfo GetDriveInfo(string driveId);
        QStoreMediaInfo GetMediaInfo(string driveId);
        bool IsMediaInserted(string driveId);
        void OpenTray(string driveId);
        bool IsTrayClosed(string driveId);
    }
}
