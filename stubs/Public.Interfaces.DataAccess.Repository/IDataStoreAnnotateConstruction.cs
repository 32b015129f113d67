// Stand-in for the platform's repository framework: storing an object that is marked "under construction" (not visible as complete until the mark is taken off).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataStoreAnnotateConstruction
    {
        void StoreObjectAnnotateUnderConstruction(IDataObject dataObject, IPersistentDataObject parent, ref IPersistentDataObject persistentDataObject);
    }
}
