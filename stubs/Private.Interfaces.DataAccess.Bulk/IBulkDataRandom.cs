// Stand-in for the platform's lazily read bulk data: a range of a positionable stream or of a memory block, read at any position.
using System;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IBulkDataRandom : IBulkDataRandomAccess, IBulkDataStreamAccess
    {
        /// <summary>The length bytes from offset in the stream, which belongs to the named file.</summary>
        void Init(long offset, long length, IRandomAccessByteInputStream stream, string fileName);
        void Init(long offset, long length, IRandomAccessByteInputStream stream);
        void Init(long offset, long length, IPrimitiveArray managedMemory);
        /// <summary>The length bytes from byte offset in a primitive array.</summary>
        void Init(long offset, long length, Array plainMemory);
        /// <summary>Where the same bytes can be read again when the source is gone: the file and the offset of the bytes in it.</summary>
        void FallbackFile(string fileName, long offset);
        bool AutoRealignZeroOffset { get; set; }
        /// <summary>Reads the bytes into memory now (true) so the source is no longer needed.</summary>
        void ReadInPlainMemory(bool now);
        /// <summary>A bulk data of the length bytes from offset of this one; ownsSource when the window is to close this one.</summary>
        IBulkData MakeBulkDataWindow(long offset, long length, bool ownsSource);
        /// <summary>Has the loader read the bytes into memory with its other requests, then calls the callback (if any) with the state.</summary>
        void SetupFastLoad(IPrimitiveArrayFactory memoryFactory, Type elementType, Zentevik.EvvaVex.Public.Services.MemoryManager.FastFileLoader loader, Zentevik.EvvaVex.Public.Services.MemoryManager.FastLoadCallBack callback, object state, bool startNow);
    }
}
