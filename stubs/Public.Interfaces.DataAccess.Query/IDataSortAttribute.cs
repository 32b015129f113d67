// Stand-in for the platform's sort attribute of a data query (the code only creates it for the parser).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataSortAttribute
    {
        /// <summary>0 ascending, 1 descending.</summary>
        int SortOrder { get; set; }

        /// <summary>The tag sorted on.</summary>
        uint Tag { get; set; }
    }
}
