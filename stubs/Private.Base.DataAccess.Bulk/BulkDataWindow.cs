// Stand-in for the platform's window (offset, length) onto another bulk data, read at any position (e.g. one frame of multi-frame pixel data).
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataWindow : MarshalByRefObject, IBulkDataWindow, IBulkDataStreamAccess, IPkgDataAttributeValue
    {
        private long offset;
        private long length;
        private IBulkData source;
        private byte[] streamedSource;
        private long position;

        public virtual void Init(long offset, long length, IBulkData bulkData)
        {
            this.offset = offset; this.length = length; source = bulkData; position = 0;
        }

        public virtual long Size { get { return length; } }
        int IPkgDataAttributeValue.Size { get { return (int)Math.Min(length, int.MaxValue); } }
        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }

        /// <summary>Reads from the source at offset + segmentOffset; a source that can only be streamed is read into memory once.</summary>
        public virtual long GetBulkSegment(long segmentOffset, long count, ref byte[] buffer, long offsetInBuffer)
        {
            long n = Math.Max(0, Math.Min(count, length - segmentOffset));
            if (buffer == null || buffer.LongLength < offsetInBuffer + n) Array.Resize(ref buffer, (int)(offsetInBuffer + n));
            if (n == 0) return 0;
            IBulkDataRandomAccess random = source as IBulkDataRandomAccess;
            if (random != null) return random.GetBulkSegment(offset + segmentOffset, n, ref buffer, offsetInBuffer);
            if (streamedSource == null)
            {
                IBulkDataStreamAccess stream = source as IBulkDataStreamAccess;
                if (stream == null) throw new FailException("Bulk data has no access interface");
                byte[] all = new byte[source.Size];
                bool atEnd;
                stream.ReadNext(source.Size, source.Size, ref all, 0, out atEnd);
                streamedSource = all;
            }
            long available = Math.Max(0, Math.Min(n, streamedSource.LongLength - offset - segmentOffset));
            Array.Copy(streamedSource, offset + segmentOffset, buffer, offsetInBuffer, available);
            return available;
        }

        public virtual long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            long n = GetBulkSegment(position, numToReadMaximum, ref buffer, offsetInBuffer);
            position += n;
            atEnd = position >= length;
            return n;
        }

        public virtual long SkipNext(long numToSkip, out bool atEnd)
        {
            long n = Math.Max(0, Math.Min(numToSkip, length - position));
            position += n;
            atEnd = position >= length;
            return n;
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue != null && !(compareValue is IBulkData)) throw new FailException("Unequal compare types");
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            BulkDataWindow other = dataAttributeValue as BulkDataWindow;
            if (other == null) throw new FailException("The type is not equal to this data attribute value");
            Init(other.offset, other.length, other.source);
        }

        public virtual IDataAttributeValue Copy()
        {
            BulkDataWindow copy = new BulkDataWindow();
            copy.InitFrom(this);
            return copy;
        }
    }
}
