// Stand-in for the platform's kinds of removable-media drive (the code names the external one, a drive reached through the media service by name).
namespace Zentevik.EvvaVex.Private.DataAccess
{
    public enum RemovableMediaDriveType
    {
        External = 1,
    }
}
