// Stand-in for the platform's stream wrapper that can limit its throughput to a rate in kilobits per second.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public class ThrottledStream : Stream
    {
        private readonly Stream inner;
        private int rateKbps;
        private long bytesSinceStart;
        private readonly Stopwatch clock = new Stopwatch();

        public ThrottledStream(Stream inner) { this.inner = inner; }

        public Stream UnderlyingStream { get { return inner; } }

        /// <summary>Limits reads and writes to the rate from now on; 0 or less means no limit.</summary>
        public void Throttle(int theThrottleRateInKbps)
        {
            rateKbps = theThrottleRateInKbps;
            bytesSinceStart = 0;
            clock.Restart();
        }

        /// <summary>Longest pause in milliseconds one read or write may take for throttling; 0 or less means no cap.</summary>
        public int MaxThrottleDelay
        {
            get { return maxThrottleDelay; }
            set { maxThrottleDelay = value; }
        }

        private int maxThrottleDelay;

        public void Unthrottle() { rateKbps = 0; clock.Reset(); }

        private void Account(int count)
        {
            if (rateKbps <= 0 || count <= 0) return;
            bytesSinceStart += count;
            long dueMs = bytesSinceStart * 8 / rateKbps;
            long aheadMs = dueMs - clock.ElapsedMilliseconds;
            if (maxThrottleDelay > 0) aheadMs = Math.Min(aheadMs, maxThrottleDelay);
            if (aheadMs > 0) Thread.Sleep((int)Math.Min(aheadMs, int.MaxValue));
        }

        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return inner.Position; } set { inner.Position = value; } }
        public override void Flush() { inner.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { return inner.Seek(offset, origin); }
        public override void SetLength(long value) { inner.SetLength(value); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count);
            Account(n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            Account(count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
