// Stand-in for the platform's repository framework: deleting stored objects.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataDelete
    {
        void DeleteObject(IPersistentDataObject dataObject);
        void DeleteObjects(IList dataObjectCltn, out IList deletedRoidObjectCltn);
    }
}
