// Stand-in for the platform's garbage-collection helper: a hint that much memory has just been let go.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
    public static class GarbageCollector
    {
        /// <summary>Runs a collection now.</summary>
        public static void SuggestGC()
        {
            GC.Collect();
        }
    }
}
