// Stand-in for the platform memory manager's shared memory block (possibly backed by a file).
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface ISharedMemory
    {
        string Label { get; }
        long Length { get; }
    }
}
