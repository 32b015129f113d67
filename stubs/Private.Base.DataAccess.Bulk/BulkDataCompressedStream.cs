// Stand-in for the platform's compressed (encapsulated) pixel data read from a stream: the fragments after the basic offset table, kept in their transfer syntax.
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Bulk
{
    public class BulkDataCompressedStream : MarshalByRefObject, IBulkDataVector, IBulkDataFormatNegotiate
    {
        private const uint ItemTag = 0xFFFEE000u;
        private const uint SequenceDelimitationTag = 0xFFFEE0DDu;

        private IByteInputStream stream;
        private string transferSyntaxUID;
        private bool closeAtEnd;
        private ArrayList fragments;

        public virtual int ComponentsInScan { get; private set; }
        public virtual int NumberOfFrames { get; private set; }
        public virtual int BitsAllocated { get; private set; }
        public virtual string PhotometricInterpretation { get; private set; }
        public virtual short PlanarConfiguration { get; private set; }
        /// <summary>Bytes of one decompressed frame.</summary>
        public virtual int FrameSize { get; private set; }

        /// <summary>The encapsulated value that follows in the stream (items up to the sequence delimiter, little endian), compressed in the transfer syntax.</summary>
        public virtual void Init(IByteInputStream stream, string transferSyntaxUID, int componentsInScan, int numberOfFrames, int bitsAllocated,
            string photometricInterpretation, short planarConfiguration, int frameSize, bool closeAtEnd)
        {
            this.stream = stream;
            this.transferSyntaxUID = transferSyntaxUID;
            ComponentsInScan = componentsInScan;
            NumberOfFrames = numberOfFrames;
            BitsAllocated = bitsAllocated;
            PhotometricInterpretation = photometricInterpretation;
            PlanarConfiguration = planarConfiguration;
            FrameSize = frameSize;
            this.closeAtEnd = closeAtEnd;
            fragments = null;
        }

        private uint ReadUInt16()
        {
            byte[] b = new byte[2];
            if (stream.ReadBytesExact(2, 0, b) != 2) throw new FailException("Encapsulated pixel data ends early");
            return (uint)(b[0] | b[1] << 8);
        }

        private uint ReadUInt32()
        {
            byte[] b = new byte[4];
            if (stream.ReadBytesExact(4, 0, b) != 4) throw new FailException("Encapsulated pixel data ends early");
            return (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24);
        }

        /// <summary>Takes the fragments (BulkData) as they are, instead of reading them from a stream.</summary>
        public virtual void Init(ArrayList bulkObjects)
        {
            fragments = bulkObjects;
        }

        /// <summary>The fragments (BulkData), read from the stream on first use; the basic offset table is left out.</summary>
        public virtual ArrayList BulkObjects
        {
            get
            {
                if (fragments != null) return fragments;
                fragments = new ArrayList();
                bool first = true;
                while (true)
                {
                    uint group = ReadUInt16();
                    uint element = ReadUInt16();
                    uint tag = group << 16 | element;
                    uint itemLength = ReadUInt32();
                    if (tag == SequenceDelimitationTag) break;
                    if (tag != ItemTag) throw new FailException("Encapsulated pixel data: item tag expected, found " + tag.ToString("X8"));
                    byte[] bytes = new byte[itemLength];
                    if (itemLength > 0 && stream.ReadBytesExact((int)itemLength, 0, bytes) != itemLength)
                        throw new FailException("Encapsulated pixel data ends early");
                    if (first)
                    {
                        // The first item is the basic offset table.
                        first = false;
                        continue;
                    }
                    BulkData fragment = new BulkData();
                    fragment.Init(bytes);
                    fragments.Add(fragment);
                }
                if (closeAtEnd && stream is IIOControl) ((IIOControl)stream).Close();
                return fragments;
            }
        }

        public virtual long Size
        {
            get
            {
                long size = 0;
                foreach (BulkData fragment in BulkObjects) size += fragment.Size;
                return size;
            }
        }

        public virtual bool IsFixed { get { return true; } }
        public virtual int NrOfElements { get { return 1; } }

        public virtual string CurrentBulkFormat { get { return transferSyntaxUID; } }

        /// <summary>3 (as held) for the transfer syntax the fragments are in; 0 for any other (no decompressor here).</summary>
        public virtual int IsBulkDataFormatSupportedForRead(string format)
        {
            return string.Equals(format, transferSyntaxUID, StringComparison.Ordinal) ? 3 : 0;
        }

        public virtual IBulkData GiveBulkInFormat(string format)
        {
            if (IsBulkDataFormatSupportedForRead(format) == 0)
                throw new FailException("Compressed pixel data in " + transferSyntaxUID + " cannot be given in " + format);
            return this;
        }

        public virtual int ByteFiller { get { return 0; } }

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
