// Stand-in for the platform's output stream into a growing byte array.
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public class ByteOutputStreamByteArray : IByteOutputStream
    {
        private readonly MemoryStream bytes = new MemoryStream();

        public virtual void WriteByte(byte b) { bytes.WriteByte(b); }
        public virtual void WriteFinalByte(byte b) { bytes.WriteByte(b); }
        public virtual void WriteBytes(int length, int offset, byte[] byteData) { if (length > 0) bytes.Write(byteData, offset, length); }
        public virtual void WriteFinalBytes(int length, int offset, byte[] byteData) { WriteBytes(length, offset, byteData); }

        /// <summary>The bytes written so far (a copy).</summary>
        public virtual byte[] ByteArray { get { return bytes.ToArray(); } }
    }
}
