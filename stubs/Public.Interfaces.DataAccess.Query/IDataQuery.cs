// Stand-in for the platform's query: an expression over the objects of one type.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQuery
    {
        IDataQueryExpression Expression { get; set; }
        string ObjectType { get; set; }
        /// <summary>The attributes the result is sorted by (null for none).</summary>
        System.Collections.IList SortAttributes { get; set; }
    }
}
