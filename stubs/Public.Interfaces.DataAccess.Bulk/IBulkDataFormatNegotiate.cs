// Stand-in for the platform's bulk data that holds pixel data in one (possibly compressed) transfer syntax and can give it in another.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataFormatNegotiate
    {
        /// <summary>Transfer syntax UID of the bytes held.</summary>
        string CurrentBulkFormat { get; }
        /// <summary>How well the format can be given: 0 not, 1 by conversion, 2 by conversion without loss, 3 as held.</summary>
        int IsBulkDataFormatSupportedForRead(string format);
        IBulkData GiveBulkInFormat(string format);
        /// <summary>The byte that pads an odd-length fragment.</summary>
        int ByteFiller { get; }
    }
}
