// Stand-in for the platform's repository framework: a data sink, initialised from a configuration data object, that opens sink connections objects are pushed into.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataSink
    {
        void Init(IDataObject initData);
        IDataSinkConnection ConnectToSink();
    }
}
