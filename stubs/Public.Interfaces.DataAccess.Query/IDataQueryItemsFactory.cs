// Stand-in for the platform's factory of the items a parsed query is built from.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQueryItemsFactory
    {
        IDataQuery CreateDataQuery();
        IDataSortAttribute CreateDataSortAttribute();
    }
}
