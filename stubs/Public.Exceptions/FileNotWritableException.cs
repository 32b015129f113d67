// Stand-in for the platform's FileNotWritableException: a file or directory that is read-only or on read-only media.
using System;
using System.IO;

namespace Zentevik.EvvaVex.Public.Exceptions
{
    [Serializable]
    public class FileNotWritableException : IOException
    {
        public FileNotWritableException() { }
        public FileNotWritableException(string message) : base(message) { }
        public FileNotWritableException(string message, Exception inner) : base(message, inner) { }
    }
}
