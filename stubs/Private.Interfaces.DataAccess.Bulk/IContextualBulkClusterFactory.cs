// Stand-in for the platform's bulk cluster factory that needs the object hierarchy (the parents of the object) to place the bulk data it allocates.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IContextualBulkClusterFactory
    {
        /// <summary>Bulk data for the attribute of the last object of the context (the objects from the top down to it).</summary>
        IBulkData AllocBulkData(IList context, uint tag, long byteCount);
    }
}
