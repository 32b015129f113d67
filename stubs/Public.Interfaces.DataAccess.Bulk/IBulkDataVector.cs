// Stand-in for the platform's bulk data made of several bulk data parts (e.g. one per frame).
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataVector : IBulkData
    {
        /// <summary>Takes the parts (IBulkData), in order.</summary>
        void Init(ArrayList bulkObjects);
        /// <summary>The parts (IBulkData), in order.</summary>
        ArrayList BulkObjects { get; }
    }
}
