// Stand-in for the platform's memory manager: a block of managed memory holding a primitive array.
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IPrimitiveArray
    {
        /// <summary>The array (kept in place until ReleaseArray), or null when the memory is gone.</summary>
        Array ObtainArray();
        void ReleaseArray();
    }
}
