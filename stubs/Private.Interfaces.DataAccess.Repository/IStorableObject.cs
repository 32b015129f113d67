// Stand-in for the platform's repository client: the cache entry of an object read from a source connection.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IStorableObject : IDataObject
    {
        string ROID { get; }

        /// <summary>The object as read from the source connection.</summary>
        IDataObject OriginalDataObject { get; }

        /// <summary>True for an object without children (an image, a frame).</summary>
        bool IsLeaf { get; }

        /// <summary>The key of the parent's entry (the parent of a top object has no storable object).</summary>
        IStorableObjectKey ParentKey { get; set; }

        /// <summary>The key of this entry.</summary>
        IStorableObjectKey Key { get; }

        /// <summary>Adds the key of a child entry.</summary>
        void AddChildKey(IStorableObjectKey childKey);

        /// <summary>Whether the object was handed on by the pull client.</summary>
        bool IsPulled { get; set; }

        bool IsKindOfObjectType(string objectType);

        /// <summary>Makes the entry hold its own copy of the original's attributes now, so changes to it leave the original as read.</summary>
        void ForceCopyNow();
    }
}
