// Stand-in for the platform's repository framework: a data repository, initialised from a configuration data object, that opens connections.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataRepository
    {
        void Init(IDataObject initData);
        IDataRepositoryConnection ConnectToRepository();
    }
}
