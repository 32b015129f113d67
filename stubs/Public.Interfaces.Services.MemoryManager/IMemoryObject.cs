// Stand-in for the platform memory manager's object whose memory can be given back.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IMemoryObject
    {
        void Destroy();
    }
}
