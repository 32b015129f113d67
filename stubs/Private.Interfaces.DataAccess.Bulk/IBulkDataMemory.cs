// Stand-in for the platform's bulk data held in a managed byte array.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataMemory : System.IDisposable
    {
        /// <summary>Takes the bytes as the bulk data.</summary>
        void Init(byte[] bulkData);
        /// <summary>Allocates length bytes to be filled through BulkDataByReference.</summary>
        void Init(int length);
        /// <summary>Allocates length bytes (a bulk data size).</summary>
        void Init(long length);
        /// <summary>The array itself (not a copy).</summary>
        byte[] BulkDataByReference { get; }
    }
}
