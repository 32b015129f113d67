// Stand-in for the platform's sort attribute of a data query (the code only creates it for the parser).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query
{
    public interface IDataSortAttribute
    {
    }
}
