// Stand-in for the platform's bulk data read in place from a process-wide shared managed buffer.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataProcessSharedAccess
    {
        /// <summary>The buffer; give it back with ReleaseProcessSharedBulkRef.</summary>
        byte[] ProcessSharedBulkRef { get; }
        void ReleaseProcessSharedBulkRef();
    }
}
