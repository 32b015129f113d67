// Stand-in for the platform's ordered-collection interface: a list that can be sorted in place.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IOrderedCollection : IList
    {
        void QuickSort(IComparer comparer);
        /// <summary>Adds the elements of the collection at the end, in its order.</summary>
        void AddAll(ICollection collection);
    }
}
