// Stand-in for the platform's output stream that only counts the bytes written (to learn an encoded length).
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class ByteOutputStreamCountOnly : IByteOutputStream
    {
        private int count;

        public virtual void WriteByte(byte b) { count++; }
        public virtual void WriteFinalByte(byte b) { count++; }
        public virtual void WriteBytes(int length, int offset, byte[] byteData) { if (length > 0) count += length; }
        public virtual void WriteFinalBytes(int length, int offset, byte[] byteData) { WriteBytes(length, offset, byteData); }

        public virtual int NrWrittenBytes { get { return count; } }
    }
}
