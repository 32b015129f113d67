// Stand-in for the platform's repository framework: object creation and storing called on a plain connection, handed to the connection's own factory and store.
using System.Collections;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public static class DataRepositoryConnectionExtensions
    {
        public static IDataObject CreateDataObject(this IDataRepositoryConnection connection, string type)
        {
            IDataObjectFactory factory = connection as IDataObjectFactory;
            if (factory == null)
                throw new FailException("Connection " + connection.GetType().FullName + " creates no data objects");
            return factory.CreateDataObject(type);
        }

        public static IPersistentDataObject AccessObject(this IDataRepositoryConnection connection, string roid)
        {
            IDataAccess access = connection as IDataAccess;
            if (access == null)
                throw new FailException("Connection " + connection.GetType().FullName + " gives no access to stored objects");
            return access.AccessObject(roid);
        }

        public static IList AccessObjects(this IDataRepositoryConnection connection, IList roidCltn)
        {
            IDataAccess access = connection as IDataAccess;
            if (access == null)
                throw new FailException("Connection " + connection.GetType().FullName + " gives no access to stored objects");
            return access.AccessObjects(roidCltn);
        }

        public static void StoreObject(this IDataRepositoryConnection connection, IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            IDataStore store = connection as IDataStore;
            if (store == null)
                throw new FailException("Connection " + connection.GetType().FullName + " stores no data objects");
            store.StoreObject(dataObject, parent, out persistentDataObject);
        }
    }
}
