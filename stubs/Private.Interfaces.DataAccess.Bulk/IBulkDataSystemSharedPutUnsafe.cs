// Stand-in for the platform's bulk data filled in place through system-wide shared (mapped) memory.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataSystemSharedPutUnsafe
    {
        IntPtr SystemSharedUnsafeBulkPutRef { get; }
        long ActualSizeSystemSharedUnsafe { set; }
        void FixSystemSharedUnsafe();
        void AbortSystemSharedUnsafe();
    }
}
