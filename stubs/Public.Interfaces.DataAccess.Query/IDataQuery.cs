// Stand-in for the platform's parsed data query: its selection expression.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQuery
    {
        IDataQueryExpression Expression { get; }
    }
}
