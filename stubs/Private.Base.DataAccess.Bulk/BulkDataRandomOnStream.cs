// Stand-in for the platform's random access over compressed pixel data read from a stream: the fragments are read once and then served per frame, in their transfer syntax.
using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataRandomOnStream : MarshalByRefObject, IBulkDataVector, IBulkDataFormatNegotiate
    {
        private BulkDataCompressedStream source;
        private int frameSize;
        private string fallbackFileName;

        /// <summary>Serves the compressed stream; frameSize is the size of one decompressed frame.</summary>
        public virtual void Init(BulkDataCompressedStream source, int frameSize)
        {
            this.source = source;
            this.frameSize = frameSize;
        }

        /// <summary>The file the compressed pixel data came from (kept for reading it again).</summary>
        public virtual void FallbackFileDicomCompressed(string fileName, string transferSyntaxUID, int componentsInScan, ushort bitsAllocated,
            string photometricInterpretation, short planarConfiguration)
        {
            fallbackFileName = fileName;
        }

        public virtual string FallbackFileName { get { return fallbackFileName; } }
        public virtual int FrameSize { get { return frameSize; } }

        public virtual ArrayList BulkObjects { get { return source.BulkObjects; } }

        /// <summary>This view is made on a compressed stream (the other Init); it takes no parts of its own.</summary>
        void IBulkDataVector.Init(ArrayList bulkObjects)
        {
            throw new System.NotSupportedException("BulkDataRandomOnStream is made on a compressed stream");
        }
        public virtual long Size { get { return source.Size; } }
        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }
        public virtual string CurrentBulkFormat { get { return source.CurrentBulkFormat; } }
        public virtual int IsBulkDataFormatSupportedForRead(string format) { return source.IsBulkDataFormatSupportedForRead(format); }

        public virtual IBulkData GiveBulkInFormat(string format)
        {
            source.GiveBulkInFormat(format);
            return this;
        }

        public virtual int ByteFiller { get { return source.ByteFiller; } }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue != null && !(compareValue is IBulkData)) throw new FailException("Unequal compare types");
            return ReferenceEquals(this, compareValue) ? CompareResult.Equal : CompareResult.NotEqual;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            throw new FailException("Compressed pixel data cannot be initialised from another value");
        }
    }
}
