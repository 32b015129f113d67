// Stand-in for the platform's bulk data read in place from system-wide shared (mapped) memory.
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataSystemSharedAccessUnsafe
    {
        IntPtr SystemSharedUnsafeBulkRef { get; }
        void ReleaseSystemSharedUnsafeBulkRef();
    }
}
