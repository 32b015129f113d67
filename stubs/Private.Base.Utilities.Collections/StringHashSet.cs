// Stand-in for the platform's set of strings (ordinal comparison).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class StringHashSet : ISet
    {
        private readonly HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);

        public bool Contains(object item) { return item is string && items.Contains((string)item); }
        public bool Add(object item) { return items.Add((string)item); }
        public void AddAll(IEnumerable values) { foreach (object value in values) Add(value); }
        public int Count { get { return items.Count; } }
        public bool Empty { get { return items.Count == 0; } }
        public object SyncRoot { get { return items; } }
        public bool IsSynchronized { get { return false; } }
        public void CopyTo(Array array, int index) { foreach (string item in items) array.SetValue(item, index++); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }
}
