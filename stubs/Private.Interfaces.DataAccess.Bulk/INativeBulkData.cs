// Stand-in for the platform's bulk data kept in its native (e.g. compressed) format: the format and its size in that format.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface INativeBulkData
    {
        string NativeBulkFormat { get; }
        long NativeBulkSize { get; }
    }
}
