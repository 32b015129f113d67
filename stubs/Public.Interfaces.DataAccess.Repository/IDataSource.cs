// Stand-in for the platform interface of a repository that can be opened as a transfer source.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataSource
    {
        IDataSourceConnection ConnectToSource();
    }
}
