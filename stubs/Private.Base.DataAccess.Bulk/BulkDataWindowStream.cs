// Stand-in for the platform's window (offset, length) onto a bulk data that can only be streamed: chained windows share the stream and each starts where the one before it ends.
using System;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataWindowStream : MarshalByRefObject, IBulkDataWindowStream
    {
        private long offset;
        private long length;
        private IBulkDataStreamAccess source;
        private BulkDataWindowStream previous;
        private long position;

        public virtual void Init(long offset, long length, IBulkDataStreamAccess bulkData, bool ownsStream, IBulkDataWindowStream previous, IBulkDataWindowStream next, bool explicitClose)
        {
            this.offset = offset; this.length = length; source = bulkData; position = 0;
            this.previous = previous as BulkDataWindowStream;
        }

        public virtual long Size { get { return length; } }
        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }

        /// <summary>Whether all of this window has been read or skipped.</summary>
        public virtual bool Done { get { return position >= length; } }

        /// <summary>Makes sure the windows before this one have consumed their part of the shared stream.</summary>
        private void CatchUp()
        {
            if (previous != null && !previous.Done)
            {
                bool atEnd;
                previous.SkipNext(previous.length, out atEnd);
            }
        }

        public virtual long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            CatchUp();
            long n = Math.Max(0, Math.Min(numToReadMaximum, length - position));
            bool sourceEnd;
            long got = n == 0 ? 0 : source.ReadNext(Math.Min(numToReadMinimum, n), n, ref buffer, offsetInBuffer, out sourceEnd);
            position += got;
            atEnd = position >= length || got < n;
            return got;
        }

        public virtual long SkipNext(long numToSkip, out bool atEnd)
        {
            CatchUp();
            long n = Math.Max(0, Math.Min(numToSkip, length - position));
            bool sourceEnd;
            long got = n == 0 ? 0 : source.SkipNext(n, out sourceEnd);
            position += got;
            atEnd = position >= length || got < n;
            return got;
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue != null && !(compareValue is IBulkData)) throw new FailException("Unequal compare types");
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            throw new FailException("A window onto a stream cannot be initialised from another value");
        }
    }
}
