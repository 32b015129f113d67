// Stand-in for the platform's query expression (the matching keys of a query).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQueryExpression
    {
    }
}
