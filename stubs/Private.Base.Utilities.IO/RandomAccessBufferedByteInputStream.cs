// Stand-in for the platform's buffered random-access input stream: reads the stream it wraps in blocks of the given size.
using System;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class RandomAccessBufferedByteInputStream : IRandomAccessByteInputStream, IIOControl
    {
        private readonly IRandomAccessByteInputStream source;
        private readonly byte[] buffer;
        private long bufferStart;
        private int bufferCount;
        private long offset;

        public RandomAccessBufferedByteInputStream(IRandomAccessByteInputStream source, long bufferLength)
        {
            this.source = source;
            buffer = new byte[bufferLength];
            offset = source.Offset;
            bufferStart = offset;
        }

        public long Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        public long Length { get { return source.Length; } }

        public bool EndOfStream { get { return offset >= source.Length; } }

        /// <summary>Makes the buffer hold the byte at the offset, when there is one; false at the end.</summary>
        private bool Fill()
        {
            if (offset >= bufferStart && offset < bufferStart + bufferCount) return true;
            if (offset >= source.Length) return false;
            source.Offset = offset;
            bufferStart = offset;
            bufferCount = source.ReadBytesExact((int)Math.Min(buffer.Length, source.Length - offset), 0, buffer);
            return bufferCount > 0;
        }

        public int ReadBufferSize { get { return buffer.Length; } }

        public int ReadByte()
        {
            if (!Fill()) return -1;
            return buffer[offset++ - bufferStart];
        }

        public int ReadBytesExact(int count, int bufferOffset, byte[] returnBuffer)
        {
            int done = 0;
            while (done < count && Fill())
            {
                int at = (int)(offset - bufferStart);
                int n = Math.Min(count - done, bufferCount - at);
                Array.Copy(buffer, at, returnBuffer, bufferOffset + done, n);
                done += n;
                offset += n;
            }
            return done;
        }

        public int ReadBytesAvailable(int count, int bufferOffset, byte[] returnBuffer)
        {
            return ReadBytesExact(count, bufferOffset, returnBuffer);
        }

        public void Close()
        {
            IIOControl control = source as IIOControl;
            if (control != null) control.Close();
        }

        public void Flush()
        {
        }
    }
}
