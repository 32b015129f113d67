// Stand-in for the platform's byte-array input stream: serves the bytes of one array in order.
using System;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class ByteInputStreamByteArray : IByteInputStream
    {
        private byte[] data = new byte[0];
        private int position;

        /// <summary>Serves the whole array from its start; the array is used as is, not copied.</summary>
        public virtual void Init(byte[] bytes)
        {
            data = bytes;
            position = 0;
        }

        /// <summary>Serves length bytes from offset of the array.</summary>
        public virtual void Init(byte[] bytes, int offset, int length)
        {
            byte[] window = new byte[length];
            Array.Copy(bytes, offset, window, 0, length);
            Init(window);
        }

        /// <summary>No buffer of its own: reads go through in chunks of 32 KiB.</summary>
        public int ReadBufferSize { get { return 32 * 1024; } }

        public virtual int ReadByte()
        {
            return position < data.Length ? data[position++] : -1;
        }

        public virtual int ReadBytesExact(int count, int offset, byte[] returnBuffer)
        {
            int n = Math.Min(count, data.Length - position);
            Array.Copy(data, position, returnBuffer, offset, n);
            position += n;
            return n;
        }

        public virtual int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
        {
            return ReadBytesExact(count, offset, returnBuffer);
        }

        /// <summary>Any object the creator of the stream hangs on it (e.g. the context the bytes were loaded in).</summary>
        public virtual object Piggyback { get; set; }

        public virtual bool EndOfStream
        {
            get { return position >= data.Length; }
        }
    }
}
