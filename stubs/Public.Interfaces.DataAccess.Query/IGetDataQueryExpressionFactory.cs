// Stand-in for the platform's repository framework: a connection that gives the factory of the query expressions it evaluates.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IGetDataQueryExpressionFactory
    {
        IDataQueryExpressionFactory DataQueryExpressionFactory { get; }
    }
}
