// Stand-in for the platform's random-access file reader: a byte input stream over a file that can be positioned anywhere.
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class RandomAccessFileByteInputStream : IRandomAccessByteInputStream
    {
        private readonly FileStream stream;

        public RandomAccessFileByteInputStream(string fileName)
        {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }

        public long Offset
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        public long Length
        {
            get { return stream.Length; }
        }

        public bool EndOfStream
        {
            get { return stream.Position >= stream.Length; }
        }

        /// <summary>No buffer of its own: reads go through in chunks of 32 KiB.</summary>
        public int ReadBufferSize { get { return 32 * 1024; } }

        public int ReadByte()
        {
            return stream.ReadByte();
        }

        /// <summary>Reads count bytes unless the file ends first; returns how many were read.</summary>
        public int ReadBytesExact(int count, int offset, byte[] returnBuffer)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(returnBuffer, offset + total, count - total);
                if (read <= 0) break;
                total += read;
            }
            return total;
        }

        public int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
        {
            return stream.Read(returnBuffer, offset, count);
        }

        /// <summary>Nothing is buffered for writing.</summary>
        public void Flush() { }

        public void Close()
        {
            stream.Close();
        }
    }
}
