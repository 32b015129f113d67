// Stand-in for the platform's set of objects (each once, by Equals), kept in the order added.
using System;
using System.Collections;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class Set : ISet
    {
        private readonly ArrayList order = new ArrayList();
        private readonly Hashtable items = new Hashtable();

        public Set() { }

        /// <summary>A set with room for the number of items before it grows.</summary>
        public Set(int capacity)
        {
            order = new ArrayList(capacity);
            items = new Hashtable(capacity);
        }

        public bool Contains(object item) { return item != null && items.ContainsKey(item); }
        public bool Add(object item)
        {
            if (item == null || items.ContainsKey(item)) return false;
            items[item] = item;
            order.Add(item);
            return true;
        }
        public void AddAll(IEnumerable values) { foreach (object value in values) Add(value); }
        public int Count { get { return order.Count; } }
        public bool Empty { get { return order.Count == 0; } }
        public object SyncRoot { get { return order.SyncRoot; } }
        public bool IsSynchronized { get { return false; } }
        public void CopyTo(Array array, int index) { order.CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return order.GetEnumerator(); }
    }
}
