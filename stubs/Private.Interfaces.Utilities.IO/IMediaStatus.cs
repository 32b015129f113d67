// Stand-in for the platform's media-status interface: size, free space and writability of the loaded media.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IMediaStatus
    {
        bool WritableMedia { get; }
        long MediaCapacity();
        long MediaFreeSpace();
        void TestMediaStatus();
    }
}
