/*
 * Holds the state of one load as five settable properties, with no checks or logic of its own: a
 * source file name, an offset, a primitive-array factory, and two memory holders, one managed and
 * one a plain Array.
 */
using System;

using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    public class FastLoadContext
    {
        private String sourceFilename;
        /// <summary>
        /// Starts at zero and accepts any value, negative included.
        /// </summary>
        private Int32 inMemoryOffset;

        private IPrimitiveArrayFactory memoryFactory;
        /// <summary>
        /// Nothing ties this to PlainMemory; either, both or neither may be set, and both start
        /// null.
        /// </summary>
        private IPrimitiveArray managedMemory;
        private Array plainMemory;

        public String SourceFilename
        {
            get { return sourceFilename; }
            set { sourceFilename = value; }
        }

        public Int32 InMemoryOffset
        {
            get { return inMemoryOffset; }
            set { inMemoryOffset = value; }
        }

        public IPrimitiveArrayFactory MemoryFactory
        {
            get { return memoryFactory; }
            set { memoryFactory = value; }
        }

        public IPrimitiveArray ManagedMemory
        {
            get { return managedMemory; }
            set { managedMemory = value; }
        }

        public Array PlainMemory
        {
            get { return plainMemory; }
            set { plainMemory = value; }
        }
    }
}
