// Stand-in for the platform's bulk data filled as a stream of chunks, then fixed (complete) or aborted.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataStreamPut
    {
        /// <summary>Appends the first count bytes of data.</summary>
        void PutBulk(long count, byte[] data);
        void FixStream();
        void AbortStream();
    }
}
