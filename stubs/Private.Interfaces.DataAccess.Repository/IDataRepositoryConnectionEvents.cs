// Stand-in for the platform's repository framework: a connection that calls handlers after operations on objects of a type.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IDataRepositoryConnectionEvents
    {
        void AddEventHandler(string dataObjectType, Operation operation, DataRepositoryConnectionEventHandler handler);
    }
}
