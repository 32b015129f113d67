// Stand-in for the platform's bulk data value (pixel data and other large values).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkData : IDataAttributeValue
    {
        /// <summary>Length of the bulk data in bytes.</summary>
        long Size { get; }
        /// <summary>Whether the size is known and will not change.</summary>
        bool IsFixed { get; }
    }
}
