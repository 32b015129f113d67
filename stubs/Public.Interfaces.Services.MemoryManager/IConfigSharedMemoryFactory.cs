// Stand-in for the platform's interface of a component that is handed the shared memory factory.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IConfigSharedMemoryFactory
    {
        ISharedMemoryFactory SharedMemoryFactory { get; set; }
    }
}
