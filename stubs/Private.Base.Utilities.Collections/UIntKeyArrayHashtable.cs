// Stand-in for the platform's table keyed by unsigned 32-bit tags.
using System.Collections;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class UIntKeyArrayHashtable : IEnumerable
    {
        private readonly Dictionary<uint, object> table;

        public UIntKeyArrayHashtable() : this(8) { }
        public UIntKeyArrayHashtable(int capacity) { table = new Dictionary<uint, object>(capacity); }

        /// <summary>The value under the key, or null.</summary>
        public object this[uint key]
        {
            get { object v; return table.TryGetValue(key, out v) ? v : null; }
            set { table[key] = value; }
        }

        public int Count { get { return table.Count; } }
        public ICollection Keys { get { return new List<uint>(table.Keys); } }
        public ICollection Values { get { return new List<object>(table.Values); } }
        public bool ContainsKey(uint key) { return table.ContainsKey(key); }
        public bool ContainsValue(object value) { return table.ContainsValue(value); }
        public bool Contains(uint key) { return table.ContainsKey(key); }
        /// <summary>Only a hint for the expected size; the table grows as needed.</summary>
        public void EnsureCapacity(int capacity) { }
        /// <summary>Copies the keys into keys, in the order CopyTo gives the values.</summary>
        public void GetKeys(uint[] keys) { table.Keys.CopyTo(keys, 0); }
        /// <summary>Copies the values into array from index, in the order GetKeys gives the keys.</summary>
        public void CopyTo(object[] array, int index) { table.Values.CopyTo(array, index); }
        public void Add(uint key, object value) { table.Add(key, value); }
        public void Remove(uint key) { table.Remove(key); }
        public void Clear() { table.Clear(); }
        public IEnumerator GetEnumerator() { return table.GetEnumerator(); }
    }
}
