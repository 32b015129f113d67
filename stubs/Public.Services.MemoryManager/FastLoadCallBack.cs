// Stand-in for the platform memory manager's fast loading: called when a bulk data set up for fast loading is in memory.
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Public.Services.MemoryManager
{
    public delegate void FastLoadCallBack(IBulkDataRandom bulk, object state);
}
