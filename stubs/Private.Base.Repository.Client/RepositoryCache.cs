// Stand-in for the platform's repository client: the objects read from a source connection, by ROID, in the order they were met.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public class RepositoryCache : IRepositoryCache
    {
        private readonly Hashtable byRoid = new Hashtable();
        private readonly ArrayList entries = new ArrayList();

        /// <summary>The entry of the object; an object already cached (same ROID) keeps its entry.</summary>
        public IStorableObject AddStorableObject(IDataObject dataObject)
        {
            IPersistentDataObject persistent = dataObject as IPersistentDataObject;
            if (persistent != null && byRoid.ContainsKey(persistent.ROID))
                return (IStorableObject)byRoid[persistent.ROID];
            StorableObject entry = new StorableObject(this, dataObject);
            if (persistent != null)
                byRoid[persistent.ROID] = entry;
            entries.Add(entry);
            return entry;
        }

        /// <summary>The entry of the ROID, or null.</summary>
        public StorableObject GetStorableObject(string roid)
        {
            return roid == null ? null : (StorableObject)byRoid[roid];
        }

        public IList StorableObjects { get { return ArrayList.ReadOnly(entries); } }

        public void Clear()
        {
            byRoid.Clear();
            entries.Clear();
        }
    }
}
