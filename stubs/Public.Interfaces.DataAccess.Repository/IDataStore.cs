// Stand-in for the platform's repository framework: storing objects below a parent object.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataStore
    {
        void StoreObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject);
        void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn);
    }
}
