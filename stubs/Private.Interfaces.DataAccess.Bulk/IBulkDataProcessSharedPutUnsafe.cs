// Stand-in for the platform's bulk data filled in place through a process-wide unmanaged buffer.
using System;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataProcessSharedPutUnsafe
    {
        IntPtr ProcessSharedUnsafeBulkPutRef { get; }
        long ActualSizeProcessSharedUnsafe { set; }
        void FixProcessSharedUnsafe();
        void AbortProcessSharedUnsafe();
    }
}
