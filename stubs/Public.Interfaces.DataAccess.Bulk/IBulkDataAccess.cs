// Stand-in for the platform's bulk data read as a whole.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataAccess : IBulkData
    {
        /// <summary>Reads the first length bytes into buffer (allocated as needed); returns how many were read.</summary>
        long GetBulk(long length, ref byte[] buffer);
    }
}
