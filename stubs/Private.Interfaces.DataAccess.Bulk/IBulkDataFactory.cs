// Stand-in for the platform's allocator of bulk data: a reader asks it for the bulk data object to fill with an attribute's bytes.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataFactory
    {
        /// <summary>Bulk data of byteCount bytes for the attribute tag of dataObject.</summary>
        IBulkData AllocBulkData(IDataObject dataObject, uint tag, long byteCount);
    }
}
