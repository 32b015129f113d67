// Stand-in for the platform's sort attribute of a data query: the tag sorted on and the order.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class DataSortAttribute : IDataSortAttribute
    {
        public int SortOrder { get; set; }

        public uint Tag { get; set; }
    }
}
