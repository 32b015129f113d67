// Stand-in for the platform's bulk data factory that can wrap a shared memory block as bulk data.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataFactorySharedMemory
    {
        IBulkData GetBulkWith(ISharedMemory sharedMemory);
    }
}
