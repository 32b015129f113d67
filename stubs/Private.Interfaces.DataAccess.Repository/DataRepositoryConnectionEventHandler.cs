// Stand-in for the platform's repository framework: called after a connection did an operation on an object of a type.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public delegate void DataRepositoryConnectionEventHandler(IDataRepositoryConnection sender, Operation operation, IDataObject dataObject);
}
