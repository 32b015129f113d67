// Stand-in for the platform's lazily read bulk data: reads its range from a positionable stream or a memory block when asked, falling back to a file when the source is gone.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataRandom : MarshalByRefObject, IBulkDataRandom, IPkgDataAttributeValue
    {
        /// <summary>A window on the bytes; this object stays open (the window does not close its source).</summary>
        public virtual IBulkData MakeBulkDataWindow(long offset, long length, bool ownsSource)
        {
            BulkDataWindow window = new BulkDataWindow();
            window.Init(offset, length, this);
            return window;
        }

        private long baseOffset;
        private long length;
        private IRandomAccessByteInputStream stream;
        private IPrimitiveArray managedMemory;
        private Array plainMemory;
        private string fallbackFileName;
        private long fallbackOffset;
        private string compressedFallbackSyntax;
        private long position;

        public virtual void Init(long offset, long length, IRandomAccessByteInputStream stream, string fileName)
        {
            Init(offset, length, stream);
            FallbackFile(fileName, offset);
        }

        public virtual void Init(long offset, long length, IRandomAccessByteInputStream stream)
        {
            baseOffset = offset; this.length = length; this.stream = stream; position = 0;
        }

        public virtual void Init(long offset, long length, IPrimitiveArray managedMemory)
        {
            baseOffset = offset; this.length = length; this.managedMemory = managedMemory; position = 0;
        }

        public virtual void Init(long offset, long length, Array plainMemory)
        {
            baseOffset = offset; this.length = length; this.plainMemory = plainMemory; position = 0;
        }

        /// <summary>The bytes are read into plain memory (the factory and element type are not used here) when the loader runs the request.</summary>
        public virtual void SetupFastLoad(IPrimitiveArrayFactory memoryFactory, Type elementType, Zentevik.EvvaVex.Public.Services.MemoryManager.FastFileLoader loader, Zentevik.EvvaVex.Public.Services.MemoryManager.FastLoadCallBack callback, object state, bool startNow)
        {
            loader.SetupRequest(() => ReadInPlainMemory(true), r => { if (callback != null) callback(this, state); }, state);
            if (startNow) loader.RequestsGo();
        }

        public virtual void FallbackFile(string fileName, long offset)
        {
            fallbackFileName = fileName;
            fallbackOffset = offset;
        }

        /// <summary>The memory holds the decompressed bytes of pixel data that the file holds compressed in the transfer syntax; a fallback to such a file would need a decompressor.</summary>
        public virtual void FallbackFileDicomCompressed(string fileName, long offset, string transferSyntaxUID, int componentsInScan, ushort bitsAllocated,
            string photometricInterpretation, short planarConfiguration, long availableLength, bool ownsMemory, IPrimitiveArrayFactory memoryFactory)
        {
            fallbackFileName = fileName;
            fallbackOffset = offset;
            compressedFallbackSyntax = transferSyntaxUID;
        }

        public virtual bool AutoRealignZeroOffset { get; set; }

        public virtual void ReadInPlainMemory(bool now)
        {
            if (!now || plainMemory is byte[] && baseOffset == 0 && ((byte[])plainMemory).LongLength == length) return;
            byte[] all = new byte[length];
            long n = GetBulkSegment(0, length, ref all, 0);
            if (n != length) throw new FailException("Bulk data: read " + n + " of " + length + " bytes into memory");
            plainMemory = all; baseOffset = 0; stream = null; managedMemory = null;
        }

        public virtual long Size { get { return length; } }
        int IPkgDataAttributeValue.Size { get { return (int)Math.Min(length, int.MaxValue); } }
        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }

        public virtual long GetBulkSegment(long offset, long count, ref byte[] buffer, long offsetInBuffer)
        {
            long n = Math.Max(0, Math.Min(count, length - offset));
            if (buffer == null || buffer.LongLength < offsetInBuffer + n) Array.Resize(ref buffer, (int)(offsetInBuffer + n));
            if (n == 0) return 0;
            if (plainMemory != null)
            {
                Buffer.BlockCopy(plainMemory, (int)(baseOffset + offset), buffer, (int)offsetInBuffer, (int)n);
                return n;
            }
            if (managedMemory != null)
            {
                Array array = managedMemory.ObtainArray();
                if (array != null)
                {
                    try { Buffer.BlockCopy(array, (int)(baseOffset + offset), buffer, (int)offsetInBuffer, (int)n); }
                    finally { managedMemory.ReleaseArray(); }
                    return n;
                }
                return FromFallback(offset, n, buffer, offsetInBuffer);
            }
            if (stream != null)
            {
                try
                {
                    stream.Offset = baseOffset + offset;
                    return stream.ReadBytesExact((int)n, (int)offsetInBuffer, buffer);
                }
                catch (ObjectDisposedException)
                {
                    return FromFallback(offset, n, buffer, offsetInBuffer);
                }
                catch (IOException)
                {
                    return FromFallback(offset, n, buffer, offsetInBuffer);
                }
            }
            return FromFallback(offset, n, buffer, offsetInBuffer);
        }

        private long FromFallback(long offset, long n, byte[] buffer, long offsetInBuffer)
        {
            if (fallbackFileName == null) throw new FailException("Bulk data source is gone and there is no file to read it from");
            if (compressedFallbackSyntax != null) throw new FailException("Bulk data source is gone; its file " + fallbackFileName + " holds it compressed (" + compressedFallbackSyntax + ")");
            using (FileStream file = new FileStream(fallbackFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                file.Position = fallbackOffset + offset;
                long done = 0;
                while (done < n)
                {
                    int got = file.Read(buffer, (int)(offsetInBuffer + done), (int)(n - done));
                    if (got <= 0) break;
                    done += got;
                }
                return done;
            }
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

        private byte[] All()
        {
            byte[] all = new byte[length];
            GetBulkSegment(0, length, ref all, 0);
            return all;
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            IBulkDataRandomAccess other = compareValue as IBulkDataRandomAccess;
            if (compareValue != null && other == null) throw new FailException("Unequal compare types");
            if (other == null) return CompareResult.GreaterThan;
            if (length != other.Size) return length < other.Size ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            byte[] mine = All();
            byte[] theirs = new byte[length];
            other.GetBulkSegment(0, length, ref theirs, 0);
            for (long i = 0; i < length; i++)
                if (mine[i] != theirs[i]) return mine[i] < theirs[i] ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            return CompareResult.Equal;
        }

        /// <summary>Takes a copy, in memory, of the bytes of another randomly or stream-readable bulk data.</summary>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            IBulkData other = dataAttributeValue as IBulkData;
            if (other == null) throw new FailException("The type is not equal to this data attribute value");
            byte[] all = new byte[other.Size];
            if (other is IBulkDataRandomAccess) ((IBulkDataRandomAccess)other).GetBulkSegment(0, other.Size, ref all, 0);
            else if (other is IBulkDataStreamAccess)
            {
                bool atEnd;
                ((IBulkDataStreamAccess)other).ReadNext(other.Size, other.Size, ref all, 0, out atEnd);
            }
            else throw new FailException("Bulk data has no access interface");
            Init(0, all.LongLength, all);
        }

        public virtual IDataAttributeValue Copy()
        {
            BulkDataRandom copy = new BulkDataRandom();
            copy.Init(0, length, All());
            return copy;
        }
    }
}
