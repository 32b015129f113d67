// Stand-in for the platform's create interface of a repository connection: new persistent objects (with or without bulk data) below a parent.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataCreate
    {
        void CreateObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject);
        void CreateObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn);
        void CreateObjectWithBulk(IDataObject dataObject, IPersistentDataObject parent, IBulkDataCluster bulkDataCluster, out IPersistentDataObject persistentDataObject);
        void CreateObjectsWithBulk(IList dataObjectCltn, IPersistentDataObject parent, IBulkDataCluster bulkDataCluster, out IList objectCltn);
    }
}
