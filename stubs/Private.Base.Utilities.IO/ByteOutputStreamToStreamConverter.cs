// Stand-in for the platform's adapter that offers a byte output stream as a write-only .NET stream.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class ByteOutputStreamToStreamConverter : Stream
    {
        private readonly IByteOutputStream output;
        private long written;

        public ByteOutputStreamToStreamConverter(IByteOutputStream output)
        {
            this.output = output;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return written; } }
        public override long Position { get { return written; } set { throw new NotSupportedException(); } }

        public override void Write(byte[] buffer, int offset, int count)
        {
            output.WriteBytes(count, offset, buffer);
            written += count;
        }

        public override void Flush()
        {
            if (output is IIOControl) ((IIOControl)output).Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
