// Stand-in for the platform's input stream wrapper that adds mark and reset by remembering the bytes read since the mark.
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class ByteInputStreamMarkReset : IByteInputStream, IMarkReset, IIOControl
    {
        private readonly IByteInputStream inner;
        private List<byte> remembered;
        private byte[] replay;
        private int replayPosition;

        public ByteInputStreamMarkReset(IByteInputStream inner) { this.inner = inner; }

        public virtual void Mark(int maxRemember)
        {
            List<byte> kept = new List<byte>(maxRemember > 0 ? maxRemember : 16);
            // Bytes not yet replayed stay ahead of the new mark.
            if (replay != null)
            {
                for (int i = replayPosition; i < replay.Length; i++) kept.Add(replay[i]);
            }
            replay = kept.Count > 0 ? kept.ToArray() : null;
            replayPosition = 0;
            remembered = new List<byte>(maxRemember > 0 ? maxRemember : 16);
        }

        public virtual void Reset()
        {
            if (remembered == null) throw new InvalidOperationException("Reset without Mark");
            List<byte> again = new List<byte>(remembered);
            if (replay != null)
            {
                for (int i = replayPosition; i < replay.Length; i++) again.Add(replay[i]);
            }
            replay = again.ToArray();
            replayPosition = 0;
            remembered = null;
        }

        private int Next()
        {
            int b;
            if (replay != null && replayPosition < replay.Length) b = replay[replayPosition++];
            else b = inner.ReadByte();
            if (b >= 0 && remembered != null) remembered.Add((byte)b);
            return b;
        }

        public int ReadBufferSize { get { return inner.ReadBufferSize; } }

        public virtual int ReadByte() { return Next(); }

        public virtual int ReadBytesExact(int count, int offset, byte[] returnBuffer)
        {
            int n = 0;
            while (n < count && replay != null && replayPosition < replay.Length)
            {
                returnBuffer[offset + n] = (byte)Next();
                n++;
            }
            if (n < count)
            {
                int got = inner.ReadBytesExact(count - n, offset + n, returnBuffer);
                if (remembered != null) for (int i = 0; i < got; i++) remembered.Add(returnBuffer[offset + n + i]);
                n += got;
            }
            return n;
        }

        public virtual int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
        {
            return ReadBytesExact(count, offset, returnBuffer);
        }

        public virtual bool EndOfStream
        {
            get { return (replay == null || replayPosition >= replay.Length) && inner.EndOfStream; }
        }

        public virtual void Close() { if (inner is IIOControl) ((IIOControl)inner).Close(); }
        public virtual void Flush() { if (inner is IIOControl) ((IIOControl)inner).Flush(); }
    }
}
