// Stand-in for the platform's typed dictionary keyed by unsigned 32-bit tags.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class UIntKeyDictionary<T> : Dictionary<uint, T>
    {
        public UIntKeyDictionary() { }
        public UIntKeyDictionary(int capacity) : base(capacity) { }
    }
}
