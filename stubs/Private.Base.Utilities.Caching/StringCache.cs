// Stand-in for the platform's string cache: equal decoded strings share one instance.
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Caching
{
    public static class StringCache
    {
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        private static readonly object cleaner = new object();

        /// <summary>The cleaner of the cache; connections hold it while they are open.</summary>
        public static object StringCacheCleaner
        {
            get { return cleaner; }
        }

        /// <summary>Returns the cached instance equal to value, adding value when there is none.</summary>
        public static string Cache(string value)
        {
            if (value == null)
            {
                return null;
            }

            lock (cache)
            {
                string cached;
                if (!cache.TryGetValue(value, out cached))
                {
                    cache[value] = value;
                    cached = value;
                }
                return cached;
            }
        }
    }
}
