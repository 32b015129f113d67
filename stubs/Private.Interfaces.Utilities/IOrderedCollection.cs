// Stand-in for the platform's ordered-collection interface: a list that can be sorted in place.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IOrderedCollection : IList
    {
        void QuickSort(IComparer comparer);
    }
}
