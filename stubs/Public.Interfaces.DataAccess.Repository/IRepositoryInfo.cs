// Stand-in for the platform's repository information: a data object describing the repository's current state.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IRepositoryInfo
    {
        IDataObject RepositoryInfo { get; set; }
    }
}
