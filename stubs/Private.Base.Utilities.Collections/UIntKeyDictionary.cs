// Stand-in for the platform's typed dictionary keyed by unsigned 32-bit tags; int keys are taken as their unsigned bit pattern.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class UIntKeyDictionary<T> : Dictionary<uint, T>
    {
        public UIntKeyDictionary() { }
        public UIntKeyDictionary(int capacity) : base(capacity) { }

        /// <summary>The value under the key, or the default (null) when there is none.</summary>
        public T this[int key]
        {
            get { T value; return TryGetValue(unchecked((uint)key), out value) ? value : default(T); }
            set { this[unchecked((uint)key)] = value; }
        }

        /// <summary>The value under the key, or the default (null) when there is none.</summary>
        public new T this[uint key]
        {
            get { T value; return TryGetValue(key, out value) ? value : default(T); }
            set { base[key] = value; }
        }

        public bool TryGetValue(int key, out T value) { return TryGetValue(unchecked((uint)key), out value); }
        public bool ContainsKey(int key) { return ContainsKey(unchecked((uint)key)); }
        public void Add(int key, T value) { Add(unchecked((uint)key), value); }
        public bool Remove(int key) { return Remove(unchecked((uint)key)); }
    }
}
