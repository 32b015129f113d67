// Stand-in for the platform's maker of query objects.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataQueryItemsFactory
    {
        IDataQuery CreateDataQuery();
        IDataSortAttribute CreateDataSortAttribute();
    }
}
