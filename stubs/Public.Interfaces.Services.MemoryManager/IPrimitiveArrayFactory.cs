// Stand-in for the platform's memory manager: creates managed primitive arrays.
namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IPrimitiveArrayFactory
    {
    }
}
