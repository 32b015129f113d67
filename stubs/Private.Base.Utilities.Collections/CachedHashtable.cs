// Stand-in for the platform's cached hashtable: a thread-safe Hashtable.
using System.Collections;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class CachedHashtable : Hashtable
    {
        private readonly object sync = new object();

        public override object SyncRoot { get { return sync; } }

        public override object this[object key]
        {
            get { lock (sync) return base[key]; }
            set { lock (sync) base[key] = value; }
        }

        public override void Add(object key, object value)
        {
            lock (sync) base.Add(key, value);
        }

        public override void Remove(object key)
        {
            lock (sync) base.Remove(key);
        }

        public override void Clear()
        {
            lock (sync) base.Clear();
        }
    }
}
