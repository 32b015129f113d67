// Stand-in for the platform interface of a connection that gives the query-expression factory its queries are built with.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IGetDataQueryExpressionFactory
    {
        IDataQueryExpressionFactory DataQueryExpressionFactory { get; }
    }
}
