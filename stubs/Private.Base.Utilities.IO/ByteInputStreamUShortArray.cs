// Stand-in for the platform's input stream over a ushort array: serves its bytes in little-endian order, positionable.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class ByteInputStreamUShortArray : IRandomAccessByteInputStream
    {
        private ushort[] data = new ushort[0];
        private long position;
        private long start;
        private long length = -1;

        /// <summary>Serves the whole array from its start; the array is used as is, not copied.</summary>
        public virtual void Init(ushort[] values)
        {
            data = values;
            position = 0;
            start = 0;
            length = -1;
        }

        /// <summary>Serves length bytes from byte offset of the array (little-endian bytes of its values); not copied.</summary>
        public virtual void Init(ushort[] values, int offset, int length)
        {
            Init(values);
            start = offset;
            this.length = length;
        }

        /// <summary>Any object the creator of the stream hangs on it (e.g. the context the bytes were loaded in).</summary>
        public virtual object Piggyback { get; set; }

        public virtual long Length { get { return length >= 0 ? length : data.LongLength * 2 - start; } }
        public virtual long Offset { get { return position; } set { position = value; } }
        public virtual bool EndOfStream { get { return position >= Length; } }

        private byte At(long index)
        {
            index += start;
            ushort v = data[index >> 1];
            return (index & 1) == 0 ? (byte)v : (byte)(v >> 8);
        }

        /// <summary>No buffer of its own: reads go through in chunks of 32 KiB.</summary>
        public int ReadBufferSize { get { return 32 * 1024; } }

        public virtual int ReadByte()
        {
            return position < Length ? At(position++) : -1;
        }

        public virtual int ReadBytesExact(int count, int offset, byte[] returnBuffer)
        {
            int n = (int)System.Math.Min(count, Length - position);
            for (int i = 0; i < n; i++) returnBuffer[offset + i] = At(position + i);
            position += n;
            return n;
        }

        public virtual int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
        {
            return ReadBytesExact(count, offset, returnBuffer);
        }

        /// <summary>An array holds no resources: closing and flushing do nothing.</summary>
        public void Close() { }

        public void Flush() { }
    }
}
