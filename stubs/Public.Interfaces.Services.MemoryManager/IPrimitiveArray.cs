// Stand-in for the platform's memory manager: a block of managed memory holding a primitive array.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IPrimitiveArray
    {
    }
}
