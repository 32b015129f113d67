// Stand-in for the platform's bulk data read lazily, once and in order, from the input stream it came in.
using System;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataStream : MarshalByRefObject, IBulkDataStreamAccess
    {
        private IByteInputStream stream;
        private long length;
        private long position;
        private bool closeAtEnd;

        /// <summary>The next length bytes of the stream; closeAtEnd closes the stream once they are read.</summary>
        public virtual void Init(IByteInputStream stream, long length, bool closeAtEnd)
        {
            this.stream = stream; this.length = length; this.closeAtEnd = closeAtEnd; position = 0;
        }

        public virtual long Size { get { return length; } }
        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }

        private void AtEnd()
        {
            if (position >= length && closeAtEnd && stream is IIOControl)
            {
                ((IIOControl)stream).Close();
                closeAtEnd = false;
            }
        }

        public virtual long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            long n = Math.Max(0, Math.Min(numToReadMaximum, length - position));
            if (buffer == null || buffer.LongLength < offsetInBuffer + n) Array.Resize(ref buffer, (int)(offsetInBuffer + n));
            int got = n == 0 ? 0 : stream.ReadBytesExact((int)n, (int)offsetInBuffer, buffer);
            position += got;
            atEnd = position >= length || got < n;
            AtEnd();
            return got;
        }

        public virtual long SkipNext(long numToSkip, out bool atEnd)
        {
            long n = Math.Max(0, Math.Min(numToSkip, length - position));
            byte[] scratch = new byte[(int)Math.Min(n, 65536)];
            long done = 0;
            while (done < n)
            {
                int got = stream.ReadBytesExact((int)Math.Min(scratch.Length, n - done), 0, scratch);
                if (got <= 0) break;
                done += got;
            }
            position += done;
            atEnd = position >= length;
            AtEnd();
            return done;
        }

        /// <summary>A stream can be read only once, so two streamed values are equal only when they are the same object.</summary>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue != null && !(compareValue is IBulkData)) throw new FailException("Unequal compare types");
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            throw new FailException("A streamed bulk data value cannot be initialised from another value");
        }
    }
}
