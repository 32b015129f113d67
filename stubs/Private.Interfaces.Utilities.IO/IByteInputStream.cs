// Stand-in for the platform's byte input stream interface (the reading side of its I/O layer).
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IByteInputStream
    {
        /// <summary>The next byte (0..255), or -1 at the end of the stream.</summary>
        int ReadByte();

        /// <summary>Reads up to count bytes into returnBuffer at offset; returns fewer only at the end of the stream.</summary>
        int ReadBytesExact(int count, int offset, byte[] returnBuffer);

        /// <summary>Reads up to count bytes that are at hand without waiting for more; returns how many were read.</summary>
        int ReadBytesAvailable(int count, int offset, byte[] returnBuffer);

        bool EndOfStream { get; }

        /// <summary>The size of the stream's read buffer: a good chunk size for reading through it.</summary>
        int ReadBufferSize { get; }
    }
}
