// Stand-in for the platform's bulk data made of several parts (e.g. frames) read one after the other as one stream.
using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataVectorStream : MarshalByRefObject, IBulkDataVectorStream, IBulkDataVector
    {
        private ArrayList parts = new ArrayList();
        private bool fixedParts;
        private int current;
        private long positionInPart;

        /// <summary>Takes the parts, their sizes final.</summary>
        public virtual void Init(ArrayList bulkObjects)
        {
            Init(bulkObjects, true, false);
        }

        public virtual void Init(ArrayList bulkObjects, bool fixedParts)
        {
            Init(bulkObjects, fixedParts, false);
        }

        public virtual void Init(ArrayList bulkObjects, bool fixedParts, bool explicitClose)
        {
            parts = bulkObjects ?? new ArrayList();
            this.fixedParts = fixedParts;
            ExplicitClose = explicitClose;
            current = 0;
            positionInPart = 0;
        }

        public virtual ArrayList BulkObjects { get { return parts; } }
        public virtual bool ExplicitClose { get; set; }

        public virtual long Size
        {
            get
            {
                long size = 0;
                foreach (IBulkData part in parts) size += part.Size;
                return size;
            }
        }

        public virtual bool IsFixed { get { return fixedParts; } }
        public virtual int NrOfElements { get { return 1; } }

        private long ReadPart(IBulkData part, long count, ref byte[] buffer, long offsetInBuffer)
        {
            if (part is IBulkDataRandomAccess) return ((IBulkDataRandomAccess)part).GetBulkSegment(positionInPart, count, ref buffer, offsetInBuffer);
            if (part is IBulkDataStreamAccess)
            {
                bool atEnd;
                return ((IBulkDataStreamAccess)part).ReadNext(count, count, ref buffer, offsetInBuffer, out atEnd);
            }
            throw new FailException("Bulk data part has no access interface");
        }

        public virtual long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            long total = 0;
            if (buffer == null || buffer.LongLength < offsetInBuffer + numToReadMaximum)
                Array.Resize(ref buffer, (int)(offsetInBuffer + Math.Min(numToReadMaximum, Size)));
            while (total < numToReadMaximum && current < parts.Count)
            {
                IBulkData part = (IBulkData)parts[current];
                long left = part.Size - positionInPart;
                if (left <= 0) { current++; positionInPart = 0; continue; }
                long got = ReadPart(part, Math.Min(left, numToReadMaximum - total), ref buffer, offsetInBuffer + total);
                if (got <= 0) { current++; positionInPart = 0; continue; }
                positionInPart += got;
                total += got;
            }
            atEnd = current >= parts.Count || (current == parts.Count - 1 && positionInPart >= ((IBulkData)parts[current]).Size);
            return total;
        }

        public virtual long SkipNext(long numToSkip, out bool atEnd)
        {
            byte[] scratch = new byte[(int)Math.Min(Math.Max(numToSkip, 0), 65536)];
            long done = 0;
            atEnd = current >= parts.Count;
            while (done < numToSkip && !atEnd)
            {
                long got = ReadNext(1, Math.Min(scratch.Length, numToSkip - done), ref scratch, 0, out atEnd);
                if (got <= 0) break;
                done += got;
            }
            return done;
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue != null && !(compareValue is IBulkData)) throw new FailException("Unequal compare types");
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            IBulkDataVector other = dataAttributeValue as IBulkDataVector;
            if (other == null) throw new FailException("The type is not equal to this data attribute value");
            Init(new ArrayList(other.BulkObjects), other.IsFixed, false);
        }

        /// <summary>Sets the window onto the part that holds the whole range (offset counted from the start of the first part); false when the range crosses parts.</summary>
        public virtual bool GetWindow(long offset, long length, IBulkDataWindow window)
        {
            long start = 0;
            foreach (IBulkData part in parts)
            {
                long size = part.Size;
                if (offset >= start && offset + length <= start + size)
                {
                    window.Init(offset - start, length, part);
                    return true;
                }
                start += size;
            }
            return false;
        }
    }
}
