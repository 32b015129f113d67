// Stand-in for the platform's bulk data filled as a stream of chunks from unmanaged memory.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataStreamPutUnsafe
    {
        /// <summary>Appends count bytes from data.</summary>
        void PutBulkUnsafe(long count, IntPtr data);
    }
}
