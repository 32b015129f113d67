// Stand-in for the platform's repository client: the cache of storable objects a client holds.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRepositoryCache
    {
        /// <summary>The cache entry of the object (an object already cached under its ROID keeps its entry).</summary>
        IStorableObject AddStorableObject(IDataObject dataObject);
    }
}
