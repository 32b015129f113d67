// Stand-in for the platform's bulk data filled in place through a process-wide shared managed buffer.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataProcessSharedPut
    {
        byte[] ProcessSharedBulkPutRef { get; }
        long ActualSizeProcessShared { set; }
        void FixProcessShared();
        void AbortProcessShared();
    }
}
