// Stand-in for the platform's pool of byte buffers of exactly the asked size; freed buffers are handed out again.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Collections
{
    public class ByteArrayCacheExactSize
    {
        public static readonly ByteArrayCacheExactSize Cache = new ByteArrayCacheExactSize();
        private readonly List<byte[]> free = new List<byte[]>();

        /// <summary>A buffer of exactly size bytes (contents undefined).</summary>
        public byte[] Alloc(int size)
        {
            lock (free)
            {
                for (int i = 0; i < free.Count; i++)
                    if (free[i].Length == size) { byte[] b = free[i]; free.RemoveAt(i); return b; }
            }
            return new byte[size];
        }

        /// <summary>Gives the buffer back and clears the caller's reference.</summary>
        public void Free(ref byte[] buffer)
        {
            if (buffer == null) return;
            lock (free) { if (free.Count < 16) free.Add(buffer); }
            buffer = null;
        }
    }
}
