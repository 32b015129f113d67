// Stand-in for the platform's repository client: the cache entry of an object read from a source connection (a data object of the same type, so it can be handed on as one; a stored object's place in its hierarchy is the original's).
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public class StorableObject : DataObject, IStorableObject, IStorableObjectKey, IPersistentDataObject
    {
        private readonly RepositoryCache cache;
        private readonly IDataObject original;
        private readonly string roid;

        public StorableObject(RepositoryCache cache, IDataObject original) : base(original.Type)
        {
            this.cache = cache;
            this.original = original;
            IPersistentDataObject persistent = original as IPersistentDataObject;
            if (persistent != null)
                roid = persistent.ROID;
        }

        public string ROID { get { return roid; } }

        public IDataObject OriginalDataObject { get { return original; } }

        public bool IsLeaf
        {
            get
            {
                IHierarchicalDataObject hierarchical = original as IHierarchicalDataObject;
                return hierarchical == null || hierarchical.NumberOfChildren == 0;
            }
        }

        private IStorableObjectKey parentKey;
        private readonly System.Collections.ArrayList childKeys = new System.Collections.ArrayList();

        /// <summary>The cache entry of the parent object: the one set, else the entry of the original's parent (null for a top object: the repository root is not cached).</summary>
        public IStorableObjectKey ParentKey
        {
            set { parentKey = value; }
            get
            {
                if (parentKey != null) return parentKey;
                IHierarchicalDataObject hierarchical = original as IHierarchicalDataObject;
                IPersistentDataObject parent = hierarchical == null ? null : hierarchical.Parent as IPersistentDataObject;
                return parent == null ? null : cache.GetStorableObject(parent.ROID);
            }
        }

        public bool IsPulled { get; set; }

        public int PullSequenceNumber { get; set; }

        public int ParentPullSequenceNumber { get; set; }

        public bool IsKindOfObjectType(string objectType)
        {
            return original.IsKindOfType(objectType);
        }

        /// <summary>The entry is of the original's kind (its super types too, as the original's dictionary gives them).</summary>
        public override bool IsKindOfType(string dataObjectType)
        {
            return original.IsKindOfType(dataObjectType);
        }

        private bool copied;

        /// <summary>Copies the original's attributes into this entry once (later calls keep the entry's own changes).</summary>
        public void ForceCopyNow()
        {
            if (copied) return;
            InitFrom((IDataAttributeValue)original);
            copied = true;
        }

        public IStorableObjectKey Key { get { return this; } }

        /// <summary>The keys of the child entries added, in the order added.</summary>
        public System.Collections.IList ChildKeys { get { return System.Collections.ArrayList.ReadOnly(childKeys); } }

        public void AddChildKey(IStorableObjectKey childKey)
        {
            childKeys.Add(childKey);
        }

        IStorableObject IStorableObjectKey.StorableObject { get { return this; } }

        private IHierarchicalDataObject Hierarchical { get { return original as IHierarchicalDataObject; } }

        public string ParentROID { get { IPersistentDataObject p = original as IPersistentDataObject; return p == null ? null : p.ParentROID; } }

        /// <summary>The original's parent (a parent set here replaces it).</summary>
        public IHierarchicalDataObject Parent
        {
            get { return parent ?? (Hierarchical == null ? null : Hierarchical.Parent); }
            set { parent = value; }
        }
        private IHierarchicalDataObject parent;

        public int NumberOfChildren { get { return Hierarchical == null ? 0 : Hierarchical.NumberOfChildren; } }
        public int GetNumberOfChildrenOfType(string dataObjectType) { return Hierarchical == null ? 0 : Hierarchical.GetNumberOfChildrenOfType(dataObjectType); }
        public System.Collections.IList Children { get { return Hierarchical == null ? new System.Collections.ArrayList() : Hierarchical.Children; } }
        public System.Collections.IList GetChildrenOfType(string dataObjectType) { return Hierarchical == null ? new System.Collections.ArrayList() : Hierarchical.GetChildrenOfType(dataObjectType); }

        /// <summary>Loading and saving act on the original as read (an annotation is written to the original).</summary>
        public void Load() { IPersistentDataObject p = original as IPersistentDataObject; if (p != null) p.Load(); }
        public void ForceLoad() { IPersistentDataObject p = original as IPersistentDataObject; if (p != null) p.ForceLoad(); }
        public void Save() { IPersistentDataObject p = original as IPersistentDataObject; if (p != null) p.Save(); }
    }
}
