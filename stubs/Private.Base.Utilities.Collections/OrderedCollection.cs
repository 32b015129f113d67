// Stand-in for the platform's ordered collection: a list that keeps insertion order.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class OrderedCollection : ArrayList
    {
        public OrderedCollection() { }
        public OrderedCollection(int capacity) : base(capacity) { }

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
