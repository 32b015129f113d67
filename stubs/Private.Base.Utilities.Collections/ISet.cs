// Stand-in for the platform's set collection: a collection without duplicates.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public interface ISet : ICollection
    {
        bool Contains(object item);
        bool Add(object item);
        void AddAll(IEnumerable items);
        /// <summary>True when the set has no items.</summary>
        bool Empty { get; }
    }
}
