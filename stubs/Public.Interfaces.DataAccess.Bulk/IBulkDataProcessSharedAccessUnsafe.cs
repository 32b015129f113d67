// Stand-in for the platform's bulk data read in place from a process-wide unmanaged buffer.
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataProcessSharedAccessUnsafe
    {
        IntPtr ProcessSharedUnsafeBulkRef { get; }
        void ReleaseProcessSharedUnsafeBulkRef();
    }
}
