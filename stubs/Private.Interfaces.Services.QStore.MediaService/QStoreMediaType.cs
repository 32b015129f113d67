// Stand-in for the platform's media types of the media service (the ones the code names: a blank CD and a blank DVD).
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService
{
    public enum QStoreMediaType
    {
        Blank,
        BlankDVD,
    }
}
