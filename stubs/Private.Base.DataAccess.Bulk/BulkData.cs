// Stand-in for the platform's in-memory bulk data: a byte buffer read as a stream from the start.
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkData : MarshalByRefObject, IBulkDataStreamAccess, IBulkDataRandomAccess, IBulkDataMemory, IPkgDataAttributeValue
    {
        private byte[] data = new byte[0];
        private long position;

        public BulkData() { }

        /// <summary>Takes the bytes as the whole bulk data and rewinds the stream.</summary>
        public virtual void Init(byte[] bytes) { data = bytes ?? new byte[0]; position = 0; }

        /// <summary>Allocates length bytes (zero) to be filled through BulkDataByReference.</summary>
        public virtual void Init(int length) { Init(new byte[length]); }

        public virtual void Init(long length) { Init(new byte[length]); }

        /// <summary>The array itself (not a copy).</summary>
        public virtual byte[] BulkDataByReference { get { return data; } }

        /// <summary>Lets go of the buffer (a caller still holding BulkDataByReference keeps its array).</summary>
        public virtual void Dispose() { data = new byte[0]; position = 0; }

        public virtual long GetBulkSegment(long offset, long length, ref byte[] buffer, long offsetInBuffer)
        {
            long n = Math.Max(0, Math.Min(length, data.LongLength - offset));
            if (buffer == null || buffer.LongLength < offsetInBuffer + n) Array.Resize(ref buffer, (int)(offsetInBuffer + n));
            Array.Copy(data, offset, buffer, offsetInBuffer, n);
            return n;
        }

        /// <summary>The whole bulk data.</summary>
        public virtual byte[] Bytes { get { return data; } }

        public virtual int NrOfElements { get { return 1; } }
        public virtual long Size { get { return data.LongLength; } }
        int IPkgDataAttributeValue.Size { get { return data.Length; } }
        public virtual bool IsFixed { get { return true; } }

        public virtual long ReadNext(long numToReadMinimum, long numToReadMaximum, ref byte[] buffer, long offsetInBuffer, out bool atEnd)
        {
            long n = Math.Min(numToReadMaximum, data.LongLength - position);
            if (buffer == null || buffer.LongLength < offsetInBuffer + n) Array.Resize(ref buffer, (int)(offsetInBuffer + n));
            Array.Copy(data, position, buffer, offsetInBuffer, n);
            position += n;
            atEnd = position >= data.LongLength;
            return n;
        }

        public virtual long SkipNext(long numToSkip, out bool atEnd)
        {
            long n = Math.Min(numToSkip, data.LongLength - position);
            position += n;
            atEnd = position >= data.LongLength;
            return n;
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            BulkData other = compareValue as BulkData;
            if (compareValue != null && other == null) throw new FailException("Unequal compare types");
            if (other == null) return CompareResult.GreaterThan;
            if (data.Length != other.data.Length) return data.Length < other.data.Length ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            for (int i = 0; i < data.Length; i++)
                if (data[i] != other.data[i]) return data[i] < other.data[i] ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            return CompareResult.Equal;
        }

        public virtual void InitFrom(IDataAttributeValue value)
        {
            BulkData other = value as BulkData;
            if (value != null && other == null) throw new FailException("The type is not equal to this data attribute value");
            Init(other == null ? null : (byte[])other.data.Clone());
        }

        public virtual IDataAttributeValue Copy()
        {
            BulkData copy = (BulkData)Activator.CreateInstance(GetType());
            copy.InitFrom(this);
            return copy;
        }
    }
}
