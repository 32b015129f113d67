// Stand-in for the platform's data-source factory: the data source of a configured repository by its id.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataSourceFactory
    {
        IDataSource CreateDataSource(string repositoryId);
    }
}
