// Stand-in for the platform's ordered collection: a list that keeps insertion order.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class OrderedCollection : ArrayList, IOrderedCollection
    {
        public OrderedCollection() { }
        public OrderedCollection(int capacity) : base(capacity) { }

        /// <summary>Adds the elements of the collection at the end, in its order.</summary>
        public void AddAll(ICollection collection)
        {
            AddRange(collection);
        }

        public void QuickSort(IComparer comparer)
        {
            Sort(comparer);
        }

        /// <summary>Adds the values of the table, in ascending key order.</summary>
        public void AddAll(UIntKeyArrayHashtable table)
        {
            uint[] keys = new uint[table.Count];
            table.GetKeys(keys);
            System.Array.Sort(keys);
            foreach (uint key in keys) Add(table[key]);
        }
    }
}
