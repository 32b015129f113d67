// Stand-in for the platform's memory manager: creates managed primitive arrays.
using System;

namespace Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager
{
    public interface IPrimitiveArrayFactory
    {
        /// <summary>An array of length elements of the primitive type, or null when there is no memory for it.</summary>
        IPrimitiveArray CreatePrimitiveArray(string owner, Type elementType, int length);
    }
}
