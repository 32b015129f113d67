// Stand-in for the platform memory manager: creates and finds shared memory blocks by label.
using System.IO;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface ISharedMemoryFactory : IMemoryManager
    {
        ISharedMemory CreateSharedMemory(string owner, long length, string label);
        ISharedMemory CreateSharedMemoryUsingFileWithShortLabel(string owner, long length, string label, string fileName, FileAccess access, long offset);
        /// <summary>The block with the label, or null.</summary>
        ISharedMemory GetSharedMemory(string label);
    }
}
