// Stand-in for the platform's adapter that reads a .NET stream as a byte input stream; a file stream gives its file name.
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class StreamToByteInputStreamConverter : IByteInputStream
    {
        private readonly Stream stream;
        private bool endOfStream;

        public StreamToByteInputStreamConverter(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>The file the stream reads, or null when it is no file stream.</summary>
        public string FileName
        {
            get { return stream is FileStream ? ((FileStream)stream).Name : null; }
        }

        /// <summary>No buffer of its own: reads go through in chunks of 32 KiB.</summary>
        public int ReadBufferSize { get { return 32 * 1024; } }

        public int ReadByte()
        {
            int b = endOfStream ? -1 : stream.ReadByte();
            if (b == -1) endOfStream = true;
            return b;
        }

        /// <summary>Reads count bytes unless the stream ends first; returns how many were read.</summary>
        public int ReadBytesExact(int count, int offset, byte[] returnBuffer)
        {
            int total = 0;
            while (total < count && !endOfStream)
            {
                int read = stream.Read(returnBuffer, offset + total, count - total);
                if (read <= 0) endOfStream = true;
                else total += read;
            }
            return total;
        }

        public int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
        {
            if (endOfStream) return 0;
            int read = stream.Read(returnBuffer, offset, count);
            if (read <= 0) endOfStream = true;
            return read < 0 ? 0 : read;
        }

        public void Close()
        {
            stream.Close();
        }

        public bool EndOfStream
        {
            get { return endOfStream; }
        }
    }
}
