// Stand-in for the platform's adapter that writes a byte output stream into a .NET stream; Close closes the stream.
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class StreamToByteOutputStreamConverter : IByteOutputStream, IIOControl
    {
        private readonly Stream stream;

        public StreamToByteOutputStreamConverter(Stream stream)
        {
            this.stream = stream;
        }

        public void WriteByte(byte b) { stream.WriteByte(b); }

        public void WriteFinalByte(byte b) { stream.WriteByte(b); }

        public void WriteBytes(int length, int offset, byte[] byteData)
        {
            if (length > 0) stream.Write(byteData, offset, length);
        }

        public void WriteFinalBytes(int length, int offset, byte[] byteData) { WriteBytes(length, offset, byteData); }

        public void Flush() { stream.Flush(); }

        public void Close() { stream.Close(); }
    }
}
