// Stand-in for the platform's I/O layer: a read-only window [start, start + length) of a seekable stream, seen as a stream of its own.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class WindowedReadOnlyStream : Stream
    {
        private readonly Stream inner;
        private readonly long start;
        private readonly long length;
        private long position;

        public WindowedReadOnlyStream(Stream stream, int startOffset, int length)
        {
            inner = stream;
            start = startOffset;
            this.length = length;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return length; } }

        public override long Position
        {
            get { return position; }
            set { position = Math.Max(0, Math.Min(value, length)); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = (int)Math.Min(count, length - position);
            if (n <= 0) return 0;
            inner.Position = start + position;
            n = inner.Read(buffer, offset, n);
            position += n;
            return n;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            Position = origin == System.IO.SeekOrigin.Begin ? offset : origin == System.IO.SeekOrigin.Current ? position + offset : length + offset;
            return position;
        }

        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException("read-only window"); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException("read-only window"); }
    }
}
