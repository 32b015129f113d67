namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Text;

    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress;
    using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
    using DorlelioLogger = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using Zentevik.EvvaVex.Public.Interfaces.Viewing;

    using DAIDictionaryUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil;
    using DataItemsFactoryUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil;
    using DAIUpdateUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUpdateUtil;
    using DAIUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
    using MultiFrameUtils = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.MultiFrameUtils;
    using PatientAnonymization = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.PatientAnonymization;
    using BaseLogEvent = Zentevik.EvvaVex.Private.Base.Utilities.Logging.BaseLogEvent;
    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Private.Interfaces.Viewing;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

    /// <summary>
    /// This class contains the mechanism to write DICOM data objects.
    /// It can for instance be used to write DICOM attributes to a :
    /// <ul>
    /// <li> byte accumulating stream for:
    /// <ul>
    /// <li> length (size) evaluation/calculation</li>
    /// <li> digital signature calculation </li>
    /// </ul>
    /// <li> file that will be written out to disk for:
    /// <ul>
    /// <li> DICOMDIR DICOM attributes </li>
    /// <li> Dump DICOM attributes in (DICOMSCRIBE) format </li>
    /// </ul>
    /// </ul>
    /// </summary>
    public class DICOMDataObjectOutputStream : IConfigDICOMTransferSyntax, IDataObjectOutput, IStreamOffset, ISetProgressListener
    {
        private static Wall characterSetWall = Wall.RootGetWall("CharacterSets");

        /// <summary>
        /// When true, a specific character set attribute (0008,0005) present in the data object
        /// is discarded and the attribute is built again while encoding.
        /// </summary>
        private static bool specificCharacterSetIgnoreObject = Wall.GetBoolean(characterSetWall, "specificCharacterSetIgnoreObject", false);

        /// <summary>
        /// When true, the character sets are used as given, without deriving them from the attribute values.
        /// </summary>
        private static bool specificCharacterUseDirectly = Wall.GetBoolean(characterSetWall, "specificCharacterUseDirectly", false);
        /// <summary>
        /// setting for optimalisations.
        /// </summary>
        private static Wall myWall = Wall.RootGetWall("DICOMDataObjectOutputStream");
        /// <summary>
        /// Whether sequences are written with explicit length, default false.
        /// </summary>
        private static bool writeSQExplicitLengthFlag = Wall.GetBoolean(myWall, "writeSQExplicitLength", false);
        /// <summary>
        /// Selects which bulk data access interfaces may be used when writing bulk data.
        /// The setting is read from the "selectBulkWriteMask" value.
        /// </summary>
        private static int selectBulkMask = Wall.GetInt(myWall, "selectBulkWriteMask", 2147483647);

        /// <summary>
        /// the current frame number while encoding.
        /// </summary>
        private int botCurrentFrame;

        /// <summary>
        /// the encoded length of the pixel encoding tags and lengths.
        /// </summary>
        private int botOffsetBase;

        /// <summary>
        /// the frame offset table in the fragments.
        /// </summary>
        private int[] botOffsetTable;

        /// <summary>
        /// boolean to keep track of the frame boundaries in which the offset is added.
        /// </summary>
        private bool botStartFrame;

        private int bulkDataChunkSize = 524288;

        private long bytesWritten;
        private Broker contextBroker;

        private IByteOutputStream outputStream;

        private IDataDictionary dataDictionary;
        private ArrayList mostRecentSend;

        private IProgressListener progressListener;
        private string writeSQExplicitLength;
        protected internal bool suppressFinalFlag;

        private IDICOMTransferSyntax transferSyntax;

        /*
        * Members regarding compression:
        */
        private int rows;
        private int cols;
        private int pixelDepth;
        private int bitsAllocated;
        private bool compressSyntax;
        private IDataObject optionalParamsForCompress;
        private bool isMultiFrame;
        private int numberOfFrames;
        private ICompressEngine compressorEngine;
        private int framesSoFar;
        private int frameSize;
        private long picSizeSoFar;
        private string colorInterpretation;
        // saved value of planarConfiguration
        private short savedPlanarConfiguration;
        private int samplesPerPixel = 1;
        private short[] planarConfiguration = new short[1];
        private ushort[] redPalette;
        private ushort[] bluePalette;
        private ushort[] greenPalette;
        private ushort[] redDecriptor;
        private ushort[] blueDecriptor;
        private ushort[] greenDecriptor;
        private string paletteTableId;
        private bool deriveDicomDirOffsets;
        private UIntKeyDictionary<int> oldOffsetToNewOffsetTable;
        // calculation is going on of BOT table
        private bool botCalculation;
        private bool createBotOnCompress = defaultCreateBotOnCompress;
        private static bool defaultCreateBotOnCompress = Wall.GetBoolean(myWall, "defaultCreateBotOnCompress", false);

        private bool useConfiguredMultiByteSpecificCharacter;

        /// <summary>
        /// Creates a stream that writes DICOM data objects to the given byte output stream,
        /// using the given dictionary.
        /// </summary>
        public DICOMDataObjectOutputStream(IByteOutputStream outStream, IDataDictionary dictionary)
        {
            this.outputStream = outStream;
            this.dataDictionary = dictionary;
            this.bytesWritten = 0;
            this.contextBroker = Broker.GetBroker("DICOM");
        }

        /// <summary>
        /// Adjust the buffer size used to encode (sub) attributes of type bulk data.
        /// This adjustment will take effect at the next write!
        /// Note: The minimum value is demanded to be even!
        /// @param sizeInBytes A sizeInBytes in bytes to set as actual data object segment size.
        /// </summary>
        public virtual int BulkDataChunkSize
        {
            set
            {
                if (value <= 0)
                {
                    return;  // forget it silently
                }
                if (this.bulkDataChunkSize != value)
                {
                    this.bulkDataChunkSize = value;
                    if ((this.bulkDataChunkSize & 1) != 0) this.bulkDataChunkSize++;
                }
            }
        }

        private void Failure(string why, System.Exception cause)
        {
            string errMsg = "Encoding problem: " + why;
            DorlelioLogger.LogNonRecoverableError(LogEvent.encoding, errMsg, cause);
            throw new FailException(errMsg, cause, 2);
        }

        /// <summary>
        /// Every byte written through this class must also advance bytesWritten, because attribute
        /// offsets and DICOMDIR offsets are read from it.
        /// </summary>
        private void Write(System.Int32 aByte)
        {
            this.outputStream.WriteByte((byte)aByte);
            this.bytesWritten++;
        }

        /// <summary>
        /// Only the low 16 bits are written. For example, 0x1234 becomes 34 12 in little endian and
        /// 12 34 in big endian.
        /// </summary>
        private void WriteShort(int shortValue)
        {
            if (this.transferSyntax.UseBigEndian)
            {
                Write((shortValue >> 8) & 0xFF);  // MSB
                Write((shortValue) & 0xFF);  // LSB
            }
            else
            {
                Write((shortValue) & 0xFF);  // LSB
                Write((shortValue >> 8) & 0xFF);  // MSB
            }
        }

        /// <summary>
        /// For example, -1 becomes FF FF FF FF in either order, which is the undefined-length
        /// marker used for sequences and items.
        /// </summary>
        private void WriteInt(int intValue)
        {
            if (this.transferSyntax.UseBigEndian)
            {
                Write((intValue >> 24) & 0xFF);  // MSB
                Write((intValue >> 16) & 0xFF);
                Write((intValue >> 8) & 0xFF);
                Write((intValue) & 0xFF);        // LSB
            }
            else
            {
                Write((intValue) & 0xFF);        // LSB
                Write((intValue >> 8) & 0xFF);
                Write((intValue >> 16) & 0xFF);
                Write((intValue >> 24) & 0xFF);  // MSB
            }
        }

        /// <summary>
        /// Group and element are each written as a 16-bit value in the current byte order. For
        /// example, 0x7FE00010 becomes E0 7F 10 00 in little endian.
        /// </summary>
        private void WriteTag(uint tag)
        {
            WriteShort((int)(tag >> 16) & 0xFFFF);  // Group
            WriteShort(((int)tag) & 0xFFFF);  // Element
        }


        /// <summary>
        /// Each char is narrowed to its low byte, so only single-byte characters such as VR codes
        /// and the file prefix come out as intended.
        /// </summary>
        private void WriteString(string stringValue)
        {
            int len = stringValue.Length;
            for (int i = 0; i < len; i++)
            {
                Write(stringValue[i]);
            }
        }

        /// <summary>
        /// proactive swapping of bulk data attribute.
        /// </summary>
        protected internal static void SwapBytes(long actual, byte[] chunk, int dicomVR)
        {
            int swapLength = 2;
            int offSet = 0;
            // VR code 26 is handled as a 4-byte swap unit. All other codes use 2-byte units.
            if (dicomVR == 26)  // OF
            {
                swapLength = 4;
            }
            string message;
            if ((actual % swapLength) != 0)
            {
                //VR - OW, OF fields should have even number of bytes as bytes data
                //In some cases, if the aSC has odd number of bytes (generally PixelData)
                // then it will be written with an extra 0 data
                DorlelioLogger.LogWarning(LogEvent.unknown, "BulkData with VR-OW/VR-OF has odd length");
                if (chunk.Length <= actual)
                {
                    message = "internal software bug: chunk improper sized";
                    DorlelioLogger.LogNonRecoverableError(LogEvent.encoding, message);
                    throw new FailException(message);
                }
                offSet = (int)(chunk.Length % actual);
                for (int i = 0; i < offSet; i++)
                {
                    // Extra zero byte padded to the end
                    chunk[actual++] = 0;
                }
            }
            byte tmp;
            if (dicomVR == 13)  // OW
            {
                for (int i = 0; i < actual; i += swapLength)
                {
                    tmp = chunk[i + 1];
                    chunk[i + 1] = chunk[i];
                    chunk[i] = tmp;
                }
            }
            else
            {
                for (int i = 0; i < actual; i += swapLength)
                {
                    tmp = chunk[i + 3];
                    chunk[i + 3] = chunk[i];
                    chunk[i] = tmp;

                    tmp = chunk[i + 2];
                    chunk[i + 2] = chunk[i + 1];
                    chunk[i + 1] = tmp;
                }
            }
        }

        /// <summary>
        /// Writes one bulk value, either raw or as a series of fragment items. Multi-frame pixel
        /// data is split into one part per frame, so each frame becomes its own fragment and the
        /// compressor is reset between frames.
        /// </summary>
        private void WriteBulkData(uint tag, IBulkData bulk, bool mustSwap, bool mustCompress, int valueRepresentation, bool isAlreadyCompressed)
        {
            int compressedByteFiller = 0;
            ArrayList info = null;
            this.framesSoFar = 0;

            if (mustCompress)
            {
                if (!isAlreadyCompressed)
                {
                    if (this.compressorEngine == null)
                    {
                        this.CreateCompressorEngine();
                    }
                }
                else
                {
                    // Data that is already compressed is passed through unchanged, so no engine is
                    // used.
                    this.compressorEngine = null;
                }
                if (isAlreadyCompressed && bulk is IBulkDataFormatNegotiate)
                {
                    // The filler byte used to pad odd-length compressed fragments comes from the
                    // bulk itself when it supports format negotiation. Otherwise the filler stays
                    // 0.
                    compressedByteFiller = ((IBulkDataFormatNegotiate)bulk).ByteFiller;
                }
                if (LogEvent.compressor.isOn)
                {
                    if (isAlreadyCompressed)
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Writing bulk data: faking bulk data compression, bulk data is already compressed.");
                    }
                    else
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Writing bulk data: Compressing bulk data.");
                    }
                }
            }

            bool bulkIsForPixelData = false;

            if (tag == 0x7FE00010)
            {
                // 7fe0 0010 Pixel data attribute => We will consider it an image..

                if (mustCompress)
                {
                    // Bulk might be somewhere in a bulk vector. In this case the input attribute in
                    // object may not be the same as the attribute which is to be written out
                    // The input might be a Bulk Vector -> Each Part must be written individually
                    // = Each part should not contain Fragment Tag, Fragment length
                    //       Only encoded data should be written
                    // => To write a Frame out: we need to fake the seriesOfFrames
                    //    + We need to write the next Frame tag and offset
                    if (bulk is IBulkDataVectorStream)
                    {
                        info = ((IBulkDataVectorStream)bulk).BulkObjects;
                    }
                    else if (bulk is IBulkDataVector)
                    {
                        info = ((IBulkDataVector)bulk).BulkObjects;
                    }
                    else if (this.isMultiFrame && this.numberOfFrames > 1)
                    {
                        // A single bulk holding all frames is cut into frame-sized windows. This
                        // requires frameSize and numberOfFrames to be set by the compression setup
                        // in the public WriteDataObject.
                        info = this.GetFramePixelData(bulk, this.frameSize, this.numberOfFrames);
                    }
                }
                bulkIsForPixelData = true;
            }

            if (info != null)
            {
                int nr_of_entries = info.Count;
                for (int i = 0; i < nr_of_entries; i++)
                {
                    WriteBulkDataPart((IBulkData)info[i], mustSwap, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller, valueRepresentation);
                }
            }
            else
            {
                WriteBulkDataPart(bulk, mustSwap, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller, valueRepresentation);
            }

            if (!mustCompress)
            {
                long actualLength = bulk.Size;
                // this is a fragment tag and still surrounded by the length evenness consideration
                // BOT determination of the offset table in DCS will now not include this field 
                // which is OK as it is defined before the "base" that must be used.
                if ((actualLength & 1L) != 0)
                {
                    Write(0);
                }
            }
            // The engine is dropped after every bulk value, so the next value gets a new engine.
            this.compressorEngine = null;
        }

        /// <summary>
        /// Returns one window per frame over the same bulk, without copying. Frame i starts at
        /// frameSize * (i - 1). For example, with frameSize 262144, frame 3 starts at 524288.
        /// </summary>
        private ArrayList GetFramePixelData(IBulkData bulkData, int frameSize, int nrFrames)
        {
            // will create a linear Vector which contains IBulkData objects 
            // which refer to each Frame in the original image
            // return is a vector containing "numberOfFrames" IBulkData objects.
            if (frameSize <= 0)
            {
                DorlelioLogger.LogNonRecoverableError(LogEvent.unknown, "frameSize is not proper");
                throw new FailException("frameSize is not proper");
            }
            if (nrFrames <= 0)
            {
                DorlelioLogger.LogNonRecoverableError(LogEvent.unknown, "Number of frames invalid");
                throw new FailException("Number of frames invalid");
            }
            if (bulkData == null)
            {
                DorlelioLogger.LogNonRecoverableError(LogEvent.unknown, "invalid bulk");
                throw new FailException("invalid bulk");
            }

            ArrayList result = new ArrayList(nrFrames);
            IBulkDataWindowStream previous = null;
            IBulkDataWindowStream next = null;

            for (uint i = 1; i <= this.numberOfFrames; i++)
            {
                if (bulkData is IBulkDataRandomAccess)
                {
                    IBulkDataWindow frame = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                    // The offset is computed in long arithmetic, so large multi-frame images do
                    // not overflow int.
                    frame.Init(frameSize * (long)(i - 1), frameSize, bulkData);
                    result.Add(frame);
                }
                else if (bulkData is IBulkDataStreamAccess)
                {
                    IBulkDataWindowStream frame = null;
                    // Stream windows are chained through previous and next, so each window
                    // continues reading where the one before it stopped. The next window is
                    // created one step ahead.
                    if (i == 1) // First frame
                    {
                        previous = null;
                        frame = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                        next = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    }
                    else if (i == nrFrames) // Last frame
                    {
                        frame = next;
                        next = null;
                    }
                    else
                    {
                        frame = next;
                        next = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                    }
                    // This only initializes the next var. Does not Close the stream
                    frame.Init(frameSize * (long)(i - 1), frameSize, (IBulkDataStreamAccess)bulkData, false, previous, next, false);
                    result.Add(frame);
                    previous = frame;
                }
            }
            return result;
        }

        /// <summary>
        /// Palette color must become RGB before any compression except the transfer syntax
        /// 1.2.840.10008.1.2.5, which is RLE Lossless and keeps palette data.
        /// </summary>
        private bool IsColorConversionRequired()
        {
            return this.transferSyntax.IsCompressed
                && (string.Compare(this.transferSyntax.TransferSyntaxUID, "1.2.840.10008.1.2.5", true, System.Globalization.CultureInfo.InvariantCulture) != 0)
                && (string.Compare(this.colorInterpretation, "PALETTE COLOR", true, System.Globalization.CultureInfo.InvariantCulture) == 0);
        }

        /// <summary>
        /// The palette tables and descriptors are kept in fields before they are removed from the
        /// object, because ConvertToRGB needs them later. The header is rewritten to describe
        /// 8-bit, 3-sample, pixel-interleaved RGB, which is what the conversion produces.
        /// </summary>
        private void ProcessPaletteColorData(IDataObject dataObject)
        {
            this.paletteTableId = DAIUtil.GetStringValue(dataObject, 0x00281199);
            this.redPalette = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281201);
            this.bluePalette = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281203);
            this.greenPalette = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281202);
            this.redDecriptor = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281101);
            this.blueDecriptor = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281103);
            this.greenDecriptor = DAIUtil.GetUInt16ArrayValue(dataObject, 0x00281102);

            DAIUtil.SetUInt16Value(dataObject, 0x00280002, (ushort)3);  // Samples per Pixel
            DAIUtil.SetUInt16Value(dataObject, 0x00280006, (ushort)0);  // Planar Configuration
            DAIUtil.SetUInt16Value(dataObject, 0x00280100, (ushort)8);  // Bits Allocated
            DAIUtil.SetUInt16Value(dataObject, 0x00280101, (ushort)8);  // Bits Stored
            DAIUtil.SetUInt16Value(dataObject, 0x00280102, (ushort)7);  // High Bit

            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281199);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281201);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281203);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281202);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281101);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281103);
            DAIUpdateUtil.RemoveDataAttribute(dataObject, 0x00281102);
        }

        /// <summary>
        /// creation of the actual pixel data.
        /// </summary>
        private unsafe void WriteBulkDataPart(IBulkData bulk, bool mustSwap, bool mustCompress, bool isAlreadyCompressed, bool bulkIsForPixelData, int compressedByteFiller, int valueRepresentation)
        {
            long actualLength = bulk.Size;
            if (actualLength <= 0)
            {
                return;
            }

            long bulkLengthWritten = 0;
            bool cantContinueWhileExpectingSize = false;   /* Handle exceptions ... */
            this.picSizeSoFar = 0;

            if (bulkIsForPixelData && this.IsColorConversionRequired())
            {
                // Conversion changes the byte count, for example one byte per pixel becomes three.
                // The size is therefore read again from the converted bulk.
                bulk = this.ConvertToRGB(bulk);
                actualLength = bulk.Size;
            }

            int oldSize = this.bulkDataChunkSize;
            // When compressing, the chunk covers the whole value, because the compressor is given
            // one complete frame per call. The previous size is restored at the end.
            if ((actualLength < this.bulkDataChunkSize) || mustCompress)
            {
                this.bulkDataChunkSize = (int)actualLength;
                /* Object is small then segment-size, we can do it all in a single operation */
                /* When we do need to compress: We do not know anything about the chunk
                 * size of the compressor algorithm. Because we do not want to loose performance,
                 * we will therefore demand it to compress the medium 
                 * in one step. Performance is higher because we do not need to build up
                 * copies of array's.
                 */
            }

            /* If we only calculate a length, the bulk data content is not needed */
            if (this.transferSyntax.EncodeForLengthOnly && !mustCompress)
            {
                byte[] chunk = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);
                while (bulkLengthWritten < actualLength)
                {
                    long lenThisTime = (int)(actualLength - bulkLengthWritten);
                    if (lenThisTime > this.bulkDataChunkSize) lenThisTime = this.bulkDataChunkSize;
                    this.WriteBulkChunk(lenThisTime, chunk, actualLength, mustCompress, isAlreadyCompressed, false, compressedByteFiller);
                    bulkLengthWritten += lenThisTime;
                }
                ByteArrayCacheLargeEnough.Cache.Free(ref chunk);
                return;
            }

            // The bits of selectBulkMask enable the access interfaces in this order of preference:
            // memory 1, process shared 2, random access 4, stream 8, whole read 16, system shared
            // unsafe 32, process shared unsafe 64. The first enabled interface that the bulk
            // implements is used.
            if ((selectBulkMask & 1) != 0 && bulk is IBulkDataMemory)
            {
                byte[] chunk = ((IBulkDataMemory)bulk).BulkDataByReference;
                // Without swapping, the referenced array is written as it is. With swapping, it is
                // copied first, so the source bytes are left unchanged.
                if (!mustSwap)
                {
                    this.WriteBulkChunk(actualLength, chunk, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                    bulkLengthWritten = actualLength;
                }
                else
                {
                    byte[] swapBuffer = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);
                    while (bulkLengthWritten < actualLength)
                    {
                        int lenThisTime = (int)(actualLength - bulkLengthWritten);
                        if (lenThisTime > this.bulkDataChunkSize)
                        {
                            lenThisTime = this.bulkDataChunkSize;
                        }
                        Buffer.BlockCopy(chunk, (int)bulkLengthWritten, swapBuffer, 0, lenThisTime);
                        DICOMDataObjectOutputStream.SwapBytes(lenThisTime, swapBuffer, valueRepresentation);
                        this.WriteBulkChunk(lenThisTime, swapBuffer, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                        bulkLengthWritten += lenThisTime;
                    }
                    ByteArrayCacheLargeEnough.Cache.Free(ref swapBuffer);
                }
            }
            else if ((selectBulkMask & 2) != 0 && bulk is IBulkDataProcessSharedAccess)
            {
                IBulkDataProcessSharedAccess bulkr = (IBulkDataProcessSharedAccess)bulk;
                byte[] chunk = bulkr.ProcessSharedBulkRef;

                if (!mustSwap)
                {
                    this.WriteBulkChunk(actualLength, chunk, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                    bulkLengthWritten = actualLength;
                }
                else
                {
                    byte[] swapBuffer = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);
                    while (bulkLengthWritten < actualLength)
                    {
                        int lenThisTime = (int)(actualLength - bulkLengthWritten);
                        if (lenThisTime > this.bulkDataChunkSize)
                        {
                            lenThisTime = this.bulkDataChunkSize;
                        }
                        Buffer.BlockCopy(chunk, (int)bulkLengthWritten, swapBuffer, 0, lenThisTime);
                        DICOMDataObjectOutputStream.SwapBytes(lenThisTime, swapBuffer, valueRepresentation);
                        this.WriteBulkChunk(lenThisTime, swapBuffer, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                        bulkLengthWritten += lenThisTime;
                    }
                    ByteArrayCacheLargeEnough.Cache.Free(ref swapBuffer);
                }
                // The shared reference is released after the write completes.
                bulkr.ReleaseProcessSharedBulkRef();
            }
            else if ((selectBulkMask & 4) != 0 && bulk is IBulkDataRandomAccess)
            {
                IBulkDataRandomAccess bulkRA = (IBulkDataRandomAccess)bulk;
                byte[] chunk = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);

                // A read of zero bytes ends the loop. The length check after the loop then reports
                // the shortfall.
                while ((bulkLengthWritten < actualLength) && !cantContinueWhileExpectingSize)
                {
                    /* Just trust the RAF to complete availability on continued GetBulkSegment() calls */
                    long read = bulkRA.GetBulkSegment(bulkLengthWritten, this.bulkDataChunkSize, ref chunk, 0);
                    if (read > 0)
                    {
                        if (mustSwap)
                        {
                            DICOMDataObjectOutputStream.SwapBytes(read, chunk, valueRepresentation);
                        }
                        this.WriteBulkChunk(read, chunk, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                        bulkLengthWritten += read;
                    }
                    else
                    {
                        cantContinueWhileExpectingSize = true;
                    }
                }
                ByteArrayCacheLargeEnough.Cache.Free(ref chunk);
            }
            else if ((selectBulkMask & 8) != 0 && bulk is IBulkDataStreamAccess)
            {
                IBulkDataStreamAccess bulkRA = (IBulkDataStreamAccess)bulk;
                byte[] chunk = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);
                bool eos = false;
                while (!eos && !cantContinueWhileExpectingSize)
                {
                    long read = bulkRA.ReadNext(this.bulkDataChunkSize, this.bulkDataChunkSize, ref chunk, 0, out eos);
                    if (read > 0)
                    {
                        if (mustSwap)
                        {
                            DICOMDataObjectOutputStream.SwapBytes(read, chunk, valueRepresentation);
                        }
                        this.WriteBulkChunk(read, chunk, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                        bulkLengthWritten += read;
                    }
                    else
                    {
                        cantContinueWhileExpectingSize = true;
                    }
                }
                ByteArrayCacheLargeEnough.Cache.Free(ref chunk);
            }
            else if ((selectBulkMask & 16) != 0 && bulk is IBulkDataAccess)
            {
                IBulkDataAccess bulkRA = (IBulkDataAccess)bulk;
                // The buffer is rounded up to an even size, so the padding zero added by SwapBytes
                // for an odd length still fits.
                byte[] chunk = ByteArrayCacheLargeEnough.Cache.Alloc((int)((actualLength & 1) == 0 ? actualLength : actualLength + 1));
                long read = bulkRA.GetBulk(actualLength, ref chunk);
                if (mustSwap)
                {
                    DICOMDataObjectOutputStream.SwapBytes(read, chunk, valueRepresentation);
                }
                this.WriteBulkChunk(read, chunk, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                bulkLengthWritten = read;
                ByteArrayCacheLargeEnough.Cache.Free(ref chunk);
            }
            else if ((selectBulkMask & 32) != 0 && bulk is IBulkDataSystemSharedAccessUnsafe)
            {
                /* Consider interface internal (compression context) : No data validation will be performed in here, not a problem */
                IBulkDataSystemSharedAccessUnsafe bulkur = (IBulkDataSystemSharedAccessUnsafe)bulk;
                IntPtr chunksRef = bulkur.SystemSharedUnsafeBulkRef;
                byte[] chunks = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);

                while (bulkLengthWritten < actualLength)
                {
                    int lenThisTime = (int)(actualLength - bulkLengthWritten);
                    if (lenThisTime > this.bulkDataChunkSize)
                    {
                        lenThisTime = this.bulkDataChunkSize;
                    }
                    // The offset into unmanaged memory is checked, so a position beyond int range
                    // throws instead of wrapping.
                    Marshal.Copy((IntPtr)(((byte*)(void*)chunksRef) + checked((int)bulkLengthWritten)), chunks, 0, lenThisTime);
                    if (mustSwap)
                    {
                        DICOMDataObjectOutputStream.SwapBytes(lenThisTime, chunks, valueRepresentation);
                    }
                    this.WriteBulkChunk(lenThisTime, chunks, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                    bulkLengthWritten += lenThisTime;
                }
                ByteArrayCacheLargeEnough.Cache.Free(ref chunks);
                bulkur.ReleaseSystemSharedUnsafeBulkRef();
            }
            else if ((selectBulkMask & 64) != 0 && bulk is IBulkDataProcessSharedAccessUnsafe)
            {
                /* Consider interface internal (compression context) : No data validation will be performed in here, not a problem */
                IBulkDataProcessSharedAccessUnsafe bulkur = (IBulkDataProcessSharedAccessUnsafe)bulk;
                IntPtr chunksRef = bulkur.ProcessSharedUnsafeBulkRef;
                byte[] chunks = ByteArrayCacheLargeEnough.Cache.Alloc(this.bulkDataChunkSize);

                while (bulkLengthWritten < actualLength)
                {
                    int lenThisTime = (int)(actualLength - bulkLengthWritten);
                    if (lenThisTime > this.bulkDataChunkSize)
                    {
                        lenThisTime = this.bulkDataChunkSize;
                    }
                    Marshal.Copy((IntPtr)(((byte*)(void*)chunksRef) + checked((int)bulkLengthWritten)), chunks, 0, lenThisTime);
                    if (mustSwap)
                    {
                        DICOMDataObjectOutputStream.SwapBytes(lenThisTime, chunks, valueRepresentation);
                    }
                    this.WriteBulkChunk(lenThisTime, chunks, actualLength, mustCompress, isAlreadyCompressed, bulkIsForPixelData, compressedByteFiller);
                    bulkLengthWritten += lenThisTime;
                }
                ByteArrayCacheLargeEnough.Cache.Free(ref chunks);
                bulkur.ReleaseProcessSharedUnsafeBulkRef();
            }
            else
            {
                this.Failure("BulkData has no access interface", null);
            }
            this.picSizeSoFar = 0;
            // The chunk size is restored here on the normal path, so a temporary per-value size
            // does not carry over to the next value.
            this.bulkDataChunkSize = oldSize;
            // Every path must deliver exactly the bulk size. A short read fails the encode instead
            // of producing a truncated attribute.
            if (bulkLengthWritten != actualLength)
            {
                this.Failure("BulkData write: didn't obtain all bytes according length, length = " + actualLength + ", actualLength = " + bulkLengthWritten, null);
            }
        }

        /// <summary>
        /// Builds a temporary object with the image header and saved palette tables around the
        /// palette bulk. The converter then turns it into RGB in place, and the converted pixel
        /// data is read back from that object.
        /// </summary>
        private IBulkData ConvertToRGB(IBulkData paletteBulk)
        {
            IDataObject dataObject = (IDataObject)Broker.CreateInstance("IDataObject", "DEFAULT");
            ((IPkgDataObject)dataObject).Init(null, DAIDictionaryUtil.DICOMDictionary);

            DAIUtil.SetUInt16Value(dataObject, 0x00280010, (ushort)this.rows);
            DAIUtil.SetUInt16Value(dataObject, 0x00280011, (ushort)this.cols);
            DAIUtil.SetUInt16Value(dataObject, 0x00280002, (ushort)this.samplesPerPixel);
            DAIUtil.SetUInt16Value(dataObject, 0x00280101, (ushort)this.pixelDepth);
            DAIUtil.SetUInt16Value(dataObject, 0x00280100, (ushort)this.bitsAllocated);
            // The high bit is one below the stored bit depth, for example 7 for 8 bits. Pixel
            // representation 0 marks unsigned values.
            DAIUtil.SetUInt16Value(dataObject, 0x00280102, (ushort)(this.pixelDepth - 1));
            DAIUtil.SetUInt16Value(dataObject, 0x00280103, (ushort)0);
            DAIUtil.SetUInt16Value(dataObject, 0x00280006, (ushort)this.planarConfiguration[0]);

            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281201, this.redPalette);
            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281203, this.bluePalette);
            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281202, this.greenPalette);

            DAIUtil.SetStringValue(dataObject, 0x00281199, this.paletteTableId);

            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281101, this.redDecriptor);
            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281103, this.blueDecriptor);
            DAIUtil.SetUInt16ArrayValue(dataObject, 0x00281102, this.greenDecriptor);

            DAIUtil.SetStringValue(dataObject, 0x00280004, this.colorInterpretation);
            DAIUtil.SetBulkDataValue(dataObject, 0x7FE00010, paletteBulk);

            IPhotometricConverter converter = (IPhotometricConverter)Broker.CreateInstance("IPhotometricConverter", "DEFAULT");
            converter.Init(dataObject);
            converter.ConvertTo("RGB");

            return ((IDataObjectReadAccess)dataObject).GetBulkData(0x7FE00010)[0];
        }

        /// <summary>
        /// The low level writing is reported here.
        /// Write bulk data in a series (streaming mode supported)
        /// @param size The length of the data appearing in chunk (could be partly overwritten)
        /// @param uchunk Contains the bytes to be written
        /// @param actualBulkSize The actual length of the bulk content
        /// @param mustCompress whether to actually compress
        /// @param isAlreadyCompressed The data already comes compressed and thus no compression should be realized
        /// @param mustReport Whether progress is to be reported
        /// </summary>
        private void WriteBulkChunk(long size, byte[] uchunk, long actualBulkSize, bool mustCompress, bool isAlreadyCompressed, bool mustReport, int compressedByteFiller)
        {
            /* WRITE FOR REAL. Regards all SQ and PixelData encodings. */
            if (mustCompress)
            {
                int saveTotalLength = 0;
                if (isAlreadyCompressed)  //No need to compress the data as it comes already compressed
                {
                    int tempLength = 0;
                    // For pre-compressed data, a fragment header is written before the first chunk
                    // of each part only. The length is rounded up to even, for example 1001
                    // becomes 1002, and the pad byte follows the data.
                    if (this.picSizeSoFar == 0)
                    {
                        /*  Encode Fragment Tag and length */
                        tempLength = (int)actualBulkSize;
                        saveTotalLength = tempLength;
                        if ((tempLength & 1) != 0)
                        {
                            tempLength++;
                        }
                        // This check must run before the fragment tag is written, so the recorded
                        // offset points at the fragment item itself.
                        this.BotCheckOffsetCalculation();
                        WriteTag(0xFFFEE000);
                        WriteInt(tempLength);
                    }
                    this.picSizeSoFar += size;
                    this.outputStream.WriteBytes((int)size, 0, uchunk);
                    this.bytesWritten += size;
                }
                else //The data should be compressed and also we should add fragment tag and length for them before writing them
                {
                    this.Compress(uchunk, size, actualBulkSize, ref saveTotalLength);
                }
                // The part is finished once all its bytes are accounted for. The next fragment
                // then starts a new frame in the offset table.
                if (this.picSizeSoFar == actualBulkSize) //Complete pixel data in the current frame is handled. lets move to next frame.
                {
                    if (this.botCalculation)
                    {
                        // last fragment of a frame written
                        this.botStartFrame = true;
                        if (LogEvent.compressor.isOn)
                        {
                            StringBuilder msg = new StringBuilder("compression frame boundary: ");
                            msg.Append("botCurrentFrame ").Append(this.botCurrentFrame).Append("; botOffsetBase ").Append(this.botOffsetBase).Append("; ");
                            DorlelioLogger.LogInfo(LogEvent.compressor, msg.ToString());
                        }
                    }
                    // The fragment header declared an even length, so an odd data length is
                    // completed here with the filler byte.
                    if ((saveTotalLength & 1) != 0)
                    {
                        Write(compressedByteFiller);
                    }

                    this.framesSoFar++;
                    bool isLastFrame = (this.framesSoFar == this.numberOfFrames);
                    if (!isLastFrame && !isAlreadyCompressed)
                    {
                        // The compressor is reset between frames but not after the last one,
                        // because each frame is compressed independently.
                        this.compressorEngine.ReInit();
                    }
                    if (this.botCalculation)
                    {
                        this.botCurrentFrame = this.framesSoFar;
                    }
                    if (LogEvent.compressor.isOn)
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Frame number is " + this.framesSoFar);
                    }
                    if (this.progressListener != null)
                    {
                        if (mustReport)
                        {
                            this.progressListener.ReportProgress((float)this.framesSoFar / this.numberOfFrames);
                        }
                    }
                }
            }
            else
            {
                //We need to write the bulk data as it without any compression
                this.picSizeSoFar += size;
                this.outputStream.WriteBytes((int)size, 0, uchunk);

                if (this.progressListener != null)
                {
                    if (mustReport)
                    {
                        // Progress for raw data is the fraction of bytes written within this
                        // value.
                        this.progressListener.ReportProgress((float)this.picSizeSoFar / actualBulkSize);
                    }
                }
                this.bytesWritten += size;
            }
        }

        /// <summary>
        /// Compresses one whole frame and writes it as a single fragment item. The header declares
        /// the even-rounded length, for example 1001 becomes 1002. Only the real bytes are written
        /// here, and WriteBulkChunk adds the pad byte.
        /// </summary>
        private void Compress(byte[] chunk, long chunkSize, long actualBulkSize, ref int saveTotalLength)
        {
            byte[] receiveData = null;
            // The whole value size is passed as the input length, which assumes the chunk holds
            // the complete frame. WriteBulkDataPart sets the chunk size to the whole value when
            // compressing.
            int receiveSize = this.compressorEngine.Compress(chunk, (int)actualBulkSize, ref receiveData);
            saveTotalLength = receiveSize;
            this.picSizeSoFar += chunkSize;

            if ((receiveSize & 1) != 0)
            {
                receiveSize++;
            }
            this.BotCheckOffsetCalculation();
            WriteTag(0xFFFEE000);
            WriteInt(receiveSize);
            this.outputStream.WriteBytes(saveTotalLength, 0, receiveData);
            this.bytesWritten += saveTotalLength;
            ByteArrayCacheLargeEnough.Cache.Free(ref receiveData);
        }

        /// <summary>
        /// Records, for the frame about to start, where its first fragment item begins relative to
        /// the start of fragment 0. This only acts in the counting pass while a frame boundary is
        /// pending, because the position comes from casting the output to
        /// ByteOutputStreamCountOnly. The recorded table must start with 0 for frame 0 and grow
        /// strictly from frame to frame. Anything else is reported as a failure rather than written
        /// out.
        /// </summary>
        private void BotCheckOffsetCalculation()
        {
            /* Note: position is actually one position ahead because the caller has just
             * encoded an attribute containing information about offsetBelowBOT */
            if (this.botCalculation && this.botStartFrame)
            {
                // current size(aka position) at frame (base0) start
                int position = ((ByteOutputStreamCountOnly)this.outputStream).NrWrittenBytes;
                if (LogEvent.compressor.isOn)
                {
                    StringBuilder msg = new StringBuilder("botCheckOffsetCalculation(): ");
                    msg.Append("botCurrentFrame ").Append(this.botCurrentFrame).Append("; raw offset ").Append(position);
                    msg.Append("; botOffsetBase ").Append(this.botOffsetBase).Append("; ");
                    DorlelioLogger.LogInfo(LogEvent.compressor, msg.ToString());
                }
                // The raw count includes everything written before the first fragment. Subtracting
                // the base gives an offset into the fragment area. For example, a base of 1000 and
                // a count of 1500 store offset 500.
                position -= this.botOffsetBase;
                this.botStartFrame = false;
                // The base is set just after the offset table item is encoded, so it is always
                // greater than zero once a real offset table exists. Zero here means the boundary
                // was reached without that step.
                if (this.botOffsetBase <= 0)
                {
                    this.Failure("BOT problem, wrong baseOffset: " + this.botOffsetBase, null);
                }
                if (this.botCurrentFrame < 0 || this.botCurrentFrame >= this.botOffsetTable.Length)
                {
                    this.Failure("BOT problem, wrong botCurrentFrame: " + this.botCurrentFrame, null);
                }
                if (this.botCurrentFrame == 0)
                {
                    if (position != 0)
                    {
                        this.Failure("BOT problem, non-null offset on first frame", null);
                    }
                }
                else
                {
                    // Frame 1 is excused because frame 0 legitimately holds offset 0. Any later
                    // frame needs a non-zero predecessor, otherwise a frame start was missed.
                    if (this.botCurrentFrame > 1 && this.botOffsetTable[this.botCurrentFrame - 1] == 0)
                    {
                        this.Failure("BOT problem, previous frame still has 0 offset when at botCurrentFrame: " + this.botCurrentFrame, null);
                    }
                    if (this.botOffsetTable[this.botCurrentFrame - 1] >= position)
                    {
                        this.Failure("BOT problem, no positive offset increment at botCurrentFrame: " + this.botCurrentFrame, null);
                    }
                }
                this.botOffsetTable[this.botCurrentFrame] = position;
            }
        }

        private void WriteDICOMAttribute(IDICOMDataAttribute dicomAttribute, bool isFinalAttribute)
        {
            bool finalBytesWritten = false;

            /* For most efficient handling of writeback.length, we need to tell the attribute its offset */
            dicomAttribute.OffsetInStream = (int)this.bytesWritten;

            /* Use whatever Tag it has, including private ones of course */
            uint attributeTag = dicomAttribute.Tag;

            // Item and delimitation tags carry no value. A start-of-item uses undefined length (-1
            // is 0xFFFFFFFF), and both delimiters use length 0.
            if (attributeTag == 0xFFFEE000 || attributeTag == 0xFFFEE00D || attributeTag == 0xFFFEE0DD)
            {
                WriteTag(attributeTag);
                if (attributeTag == 0xFFFEE000)
                {
                    /* Start of Item */
                    WriteInt(-1);
                }
                else
                {
                    /* Item delimitation of SQ */
                    WriteInt(0);
                }
                if (isFinalAttribute)
                {
                    this.outputStream.WriteFinalBytes(0, 0, null);
                }
                return;   //SQ delimitation or item Tags always has zero length
            }

            bool lazySequence = dicomAttribute.IsBulkySequence;
            IDataAttributeValue value = dicomAttribute.Value;
            if (value is IDICOMSQAttribute && this.writeSQExplicitLength != null)
            {
                ((IDICOMSQAttribute)value).WriteSQExplicitLength = this.writeSQExplicitLength;
            }
            /* We can steal the DICOM encoding  when it's there */
            byte[] preEncodedAttrValue;
            // Lazily built sequences and bulk data are re-encoded from their values, so no cached
            // encoding is taken from them.
            if (lazySequence)
            {
                preEncodedAttrValue = null;   /* Don't steal */
            }
            else if (dicomAttribute.IsBulkDataAttribute)
            {
                preEncodedAttrValue = null;   /* Don't steal */
            }
            else
            {
                preEncodedAttrValue = dicomAttribute.DICOMValue;
            }
            int newDICOMVR = dicomAttribute.DICOMRepresentation;
            if (newDICOMVR == -1)
            {
                this.Failure("No defined dicomVR for tag " + Tag.ToString(attributeTag), null);
            }

            int encodedValueLength = dicomAttribute.DICOMLength;

            // Dropping the cached encoding after its length is read forces a fresh encoding when
            // the value is written later.
            if (lazySequence)
            {
                /* Forget the value again (will force generation again on DICOM encoding)
                *  That generated DICOM encoding will then have calculated an encodedValueLength :-)
                */
                dicomAttribute.ForgetDICOMValue();
            }

            /* All inclusive: Unknown bulky attributes could turn up with this recipe */
            WriteTag(attributeTag);

            if (this.transferSyntax.UseExplicitVR)
            {
                // Encapsulated pixel data is always written as OB, with the two reserved bytes set
                // to zero and an undefined length of -1, which is written as 0xFFFFFFFF. Its real
                // extent is given by the fragment items that follow.
                if (attributeTag == 0x7FE00010 && this.transferSyntax.IsCompressed)  //Pixel data gets special treatment
                {
                    /* DICOM part 5-7.1.1, Pixel data and OB (explicit) */
                    newDICOMVR = 12;
                    this.WriteString(DicomValueRepresentationStrings.dicomVRStrings[newDICOMVR]);
                    this.WriteShort(0);
                    this.WriteInt(-1);
                }
                else
                {
                    string loggingAttr = null;
                    // VR codes of 1000 and above are wildcards and cannot be written as a concrete
                    // VR.
                    if (newDICOMVR >= 1000)
                    {
                        throw new FailException("Concrete attribute " + Tag.ToString(attributeTag) + " has wildcard VR " + loggingAttr);
                    }
                    loggingAttr = DicomValueRepresentationStrings.dicomVRStrings[newDICOMVR];
                    this.WriteString(loggingAttr);

                    /* Except OB,OW,OF,UT, SQ other explicit vr's have two byte length only */
                    switch (newDICOMVR)
                    {
                        case 12:
                        case 13:
                        case 17:
                        case 23:
                        case 25:
                        case 26:
                            {
                                /* reserved for 16 bit length */
                                this.WriteShort(0);
                                // With explicit lengths configured, a sequence gets its computed
                                // length. Lazy sequences always get undefined length, because
                                // their size is not known until they are walked.
                                if (newDICOMVR == 17)
                                {
                                    // SQ allow both
                                    IDataAttributeValue val = dicomAttribute.Value;
                                    bool isLazySequence = this.IsLazySequence(val);
                                    if (writeSQExplicitLengthFlag && !isLazySequence)
                                    {
                                        this.WriteInt(encodedValueLength);
                                    }
                                    else
                                    {
                                        this.WriteInt(-1);
                                    }
                                    /* special out-side case: no sq.items or lazy sq, so delimit closing */
                                    if (!writeSQExplicitLengthFlag && encodedValueLength == 0 && !isLazySequence)
                                    {
                                        this.WriteSQDelimiterTag();
                                    }
                                }
                                else
                                {
                                    this.WriteInt(encodedValueLength);
                                }
                                break;
                            }
                        default:  /* Length is encoded as a 2-bytes short */
                            {
                                // Short explicit VRs store the length in 2 bytes, so 65535 is the
                                // largest value allowed. Larger values fail instead of wrapping.
                                if (encodedValueLength >= (1 << 16))
                                {
                                    this.Failure("Too large length (using more than two bytes encoding) " + encodedValueLength + " for tag " + Tag.ToString(attributeTag) + " with valueRepresentation " + DicomValueRepresentationStrings.dicomVRStrings[newDICOMVR], null);
                                }
                                this.WriteShort(encodedValueLength);
                                break;
                            }
                    }
                }
            }
            else if (newDICOMVR == 17)
            {
                //Implicit VR Sequence
                IDataAttributeValue val = dicomAttribute.Value;
                bool isLazySequence = this.IsLazySequence(val);
                if (writeSQExplicitLengthFlag && !isLazySequence)
                {
                    this.WriteInt(encodedValueLength);
                }
                else
                {
                    this.WriteInt(-1);
                }
                if (!writeSQExplicitLengthFlag && encodedValueLength == 0 && !isLazySequence)
                {
                    this.WriteSQDelimiterTag();
                }
            }
            else
            {
                this.WriteInt(encodedValueLength);
            }

            /* Offsets in BOT tables or offset fragment tables should be calculated relative from here. */
            if (attributeTag == 0x7FE00010 && this.transferSyntax.IsCompressed)
            {
                this.WriteTag(0xFFFEE000);
                if (this.botOffsetTable != null)
                {
                    // The table item length is 4 bytes per frame, for example 3 frames give a
                    // length of 12 followed by three 32-bit offsets. Before the counting pass has
                    // run, the values are still whatever the table holds.
                    this.WriteInt(4 * this.botOffsetTable.Length);
                    for (int i = 0; i < this.botOffsetTable.Length; i++)
                    {
                        this.WriteInt(this.botOffsetTable[i]);
                    }
                    /* Now the moment is met that frame fragment 0 starts */
                    if (this.botCalculation)
                    {
                        // The base is taken after the offset table item and its values are
                        // encoded. That makes the first fragment of frame 0 land at offset 0,
                        // which the check in BotCheckOffsetCalculation requires.
                        this.botOffsetBase = ((ByteOutputStreamCountOnly)this.outputStream).NrWrittenBytes;
                        this.botStartFrame = true;
                    }
                    if (!this.botCalculation && LogEvent.compressor.isOn)
                    {
                        StringBuilder bOSb = new StringBuilder("Calculated Basic Offset Table for compression: ");
                        bOSb.Append('[').Append(this.botOffsetTable.Length).Append(']');
                        for (int i = 0; i < this.botOffsetTable.Length; i++)
                        {
                            bOSb.Append(' ').Append(this.botOffsetTable[i]);
                        }
                        DorlelioLogger.LogInfo(LogEvent.compressor, bOSb.ToString());
                    }
                }
                else
                {
                    // Without an offset table, the first item of encapsulated pixel data is
                    // written with length 0, which keeps the fragment layout valid.
                    this.WriteInt(0);
                }
                if (dicomAttribute.IsBulkDataAttribute)
                {
                    bool[] returnedBulkIsCompressed = new bool[1];
                    bool[] bulkHasRandomAccess = new bool[1];
                    IBulkData bda = this.GetSourceBulk(dicomAttribute, true, returnedBulkIsCompressed, bulkHasRandomAccess);
                    // In the counting pass, the bulk is only streamed when its offsets can be
                    // derived, either because offset table creation is requested or because the
                    // bulk can be read again at random positions. Otherwise the table is dropped,
                    // so the real write emits an empty first item instead of wrong offsets.
                    bool mustDeriveBOTTable = this.botCalculation && (this.createBotOnCompress || bulkHasRandomAccess[0]);
                    if (!this.botCalculation || mustDeriveBOTTable)
                    {
                        this.WriteBulkData(attributeTag, bda, false, true, newDICOMVR, returnedBulkIsCompressed[0]);
                    }
                    else if (this.botCalculation)
                    {
                        // Clearing the table here also makes the later real pass take the
                        // zero-length item branch above.
                        this.botOffsetTable = null;
                    }
                }
                else
                {
                    this.outputStream.WriteBytes(encodedValueLength, 0, preEncodedAttrValue);
                    this.bytesWritten += encodedValueLength;
                }
                // The sequence delimitation item with zero length closes encapsulated pixel data,
                // which was opened with undefined length.
                this.WriteTag(0xFFFEE0DD);
                this.WriteInt(0);
            }
            else if (encodedValueLength != 0)
            {
                if (dicomAttribute.IsBulkDataAttribute)
                {
                    IBulkData ibd = (IBulkData)dicomAttribute.Value;
                    // Only OW and OF are swapped, and only for big endian. OB bytes keep their
                    // order.
                    bool swap = (newDICOMVR == 13 || newDICOMVR == 26) && this.transferSyntax.UseBigEndian;
                    this.WriteBulkData(attributeTag, ibd, swap, false, newDICOMVR, false);
                }
                else if (lazySequence)
                {
                    IDataAttributeValue value2 = dicomAttribute.Value;
                    if (value2 is DICOMDataObjectArray)
                    {
                        DICOMDataObjectArray doa = (DICOMDataObjectArray)value2;
                        int nrOfElements = doa.NrOfElements;
                        // GetElementsRange is given the last index inclusive, so nrOfElements - 1
                        // selects every item.
                        IDataObject[] dataObjects = doa.GetElementsRange(0, nrOfElements - 1);
                        this.WriteDataObjectArray(dataObjects, nrOfElements);
                    }
                    else if (value2 is DICOMDataObject)
                    {
                        IDataObject[] dataObjects = new IDataObject[1];
                        dataObjects[0] = (IDataObject)value2;
                        this.WriteDataObjectArray(dataObjects, 1);
                    }
                    else
                    {
                        this.Failure("bug: bulkySQ but not DICOMDataObject[Array]", null);
                    }
                }
                else
                {
                    //We are to write out a preEncoded attribute
                    if (isFinalAttribute)
                    {
                        this.outputStream.WriteFinalBytes(encodedValueLength, 0, preEncodedAttrValue);
                        finalBytesWritten = true;
                    }
                    else
                    {
                        this.outputStream.WriteBytes(encodedValueLength, 0, preEncodedAttrValue);
                    }
                    this.bytesWritten += encodedValueLength;
                }
            }
            else if (newDICOMVR == 17)
            {
                {
                    IDataAttributeValue value2 = dicomAttribute.Value;
                    // An empty lazy sequence still walks its hierarchy. The walk emits the
                    // delimiter when there are no records.
                    if (this.IsLazySequence(value2))
                    {
                        this.WriteDataObjectArray(((IDICOMHierarchicalAccess)value2).RootObject);
                    }
                }
            }

            if (isFinalAttribute && !finalBytesWritten)
            {
                this.outputStream.WriteFinalBytes(0, 0, null);
            }
        }

        /// <summary>
        /// A value counts as a lazy sequence only when it exposes a hierarchy with a root.
        /// </summary>
        private bool IsLazySequence(IDataAttributeValue bulkValue)
        {
            bool lazySequence = false;
            if (bulkValue != null && bulkValue is IDICOMHierarchicalAccess)
            {
                INavigableHierarchy root = ((IDICOMHierarchicalAccess)bulkValue).RootObject;
                lazySequence = !(root == null);
            }
            return lazySequence;
        }

        /// <summary>
        /// @param returnedBulkIsCompressed An array of size 1 to return whether the bulk which is to be used to stream
        ///                                the bytes is compressed
        /// @param bulkHasRandomAccess An array of size 1 to return whether the bulk which is to be used to stream
        ///                                the bytes has random access.
        /// </summary>
        private IBulkData GetSourceBulk(IDataAttribute attribute, bool mustCompress, bool[] returnedBulkIsCompressed, bool[] bulkHasRandomAccess)
        {
            IBulkData attributeValue = (IBulkData)attribute.Value;
            IBulkData bulk = attributeValue;
            returnedBulkIsCompressed[0] = false;  /* Optimistic opt-out */
            bulkHasRandomAccess[0] = false;  /* Optimistic opt-out */
            if (mustCompress)
            {
                /* Fetch in DICOM transfer syntax, DCS will convert compress/decompress */
                string transferSyntaxUID = this.transferSyntax.TransferSyntaxUID;
                /* Do we already have the bulk data in required compression format ? */
                if (bulk is IBulkDataFormatNegotiate && transferSyntaxUID.Equals(((IBulkDataFormatNegotiate)bulk).CurrentBulkFormat))
                {
                    returnedBulkIsCompressed[0] = true;
                    bulk = ((IBulkDataFormatNegotiate)bulk).GiveBulkInFormat(transferSyntaxUID);
                    bulkHasRandomAccess[0] = bulk is IBulkDataRandomAccess;
                }
                //Whether the bulk is a vector or a simple bulk we need to transform it
                //Processing SingleBulk will in the end give
                //A Vector of bulk
                else if (bulk is IBulkDataVectorStream || bulk is IBulkDataVector)
                {
                    ArrayList vec;
                    bool vecIsImmutable = false;
                    /* Vector of bulk */
                    if (bulk is IBulkDataVectorStream)
                    {
                        vec = ((IBulkDataVectorStream)bulk).BulkObjects;
                    }
                    else
                    {
                        vec = ((IBulkDataVector)bulk).BulkObjects;
                        vecIsImmutable = true;
                    }
                    int vecSize = vec.Count;
                    // Items are treated as pre-compressed only if every one of them supports the
                    // format. One failing item makes the whole vector go through the compressor.
                    bool allInThatCompressionFormat = true;

                    for (int i = 0; i < vecSize; i++)
                    {
                        IBulkData tmpBulk = (IBulkData)vec[i];

                        if (!this.BulkSupportsFormat(tmpBulk, transferSyntaxUID))
                        {
                            allInThatCompressionFormat = false;
                            break;
                        }
                    }

                    returnedBulkIsCompressed[0] = allInThatCompressionFormat;
                    ArrayList resultVector = new ArrayList(vecSize);
                    bulkHasRandomAccess[0] = true; /* Optimistic in the input, just a vector (pessimism escape still possible below). */
                    bool[] returnedItemIsCompressed = new bool[1];

                    for (int i = 0; i < vecSize; i++)
                    {
                        IBulkData tmpBulk = (IBulkData)vec[i];
                        IBulkData tmpBulkWanted;
                        /* Get the right format */
                        if (allInThatCompressionFormat)
                        {
                            tmpBulkWanted = ((IBulkDataFormatNegotiate)tmpBulk).GiveBulkInFormat(transferSyntaxUID);
                        }
                        else
                        {
                            tmpBulkWanted = tmpBulk;
                        }
                        IBulkData tmpBulkRA = this.GetRandomAccessBulkIfNeeded(tmpBulkWanted, returnedItemIsCompressed);
                        if (!returnedItemIsCompressed[0])
                        {
                            bulkHasRandomAccess[0] = false;
                        }
                        if (tmpBulkRA != tmpBulk)
                        {
                            vecIsImmutable = true;
                        }
                        resultVector.Add(tmpBulkRA);
                    }
                    // A new vector stream is built when any item was replaced, or when the source
                    // was an IBulkDataVector. The old stream is told not to close its items,
                    // because they are shared with the new one.
                    if (vecIsImmutable)
                    {
                        if (bulk is IBulkDataVectorStream)
                        {
                            ((IBulkDataVectorStream)bulk).ExplicitClose = false;
                        }
                        bulk = (IBulkData)this.contextBroker.CreateInstance("IBulkDataVectorStream");
                        ((IBulkDataVectorStream)bulk).Init(resultVector, false, true);
                    }
                }
                else
                {
                    IBulkData tmpBulkWanted = bulk;
                    if (this.BulkSupportsFormat(tmpBulkWanted, transferSyntaxUID))
                    {
                        tmpBulkWanted = ((IBulkDataFormatNegotiate)tmpBulkWanted).GiveBulkInFormat(transferSyntaxUID);
                        returnedBulkIsCompressed[0] = true;
                    }
                    bulk = this.GetRandomAccessBulkIfNeeded(tmpBulkWanted, bulkHasRandomAccess);
                }

                if (bulk != attributeValue)  /* copies are different objects */
                {
                    ((IDataAttributeModifyValue)attribute).Value = bulk;
                    bulk = (IBulkData)attribute.Value;
                }
            }
            else  /* !mustCompress */
            {
                //even if we don't want to compress check if the bulk has random access. when we
                // are doing operations like calculating the length of the data (ByteOutputStreamCountOnly)
                // it would make things optimal if we have a random access bulk.
                bulkHasRandomAccess[0] = bulk is IBulkDataRandomAccess;
            }
            return bulk;
        }

        /// <summary>
        /// do you support the format described in formatString
        /// </summary>
        private bool BulkSupportsFormat(IBulkData bulk, string formatString)
        {
            bool result = false;
            if (bulk is IBulkDataFormatNegotiate)
            {
                int r = ((IBulkDataFormatNegotiate)bulk).IsBulkDataFormatSupportedForRead(formatString);
                // Read support values 2 and 3 count as supported.
                result = r == 3 || r == 2;
            }
            return result;
        }

        /// <summary>
        /// Make sure we have an IBulkDataRandomAccess wrapper if needed (if it finally has to get
        /// written out to as a BOT calculation etc)
        /// @param  bulk The Bulk to initialize random access on
        /// @param bulkHasRandomAccess An array of size one to return whether the returned bulk has random access.
        /// </summary>
        private IBulkData GetRandomAccessBulkIfNeeded(IBulkData bulk, bool[] bulkHasRandomAccess)
        {
            if (bulk is IBulkDataRandomAccess)
            {
                bulkHasRandomAccess[0] = true;
            }
            else if (this.BulkWillBeStreamedTwice())
            {
                IBulkDataWindow bulkRA = (IBulkDataWindow)this.contextBroker.CreateInstance("IBulkDataWindow");
                bulkRA.Init(0, bulk.Size, bulk);
                bulk = bulkRA;
                bulkHasRandomAccess[0] = true;
            }
            else
            {
                bulkHasRandomAccess[0] = false;
            }
            return bulk;
        }

        private bool BulkWillBeStreamedTwice()
        {
            /* When we calculate a virtual length first (expensive!),
             * And or we are building a BOT by calculation/encoding */
            return (this.transferSyntax.AddGroupLengthAttributes || this.botCalculation && this.createBotOnCompress);
        }

        /// <summary>
        /// Finds the position at which the attribute is to be inserted in the tag ordered list.
        /// </summary>
        private int FindElementIndex(ArrayList attributes, IDICOMDataAttribute dicomAttribute)
        {
            int low = 0;
            int high = attributes.Count;
            uint newElementNumber = dicomAttribute.Tag;  // the itemtag-pair of our new element
            while (low != high)
            {
                int middle = (low + high) / 2;
                IDataAttribute entry = (IDataAttribute)attributes[middle];
                try
                {
                    uint entryElementNumber = entry.Tag;  // the current element-pair
                    if (entryElementNumber == newElementNumber)
                    {
                        DorlelioLogger.LogWarning(LogEvent.unknown, "Found duplicate element...");
                        return middle;
                    }
                    if (entryElementNumber < newElementNumber)
                    {  // new element is too big
                        low = middle + 1;
                    }
                    else
                    {
                        high = middle;
                    }
                }
                catch (FailException ufe)
                {
                    DorlelioLogger.LogStackTrace(LogEvent.unknown, ufe);
                    this.Failure("cannot compare", ufe);
                }
            }
            return low;
        }

        private IPkgDataAttribute NewDataAttribute()
        {
            object dataAttribute = DataItemsFactoryUtil.CreateIDataAttribute(this.contextBroker);
            return (IPkgDataAttribute)dataAttribute;
        }

        /// <summary>
        /// Invoked by RemoveOldSyntaxAttributes(): private attributes of the dictionary are not exported.
        /// </summary>
        private bool AllowedForExport(IDICOMDataAttribute dicomAttribute)
        {
            // Without a dictionary, nothing is filtered.
            if (this.dataDictionary == null)
            {
                return true;
            }
            bool removedByDictionaryPII;
            // Tags the dictionary does not know, and dictionaries without private attribute
            // support, are exported.
            try
            {
                uint attributeTag = dicomAttribute.Tag;
                removedByDictionaryPII = ((IPrivatePIIMDefinition)this.dataDictionary).IsPrivateAttribute(attributeTag);
            }
            catch (NotPresentException)
            {
                //attribute is not present in the dictionary
                removedByDictionaryPII = false;
            }
            catch (System.InvalidCastException)
            {
                //object given for deletion in not of the correct type
                removedByDictionaryPII = false;
            }
            return !removedByDictionaryPII;
        }

        /// <summary>
        /// Builds a tag ordered list of the attributes to be written, without syntax attributes.
        /// </summary>
        private ArrayList RemoveOldSyntaxAttributes(IList attributes)
        {
            int newAttributesSize = attributes.Count;
            ArrayList filteredDicomAttributes = new ArrayList(newAttributesSize);
            /* Walk through the attributes of the data object that need to be written to file */
            for (int i = 0; i < newAttributesSize; i++)
            {
                IDICOMDataAttribute dicomAttribute = (IDICOMDataAttribute)attributes[i];
                // Syntax attributes such as group lengths and item tags are dropped here because
                // they are rebuilt later. Recognition codes are kept.
                if (!dicomAttribute.IsSyntaxAttribute || dicomAttribute.IsRecognitionCodeAttribute)
                {
                    if (this.AllowedForExport(dicomAttribute))
                    {
                        int slot = this.FindElementIndex(filteredDicomAttributes, dicomAttribute);
                        filteredDicomAttributes.Insert(slot, dicomAttribute);
                    }
                }
            }
            return filteredDicomAttributes;
        }

        /// <summary>
        /// Calculate the total length of all the fragment tags, offsets and the actual (compressed) content length
        /// that would be distributed over the file when wanting to write the Pixel Data attribute to it.
        /// </summary>
        private int CompressedBulkDataLength(IDICOMDataAttribute attr)
        {
            // Measures the encapsulated pixel data by encoding the attribute into a counting
            // stream. The result already includes the attribute header, the offset table item,
            // every fragment header and the padding. For multi-frame images this same pass fills
            // the offset table, and the following real write uses the filled table.
            int compressedLength;
            //swapping the strings
            IByteOutputStream savedOutputStream = this.outputStream;
            this.outputStream = new ByteOutputStreamCountOnly();
            bool savedEncodeForLengthOnly = this.transferSyntax.EncodeForLengthOnly;

            if (this.isMultiFrame)
            {
                if (LogEvent.compressor.isOn)
                {
                    DorlelioLogger.LogInfo(LogEvent.compressor, "Setup for BOT calculation");
                }
                this.botCalculation = true;
                this.botCurrentFrame = 0;
                this.botOffsetBase = 0;
                // The table has exactly one slot per frame. BotCheckOffsetCalculation rejects a
                // frame index outside it.
                this.botOffsetTable = new int[this.numberOfFrames];   // requiring arr[num]
            }
            // EncodeForLengthOnly is set on the shared transfer syntax object, so the finally
            // block must restore it. Leaving it set would make later real writes skip bulk
            // content.
            this.transferSyntax.EncodeForLengthOnly = true;
            try
            {
                try
                {
                    this.WriteDICOMAttribute(attr, false);
                }
                catch (System.IO.IOException e)
                {
                    this.Failure("Error in writting buld data attribute : " + PatientAnonymization.AnonymizePatientInfoForDeployment(e.Message), e);
                }
            }
            finally
            {
                this.transferSyntax.EncodeForLengthOnly = savedEncodeForLengthOnly;
                this.botCalculation = false;
            }
            compressedLength = ((ByteOutputStreamCountOnly)this.outputStream).NrWrittenBytes;
            // The real output stream is put back only on the normal path. If Failure throws, the
            // instance stays bound to the counting stream.
            this.outputStream = savedOutputStream;
            savedOutputStream = null;
            return compressedLength;
        }

        /// <summary>
        /// For all (possible subsets of ) dicom attributes: Encode them with the group length groupElement ie. make it
        /// explicit and precise.
        /// </summary>
        private void AddGroupLengthAttributes(ArrayList dicomAttributes)
        {
            uint[] groupLength = new uint[1];
            uint lastTag = 0xFFFF;

            int groupLengthOffset = 0;
            uint currentGroup = 0x0000;

            int safetyGroupLength = 0;
            int dicomRepresentation = 0;

            int dataOffsetCount = dicomAttributes.Count;
            // The loop runs one extra pass after the last attribute. Advancing currentGroup on
            // that pass forces a group change, so the group length of the final group is still
            // inserted.
            for (int i = 0; i <= dataOffsetCount; i++)
            {
                IDICOMDataAttribute dicomAttribute;
                bool groupIsTooSpecial;
                if (i < dataOffsetCount)
                {
                    dicomAttribute = (IDICOMDataAttribute)dicomAttributes[i];

                    currentGroup = dicomAttribute.Group;
                    // Groups FFFC and FFFE hold item and delimitation tags. They never get a group
                    // length of their own and are skipped in the totals.
                    groupIsTooSpecial = (currentGroup == 0xFFFC || currentGroup == 0xFFFE);
                    dicomRepresentation = dicomAttribute.DICOMRepresentation;
                    if (dicomRepresentation == -1 && !groupIsTooSpecial)
                    {
                        /* No proper VR indicated */
                        this.Failure("No defined dicomVR for tag " + Tag.ToString(currentGroup, dicomAttribute.Element), null);
                    }
                }
                else
                {
                    dicomAttribute = null;
                    currentGroup++;
                    groupIsTooSpecial = false;
                }

                if ((currentGroup != lastTag) && (lastTag != 0xFFFF) && !groupIsTooSpecial)
                {
                    IPkgDataAttribute groupLengthAttribute = this.NewDataAttribute();
                    // The group length attribute has element 0000 of the group that just ended.
                    // For example, after group 0x0010 its tag is (0010,0000).
                    groupLengthAttribute.Init((lastTag << 16) & 0xFFFF0000, this.dataDictionary);
                    groupLengthAttribute.DICOMRepresentation = 22;

                    groupLengthAttribute.DORLELIORepresentation = 7;

                    ((IConfigDICOMTransferSyntax)groupLengthAttribute).TransferSyntax = this.transferSyntax;
                    ((IDataAttributeWriteAccess)groupLengthAttribute).UInt32 = groupLength;
                    // The group length is inserted in front of the first attribute of the finished
                    // group. Incrementing i and the count keeps the loop on the same attribute and
                    // covering the grown list.
                    dicomAttributes.Insert(groupLengthOffset, groupLengthAttribute);
                    i++;
                    dataOffsetCount++;
                }

                if ((currentGroup != lastTag) && !groupIsTooSpecial)
                {
                    groupLength[0] = 0;
                    lastTag = currentGroup;
                    groupLengthOffset = i;
                }

                if (groupIsTooSpecial && dicomAttribute.IsItemTagAttribute)
                {
                    // Directly after an item tag, no bytes may have been counted for the current
                    // group yet, because the group length then starts after the item tag.
                    Assertion.Assert(groupLength[0] == 0, "Illegal according DICOM");
                    /* Don't include fffe,e000 itself */
                    groupLengthOffset = i + 1;
                }

                if (dicomAttribute != null && !groupIsTooSpecial)
                {
                    safetyGroupLength = 0;
                    uint tag = dicomAttribute.Tag;

                    if (tag == 0x7FE00010 && this.transferSyntax.IsCompressed)
                    {
                        /* Must use compressed length count, which already includes the attribute header */
                        safetyGroupLength = this.CompressedBulkDataLength(dicomAttribute);
                        groupLength[0] += (uint)safetyGroupLength;
                    }
                    else
                    {
                        IDataAttributeValue val = dicomAttribute.Value;
                        if (val is IDICOMSQAttribute && this.writeSQExplicitLength != null)
                        {
                            ((IDICOMSQAttribute)val).WriteSQExplicitLength = this.writeSQExplicitLength;
                        }
                        safetyGroupLength = dicomAttribute.DICOMLength;
                        /* We can also safely forget the DICOM representation here,
                         * This has implications on the SQ implementation.
                         * Only apply it on DICOMDIR saving */
                        if (dicomRepresentation == 17 && this.deriveDicomDirOffsets)
                        {
                            /* reset internal DICOM encoding: this pass is the dicomdir
                             * offset calculation pass and doesn't need the explicit dataObject values */
                            dicomAttribute.ForgetDICOMValue();
                        }
                        if (this.transferSyntax.UseExplicitVR)
                        {
                            /* Explicit long vr attribute: tag: 4 + vr: 2 + reserved: 2 + length: 4 */
                            switch (dicomRepresentation)
                            {
                                case 12:
                                case 13:
                                case 17:
                                case 23:
                                case 25:
                                case 26:
                                    // Long explicit VRs take 12 header bytes: tag 4, VR 2,
                                    // reserved 2 and length 4. For example, an OB value of 100
                                    // bytes adds 112.
                                    groupLength[0] += (uint)(12 + safetyGroupLength);
                                    break;
                                default:
                                    // Short explicit VRs take 8 header bytes: tag 4, VR 2 and
                                    // length 2. For example, a US value of 2 bytes adds 10.
                                    groupLength[0] += (uint)(8 + safetyGroupLength);
                                    break;
                            }
                            continue;
                        }
                        // Implicit VR always takes 8 header bytes: tag 4 and length 4.
                        groupLength[0] += (uint)(8 + safetyGroupLength);
                    }
                }
            }
        }

        /// <summary>
        /// Get a DICOM Recognition Code String from the dictionary.
        /// IF there's none in the dictionary, just return
        /// a best effort string.
        /// </summary>
        private string[] GetRecognitionCodeString(uint groupSlot)
        {
            string str = null;
            if (this.dataDictionary is IDICOMDataDictionary)
            {
                str = ((IDICOMDataDictionary)this.dataDictionary).GetRecognitionCodeString(groupSlot);
            }
            else
            {
                //the dictionary is not a DICOM dictionary, so system default DICOMDictionary is tapped
                str = ((IDICOMDataDictionary)DAIDictionaryUtil.DICOMDictionary).GetRecognitionCodeString(groupSlot);
            }
            /* Best effort: still coherent enough to allow encoding not breaking from missing data */
            if (str == null)
            {
                // If the dictionary has no string, a placeholder value is used, so encoding can
                // continue.
                return new string[] { "Unknown groupSlot " + Tag.ToString(groupSlot) };
            }
            return new string[] { str };
        }

        /// <summary>
        /// Makes sure every private group has the recognition code attributes its attributes refer to.
        /// </summary>
        private void EnsureRecognitionCodes(ArrayList dicomAttributes)
        {
            // Walks the tag-ordered list and makes every odd (private) group start with the
            // recognition code attributes its elements point to. Recognition codes that come
            // before the one needed are removed, and missing ones are created with the dictionary
            // string or a placeholder. One extra pass after the end closes the last group.
            uint lastTag = 0xFFFF;
            uint processedRecCodeTag = lastTag;
            int recCodePos = 0;
            uint foundRecCodeTag = 0;
            uint currentTag = 0;
            uint recCodePointer = 0;
            int size = dicomAttributes.Count;
            IDICOMDataAttribute dicomAttribute;
            bool lastGroupIsPrivate = false;
            bool groupIsPrivate = false;
            bool hasRecCode = false;
            /* Note: one extra pass after the last attribute closes the last group */
            for (int i = 0; i <= size; i++)
            {
                if (i < size)
                {
                    dicomAttribute = (IDICOMDataAttribute)dicomAttributes[i];
                    currentTag = dicomAttribute.Group;
                    if (currentTag != lastTag)
                    {
                        lastGroupIsPrivate = groupIsPrivate;
                    }
                    else if (groupIsPrivate)
                    {
                        recCodePointer = dicomAttribute.RecognitionCodeTag;
                    }
                }
                else
                {
                    dicomAttribute = null;
                    currentTag++;
                    // On the closing pass, the pointer is set to element 0100 of a group beyond
                    // the last one, and the processed marker is cleared. This makes the
                    // leftover-removal condition fire for the last real group.
                    recCodePointer = ((currentTag << 16) & 0xFFFF0000) | 0x100;
                    processedRecCodeTag = 0;
                }

                if ((currentTag != lastTag && lastGroupIsPrivate) || (recCodePointer != processedRecCodeTag && groupIsPrivate))
                {
                    if (lastTag != 0xFFFF)
                    {
                        /* Drop recognition code attributes that precede the one needed */
                        while (hasRecCode && recCodePos < i && (foundRecCodeTag < recCodePointer || currentTag != lastTag))
                        {
                            dicomAttributes.RemoveAt(recCodePos);
                            i--;
                            size--;
                            if (recCodePos < i)
                            {
                                IDICOMDataAttribute recCodeCandidate = (IDICOMDataAttribute)dicomAttributes[recCodePos];
                                hasRecCode = recCodeCandidate.IsRecognitionCodeAttribute;
                                if (hasRecCode)
                                {
                                    foundRecCodeTag = recCodeCandidate.Tag;
                                }
                            }
                        }
                    }
                }

                /* And store next start element and group */
                if (currentTag != lastTag)
                {
                    lastTag = currentTag;
                    recCodePos = i;
                    // An odd group number marks a private group. Only those carry recognition
                    // codes.
                    groupIsPrivate = (lastTag & 1) != 0;
                    if (groupIsPrivate && dicomAttribute != null)
                    {
                        hasRecCode = dicomAttribute.IsRecognitionCodeAttribute;
                        if (hasRecCode)
                        {
                            foundRecCodeTag = dicomAttribute.Tag;
                        }
                        recCodePointer = dicomAttribute.RecognitionCodeTag;
                    }
                    else
                    {
                        hasRecCode = false;
                    }
                }

                /* Spot out missing recognition code gaps */
                if (recCodePointer != processedRecCodeTag && recCodePointer > 0 && dicomAttribute != null)
                {
                    if (!hasRecCode || foundRecCodeTag != recCodePointer)
                    {
                        IPkgDataAttribute newAttribute = this.NewDataAttribute();
                        newAttribute.Init(recCodePointer, this.dataDictionary);
                        newAttribute.DICOMRepresentation = 10;
                        newAttribute.DORLELIORepresentation = 15;
                        ((IDataAttributeWriteAccess)newAttribute).String = this.GetRecognitionCodeString(recCodePointer);
                        // A missing recognition code is inserted at the start of the group's
                        // recognition code area. i and size grow so the current attribute is not
                        // visited twice.
                        dicomAttributes.Insert(recCodePos, newAttribute);
                        i++;
                        size++;   /* watch-out for loop */
                    }
                    recCodePos++;
                    // recCodePos is advanced past a recognition code that is handled. The next
                    // slot is then checked to see whether another recognition code follows.
                    IDICOMDataAttribute nextAttribute = (IDICOMDataAttribute)dicomAttributes[recCodePos];
                    hasRecCode = nextAttribute.IsRecognitionCodeAttribute;
                    if (hasRecCode)
                    {
                        foundRecCodeTag = nextAttribute.Tag;
                    }
                    processedRecCodeTag = recCodePointer;
                }
            }
        }

        /// <summary>
        /// Decides which specific character sets are needed for the attributes to be written
        /// and updates the specific character set attribute and the codec accordingly.
        /// </summary>
        private void UpdateSpecificCharacterSetsAttribute(ArrayList dicomAttributes)
        {
            // Check if we have a specific character set attribute.
            // for this we loop over the dicomAttributes vector containing
            // attribute that have already encoded to a proper dicom vr.

            int i = 0;
            uint recCheck = 0u;
            IDataAttribute csa = null;
            bool hasSCA = false;

            // The scan stops at the first tag at or after (0008,0005). Its index i is then the
            // insertion point that keeps the list ordered, whether or not the attribute itself is
            // present.
            for (i = 0; i < dicomAttributes.Count; i++)
            {
                csa = (IDataAttribute)dicomAttributes[i];
                recCheck = csa.Tag;
                // File Meta Info attributes have group number 0x0002,
                // directory info attributes have group number 0x0004.
                if (recCheck >= 0x00080005 || recCheck < 0u)
                {
                    hasSCA = true;
                    break;
                }
            }

            // If every attribute is below (0008,0005), as with meta groups 0002 and 0004 only, no
            // character set handling is done at all.
            if (!hasSCA)
            {
                return;
            }

            /* The Specific character attribute already exists, we simply override it */
            IDataAttribute specCharAttr = null;
            string[] givenCharSets = null;

            // forceReset is true only when the attribute found is (0008,0005) itself. After the
            // configured ignore, it is removed and handled as if it had been absent.
            bool forceReset = (recCheck == 0x00080005);
            if (forceReset && specificCharacterSetIgnoreObject)
            {
                dicomAttributes.RemoveAt(i);  // throw it away, we're doing it again ourselves
                forceReset = false;           // keep it neat but handle it as an attribute that was not there
            }
            //forceReset indicates that specific character set existed and is not ignored
            if (forceReset)
            {
                specCharAttr = csa;
                givenCharSets = ((IDataAttributeReadAccess)specCharAttr).String;
            }

            // A missing value, or a single empty value, falls back to the transfer syntax's
            // preferred sets.
            if (givenCharSets == null || (givenCharSets.Length == 1 && givenCharSets[0] == ""))
            {
                givenCharSets = this.transferSyntax.PreferredCharacterSets;
            }

            // The character sets are derived from the attribute values unless they are configured
            // for direct use or a multi-byte set was configured through the TransferSyntax setter.
            if (!specificCharacterUseDirectly && !useConfiguredMultiByteSpecificCharacter)
            {
                // if we iterate through the list we reevaluate many times, we can do this faster
                // through only setting the specific character sets attribute once after iterating
                // with the proper characters set
                DICOMSpecificCharacterSetCreator charSetCreator = new DICOMSpecificCharacterSetCreator(givenCharSets, forceReset);
                charSetCreator.UpdateSets(dicomAttributes);
                // getting the character set created during the update which is needed for later dicom unicode codec creation.
                givenCharSets = charSetCreator.SpecificCharacterSetArray;
            }

            if (givenCharSets != null)
            {
                if (!forceReset)
                {
                    IPkgDataAttribute newAttribute = this.NewDataAttribute();
                    newAttribute.Init(0x00080005, this.dataDictionary);
                    newAttribute.DICOMRepresentation = 3;
                    newAttribute.DORLELIORepresentation = 16;
                    specCharAttr = newAttribute;
                    // as insert to our ordered list of attributes (if not the first)
                    dicomAttributes.Insert(i, newAttribute);
                }
                // If several values contain ISO_IR 192 or GB18030, only that one set is kept. Each
                // of these can encode all text by itself.
                if (givenCharSets != null && givenCharSets.Length > 1)
                {
                    for (int ii = 0; ii < givenCharSets.Length; ii++)
                    {
                        if (string.Compare(givenCharSets[ii], "ISO_IR 192", true, System.Globalization.CultureInfo.InvariantCulture) == 0 || string.Compare(givenCharSets[ii], "GB18030", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                        {
                            givenCharSets = new string[] { givenCharSets[ii] };
                            DorlelioLogger.LogInfo(LogEvent.encoding, "The Attributes are encoded using only " + givenCharSets[0]);
                            break;
                        }
                    }
                }
                ((IDataAttributeWriteAccess)specCharAttr).String = givenCharSets;
            }
            else if (forceReset)
            {
                if (LogEvent.encoding.isOn)
                {
                    DorlelioLogger.LogInfo(LogEvent.encoding, "Character set attribute is removed, not required for encoding.");
                }
                dicomAttributes.RemoveAt(i);
                // Get rid of it, we don't need it at all
            }

            /* Set the codec so it complies with the data we are given */
            IDICOMUnicodeCodec codec = this.transferSyntax.DICOMUnicodeCodec;
            // The codec is replaced on a copy of the transfer syntax, so the caller's object keeps
            // its own codec.
            if (!codec.SameCharacterSets(givenCharSets, null))
            {
                this.transferSyntax = new DICOMTransferSyntax(this.transferSyntax);
                this.transferSyntax.DICOMUnicodeCodec = codec.Create(givenCharSets, null);
            }
        }

        private void WriteSQDelimiterTag()
        {
            ArrayList attributes = new ArrayList();
            // A lone sequence delimiter is built through the normal syntax path, so it gets the
            // current transfer syntax.
            this.AddNewSyntaxAttributes(attributes, false, true, this.transferSyntax.AddGroupLengthAttributes);
            for (int i = 0; i < attributes.Count; i++)
            {
                this.WriteDICOMAttribute((IDICOMDataAttribute)attributes[i], false);
            }
        }

        /// <summary>
        /// Adds item, delimiter, recognition code and group length attributes to the list to be written.
        /// </summary>
        private void AddNewSyntaxAttributes(ArrayList dicomAttributes, bool partOfSQ, bool addSQDelimiter, bool addGroupLength)
        {
            // The item tag goes in before the recognition code pass, so that pass sees it in group
            // FFFE at the front.
            if (partOfSQ) //Item tag is used in each sequence but usually not encoded due to sq dataobject seperated from Sequence tag
            {
                IPkgDataAttribute item = this.NewDataAttribute();
                item.Init(0xFFFEE000, this.dataDictionary);
                dicomAttributes.Insert(0, item);
            }

            /* Ensure no gaps in case of recognition code groups */
            this.EnsureRecognitionCodes(dicomAttributes);

            if (partOfSQ) //Item tag is used in each sequence but usually not encoded due to sq dataobject seperated from Sequence tag
            {
                IPkgDataAttribute itemDel = this.NewDataAttribute();
                itemDel.Init(0xFFFEE00D, this.dataDictionary);
                dicomAttributes.Add(itemDel);
            }

            if (addSQDelimiter)
            {
                IPkgDataAttribute seqDel = this.NewDataAttribute();
                seqDel.Init(0xFFFEE0DD, this.dataDictionary);
                dicomAttributes.Add(seqDel);
            }

            /* Sync the attribute with my syntax expectation */
            for (int i = 0; i < dicomAttributes.Count; i++)
            {
                IConfigDICOMTransferSyntax da = (IConfigDICOMTransferSyntax)dicomAttributes[i];
                da.TransferSyntax = this.transferSyntax;
            }

            /* Calculate the group lengths and insert the Attributes of the newly created groups */
            if (addGroupLength)
            {
                this.AddGroupLengthAttributes(dicomAttributes);
            }
            else if (this.createBotOnCompress && this.isMultiFrame && this.transferSyntax.IsCompressed)
            {
                // On an image with no GroupLength attributes AND required to have proper BOT.
                IDICOMDataAttribute lastAttr = (IDICOMDataAttribute)dicomAttributes[dicomAttributes.Count - 1];
                uint tag = lastAttr.Tag;

                if (tag == 0x7FE00010)
                {
                    this.CompressedBulkDataLength(lastAttr);
                }
            }
        }

        /// <summary>
        /// This routine produces a list of the dicom attributes of the data object
        /// with the syntax attributes added, and writes them out.
        ///
        /// @param dataObject is a list of DataAttributes (IDataObject) which richly describes the data that is to be sent
        /// </summary>
        private void WriteDataObject(IDataObject dataObject, bool partOfSQ, bool addSQDelimiter)
        {
            int saveLevel = this.transferSyntax.SpecificCharacterSetsRecursion;
            IDICOMTransferSyntax saveTS = this.transferSyntax;
            // Each nesting level works on a copy with the recursion counter decremented. The
            // original is restored at the end, so changes made for one object do not leak to its
            // siblings or parent.
            this.transferSyntax = new DICOMTransferSyntax(saveTS);
            this.transferSyntax.DecrementSpecificCharacterSetsRecursion();
            IList attributes = dataObject.Attributes;
            /* Filter out the old syntax, we need to rewrite it always as recalculatable */
            ArrayList dicomAttribute = this.RemoveOldSyntaxAttributes(attributes);
            // Character sets are rebuilt for the top-level object, and for nested objects only
            // when they carry their own (0008,0005).
            if (saveLevel == 0 || dataObject.HasAttribute(0x00080005))
            {
                this.UpdateSpecificCharacterSetsAttribute(dicomAttribute);
            }

            bool addGroupLength = this.transferSyntax.AddGroupLengthAttributes;
            this.AddNewSyntaxAttributes(dicomAttribute, partOfSQ, addSQDelimiter, addGroupLength);
            if (!partOfSQ)    /* Not for items within SQ */
            {
                // The list is kept so that callers can read the offsets written for each
                // attribute. Sequence items do not replace it.
                this.mostRecentSend = dicomAttribute;  /* To know correct attribute pointers, allowing callers to reuse
				* the shepherd object. This is not thread safe.
				*/
            }

            ((IDICOMDataObject)dataObject).OffsetInStream = (int)this.bytesWritten;

            int size = dicomAttribute.Count;
            for (int i = 0; i < size; i++)
            {
                /* part of sq or no last attribute, else suppress final when requested */
                this.WriteDICOMAttribute((IDICOMDataAttribute)dicomAttribute[i], (i == size - 1) && !partOfSQ && !this.suppressFinalFlag);
            }
            this.transferSyntax = saveTS;
        }

        /// <summary>
        /// Replaces an offset attribute with the new stream offset of the target record. A target
        /// that is null or has no known mapping gets offset 0. Failures are logged and the old
        /// value is left in place.
        /// </summary>
        private void ConvertDicomdirOffset(uint tag, IDataObject dataObject, IDataObject targetObject)
        {
            try
            {
                IDataAttributeValue offset = DAIUtil.GetAttributeValue(dataObject, tag);
                if (offset != null)
                {
                    int offsetValue = 0;
                    //
                    // OffsetInStream of virtual objects cannot be used
                    //
                    if (targetObject is IDICOMMediaHierarchicalDataObject)
                    {
                        IDICOMMediaHierarchicalDataObject mediaHierarchicalDataObject = (IDICOMMediaHierarchicalDataObject)targetObject;
                        // Records that were added have no earlier stream position, so they supply
                        // their own directory record offset.
                        if (mediaHierarchicalDataObject.AddIndex >= 0)
                        {
                            offsetValue = mediaHierarchicalDataObject.DirectoryRecordOffset;
                        }
                        else
                        {
                            DICOMDataObject dicomDataObject = (DICOMDataObject)mediaHierarchicalDataObject.DirectoryRecord;
                            int offsetOld = dicomDataObject.OffsetInStream;
                            if (this.oldOffsetToNewOffsetTable.ContainsKey(offsetOld))
                            {
                                offsetValue = this.oldOffsetToNewOffsetTable[offsetOld];
                            }
                        }
                    }
                    else if (targetObject != null)
                    {
                        int offsetOld = ((DICOMDataObject)targetObject).OffsetInStream;
                        if (this.oldOffsetToNewOffsetTable.ContainsKey(offsetOld))
                        {
                            offsetValue = this.oldOffsetToNewOffsetTable[offsetOld];
                        }
                    }
                    uint[] newOffset = new uint[] { (uint)offsetValue };
                    ((IDataObjectWriteAccess)dataObject).SetUInt32(tag, 7, 22, newOffset);
                }
            }
            catch (Exception e)
            {
                DorlelioLogger.LogWarning(LogEvent.dicomDir, "Error while converting DICOM DIR offset, caught exception: " + e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// The first pass writes the whole object into a counting stream that starts at the current
        /// offset. This records the new offset of every directory record. The real pass then uses
        /// that map to rewrite the links. The counting converter itself returns at the top, which
        /// stops the recursion.
        /// </summary>
        private void CheckForConvertDicomDirOffsets(IDataObject dataObject)
        {
            if (this.deriveDicomDirOffsets)
            {
                return;
            }
            IDataAttribute attribute = null;
            if (dataObject.HasAttribute(0x00041220))
            {
                attribute = dataObject.GetAttribute(0x00041220);
            }
            if (attribute == null)
            {
                //No DICOMDIR should be written, return
                return;
            }
            IDataAttributeValue offsetArray = attribute.Value;
            if (LogEvent.dicomDir.isOn)
            {
                DorlelioLogger.LogInfo(LogEvent.dicomDir, "Start converting dicomdir offsets");
            }
            //This output stream doesn't actually do any writing, it only counts the number of bytes that want to be written
            ByteOutputStreamCountOnly countingMediaObjectStream = new ByteOutputStreamCountOnly();
            DICOMDataObjectOutputStream converter = new DICOMDataObjectOutputStream(countingMediaObjectStream, this.dataDictionary);
            converter.TransferSyntax = this.transferSyntax;
            // Starting the counting pass at the current offset makes its recorded positions equal
            // to the positions in the real output.
            converter.Offset = (int)this.bytesWritten;
            converter.deriveDicomDirOffsets = true;
            if (this.writeSQExplicitLength != null)
            {
                converter.WriteSQExplicitLength = this.writeSQExplicitLength;
            }
            converter.WriteDataObject(dataObject);
            oldOffsetToNewOffsetTable = converter.oldOffsetToNewOffsetTable;
            ((IDICOMDataAttribute)attribute).ForgetDICOMValue();
            IHierarchicalDataObject rootDirectoryRecord = (IHierarchicalDataObject)((DICOMDataObjectArray)offsetArray).RootObject;

            IList records = rootDirectoryRecord != null ? rootDirectoryRecord.Children : null;
            IDataObject firstDirectoryRecord = null;
            IDataObject lastDirectoryRecord = null;
            if (records != null && records.Count > 0)
            {
                firstDirectoryRecord = (IDataObject)records[0];
                lastDirectoryRecord = (IDataObject)records[records.Count - 1];
            }
            // These are the first and last root directory records. Without records, both links
            // become 0.
            this.ConvertDicomdirOffset(0x00041200, dataObject, firstDirectoryRecord);
            this.ConvertDicomdirOffset(0x00041202, dataObject, lastDirectoryRecord);
            if (LogEvent.dicomDir.isOn)
            {
                DorlelioLogger.LogInfo(LogEvent.dicomDir, "Finished converting dicomdir offsets");
            }
        }

        #region Implement IDataObjectOutput
        /// <summary>
        /// Write out the 128 empty Preamble header prefix padded with 0's
        /// followed by the 4 character prefix 'D','I','C','M'.
        /// </summary>
        public virtual void WriteDICOMPreamble()
        {
            // The preamble is 128 zero bytes followed by the 4-byte prefix, 132 bytes in all.
            byte[] pidgeonnedPreambleHeader = new byte[128];
            this.outputStream.WriteBytes(pidgeonnedPreambleHeader.Length, 0, pidgeonnedPreambleHeader);
            this.bytesWritten += pidgeonnedPreambleHeader.Length;
            this.WriteString("DICM");
        }

        /// <summary>
        /// Same as write data object except that here we write out an array of data objects
        /// as the items of a sequence.
        /// </summary>
        public virtual void WriteDataObjectArray(IDataObject[] dataObjectArray, int nrOfElements)
        {
            IDICOMTransferSyntax old = this.transferSyntax;
            // Sequence items are always encoded uncompressed, keeping only the VR style and byte
            // order of the outer syntax.
            if (this.transferSyntax.IsCompressed)    /* Items of a sequence are written in native mode */
            {
                IDICOMTransferSyntax ts = new DICOMTransferSyntax(this.transferSyntax);
                ts.Init(this.transferSyntax.UseExplicitVR, this.transferSyntax.UseBigEndian, 0, null);
                this.transferSyntax = ts;
            }
            for (int i = 0; i < nrOfElements; i++)
            {
                // With undefined sequence lengths, the last item also carries the sequence
                // delimiter.
                this.WriteDataObject(dataObjectArray[i], true, (!writeSQExplicitLengthFlag) && (i == (nrOfElements - 1)));
            }
            this.transferSyntax = old;
        }

        /// <summary>
        /// Walks the directory records in navigation order. In the counting pass it maps each
        /// record's old offset to its new one. In the real pass it rewrites the next, lower and
        /// referenced links from that map before each record is written.
        /// </summary>
        private void WriteDataObjectArray(INavigableHierarchy root)
        {
            root.ResetNavigation();
            INavigableHierarchy objectToWrite = root.NextRecord;
            // Without records, only the sequence delimiter is written.
            if (objectToWrite == null)
            {
                this.WriteSQDelimiterTag();
            }

            bool lastRecord = objectToWrite == null;
            while (!lastRecord)
            {
                bool offsetsAdjusted = false;
                if (LogEvent.dicomDir.isOn)
                {
                    DorlelioLogger.LogInfo(LogEvent.dicomDir, "Write:" + ((IPersistentDataObject)objectToWrite).ROID + " deriveOffsets: " + this.deriveDicomDirOffsets);
                }

                /* Determine the neighbourhood of DataObjects we want to link AND
                * write everything out after that
                */

                INavigableHierarchy tmpRecord = null;
                DICOMDataObject addObject = (DICOMDataObject)((IDICOMMediaHierarchicalDataObject)objectToWrite).DirectoryRecord;
                int addOffsetOld = addObject.OffsetInStream;

                IDICOMDirectoryRecordContainer parentContainer = ((IDICOMMediaHierarchicalDataObject)objectToWrite).MrdrRecordContainer;
                int refOffsetOld = -1;
                DICOMDataObject refObject = null;
                if (parentContainer != null)
                {
                    refObject = (DICOMDataObject)parentContainer.DirectoryRecord;
                    if (refObject != null)
                    {
                        refOffsetOld = refObject.OffsetInStream;
                    }
                }


                if (this.deriveDicomDirOffsets)
                {
                    if (this.oldOffsetToNewOffsetTable == null)
                    {
                        this.oldOffsetToNewOffsetTable = new UIntKeyDictionary<int>();
                    }
                    if (addOffsetOld >= 0)
                    {
                        // The mapping is taken before the record is written, because the offset of
                        // a record is where its encoding begins.
                        this.oldOffsetToNewOffsetTable[addOffsetOld] = (int)this.bytesWritten;
                    }
                    tmpRecord = objectToWrite.NextRecord;
                    lastRecord = (tmpRecord == null);
                }
                else if (this.oldOffsetToNewOffsetTable != null && !this.deriveDicomDirOffsets)
                {
                    INavigableHierarchy mediaObject = (INavigableHierarchy)((IHierarchicalDataObject)objectToWrite).Parent;

                    /* Link this object with its parent and neighbour given the offsetInStreams of the Object before
                     * the new offsets have been written. */
                    IDataObject prevRecord = null;
                    // The parent's current index is read once, because it is also used to detect
                    // the last child below.
                    int m_nCurrentIndex = mediaObject.CurrentIndex;   /* copy */
                    IList vector = ((IHierarchicalDataObject)mediaObject).Children;
                    int size = vector.Count;
                    if (m_nCurrentIndex < size)
                    {
                        prevRecord = (IDataObject)vector[m_nCurrentIndex];
                    }
                    IDataObject nextRecord = null;
                    /* Integrity upkeep of references and directoryRecord linked list */
                    IList nextVector = ((IHierarchicalDataObject)objectToWrite).Children;

                    if (nextVector != null && nextVector.Count > 0)
                    {
                        nextRecord = (IDataObject)nextVector[0];
                    }
                    else
                    {
                        ((IOffsetAdjustment)objectToWrite).AdjustOffsets(this, false);
                        offsetsAdjusted = true;
                    }
                    this.ConvertDicomdirOffset(0x00041400, addObject, prevRecord);
                    this.ConvertDicomdirOffset(0x00041420, addObject, nextRecord);
                    this.ConvertDicomdirOffset(0x00041504, addObject, refObject);


                    tmpRecord = objectToWrite.NextRecord;


                    lastRecord = (tmpRecord == null);   /* Last Media Directory? */
                    if (m_nCurrentIndex == size)
                    {
                        ((IOffsetAdjustment)mediaObject).AdjustOffsets(this, lastRecord);
                    }

                    if (lastRecord)  /* Cleanup if this was the last one */
                    {
                        // The map is cleared after the last record, so later writes do not pick up
                        // stale offsets.
                        this.oldOffsetToNewOffsetTable = null;
                    }
                }

                this.WriteDataObject(addObject, true, lastRecord);

                /* Also write others referring to this one */
                bool rewriteAddObject = false;

                if (refObject != null)
                {
                    bool wroteAccNr = false;
                    int referenceCount = (int)DAIUtil.GetUInt32Value(refObject, 0x00041600);
                    int writtenCount = parentContainer.RefRecordsWrittenCount;

                    if (writtenCount == 0)
                    {
                        wroteAccNr = true;
                    }
                    // A referenced record is written only with the first record that points to it.
                    // The counter tracks how many referrers have been handled and wraps to 0 after
                    // the last one.
                    rewriteAddObject = this.deriveDicomDirOffsets || writtenCount < referenceCount - 1;
                    if (writtenCount == referenceCount - 1)
                    {
                        parentContainer.RefRecordsWrittenCount = 0;
                    }
                    else
                    {
                        parentContainer.RefRecordsWrittenCount = writtenCount + 1;
                    }

                    if (wroteAccNr)  /* Ready with this attribute ? */
                    {
                        if (this.deriveDicomDirOffsets && refOffsetOld >= 0)
                        {
                            this.oldOffsetToNewOffsetTable[refOffsetOld] = (int)this.bytesWritten;
                        }
                        this.WriteDataObject(refObject, true, lastRecord);
                    }
                }

                /* write back for in-memory rewrite */
                if (addOffsetOld >= 0 && !offsetsAdjusted)
                {
                    addObject.OffsetInStream = addOffsetOld;
                }
                if (rewriteAddObject)
                {
                    refObject.OffsetInStream = refOffsetOld;
                }

                objectToWrite = tmpRecord;
            }
        }

        /// <summary>
        /// Writes a data object.
        /// Properly set the TransferSyntax first!
        /// @param dataObject The object that will be written.
        /// </summary>
        public virtual void WriteDataObject(IDataObject dataObject)
        {
            // Compression parameters are collected before any header is changed. The compressor
            // engine is built from rows, columns, samples, bits and photometric interpretation, so
            // those attributes are required.
            this.compressSyntax = this.transferSyntax.IsCompressed;
            /* First fill optional Parameter for compression if required */
            if (this.compressSyntax && dataObject is IContextAccess)
            {
                this.FillOptionalParamsForCompress((IContextAccess)dataObject);
            }

            if (this.compressSyntax && dataObject.HasAttribute(0x7FE00010))
            {
                if (LogEvent.compressor.isOn)
                {
                    DorlelioLogger.LogInfo(LogEvent.compressor, " Writing pixel data with transfersyntax : " + this.transferSyntax.TransferSyntaxUID);
                }
                try
                {
                    /* The assumption is that the data object is correctly
                     * filled with all the required parameters to be compressed
                     */

                    //Exception is raised if these attributes are not found
                    IDataAttributeValue attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280010);

                    this.rows = ((IUInt16)attrVal).Value;

                    attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280011);
                    this.cols = ((IUInt16)attrVal).Value;

                    attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280002);
                    this.samplesPerPixel = ((IUInt16)attrVal).Value;

                    attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280100);
                    this.bitsAllocated = ((IUInt16)attrVal).Value;

                    attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280101);
                    this.pixelDepth = ((IUInt16)attrVal).Value;

                    this.frameSize = MultiFrameUtils.GetFrameSize(dataObject);

                    // get the number of frames, default is 1
                    this.numberOfFrames = 1;
                    if (dataObject.HasAttribute(0x00280008))
                    {
                        attrVal = dataObject.GetAttributeValue(0x00280008);
                        // Number of frames is read as an int value and defaults to 1. Only values
                        // above 1 enable the per-frame split and the offset table.
                        this.numberOfFrames = ((IInt32)attrVal).Value;
                    }
                    this.isMultiFrame = this.numberOfFrames > 1;

                    attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280004);
                    this.colorInterpretation = ((IString)attrVal).Value;
                    if (this.IsColorConversionRequired())
                    {
                        // For palette input, the header is switched to RGB here, before the
                        // attributes are written.
                        this.ProcessPaletteColorData(dataObject);
                    }

                    /* 0x0028, 0x0006 Planar Configuration is only present for color planes */
                    if (this.samplesPerPixel > 1)
                    {
                        attrVal = this.GetAttributeValueOrFail(dataObject, 0x00280006);
                        this.savedPlanarConfiguration = (short)((IUInt16)attrVal).Value;
                        this.planarConfiguration[0] = this.savedPlanarConfiguration;
                    }

                    if (LogEvent.compressor.isOn)
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Number of Rows: " + this.rows);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Number of Columns: " + this.cols);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Number of Bits Used: " + this.pixelDepth);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Is Multiframe picture: " + this.isMultiFrame);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Number of color Components: " + this.samplesPerPixel);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Photometric Interpretation: " + this.colorInterpretation);
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Actual Planar Information :" +
                            ((this.planarConfiguration[0] == 0) ? "Pixel Interleaved" : "Plane Interleaved"));
                    }
                    // The engine may report a different color space. The header is updated to
                    // match, including the planar configuration that the engine may have changed.
                    string newColorSpace = this.CreateCompressorEngine();
                    if (newColorSpace != null)
                    {
                        string[] temp = new string[] { newColorSpace };
                        ((IDataObjectWriteAccess)dataObject).SetString(0x00280004, 15, -1, temp);
                        if (this.samplesPerPixel > 1)
                        {
                            ushort[] pc = new ushort[this.planarConfiguration.Length];
                            Copy.Int16sToUInt16s(this.planarConfiguration, pc);
                            ((IDataObjectWriteAccess)dataObject).SetUInt16(0x00280006, 4, -1, pc);
                        }
                        if (LogEvent.compressor.isOn)
                        {
                            DorlelioLogger.LogInfo(LogEvent.compressor, "New Photometric Interpretation: " + newColorSpace);
                            DorlelioLogger.LogInfo(LogEvent.compressor, "New Planar Configuration: " + ((this.planarConfiguration[0] == 0) ? "Pixel Interleaved" : "Plane Interleaved"));
                        }
                    }
                    /* Added the function to handle Lossy compression scheme */
                    if (this.transferSyntax.IsLossyCompression)
                    {
                        this.AddLossyCompressionAttribute(dataObject);
                    }
                    /* restore planarConfiguration value (was overridden when compressing in place) */
                    this.planarConfiguration[0] = this.savedPlanarConfiguration;
                }
                catch (FailException)
                {
                    throw;
                }
                catch (System.Exception ie)
                {
                    String message = "Not Enough information / Missing attributes in input object";
                    this.Failure(message, ie);
                }
            }
            else
            {
                /* Disable auto compression for non pixeldata encodings */
                this.rows = 0;
                this.cols = 0;
                this.pixelDepth = 0;
            }

            if (!this.transferSyntax.IsSpecificCharacterSetsRecursionInitialised)
            {
                if (dataObject.HasAttribute(0x00041220))
                {
                    // A DICOMDIR gets a recursion level of 1, so its directory records get their
                    // own character set handling. Other objects get 0.
                    this.transferSyntax.SpecificCharacterSetsRecursion = 1;
                }
                else
                {
                    this.transferSyntax.SpecificCharacterSetsRecursion = 0;
                }
            }
            this.CheckForConvertDicomDirOffsets(dataObject);
            this.WriteDataObject(dataObject, false, false);
        }

        /// <summary>
        /// @param tag An AbsGroupElement tag;
        /// @return the fetched attribute value.
        /// </summary>
        private IDataAttributeValue GetAttributeValueOrFail(IDataObject dataObject, uint tag)
        {
            IDataAttributeValue attrVal = null;
            if (dataObject.HasAttribute(tag))
            {
                attrVal = dataObject.GetAttributeValue(tag);
            }
            if (attrVal == null)
            {
                this.Failure("Not Enough information/Missing attributes in input object: " + Tag.ToString(tag), null);
            }
            return attrVal;
        }

        /// <summary>
        /// Creates the compression engine based on the obtained parameters
        /// @return An updated color space when there are differences between the compress algorithm and the actual bulk data
        /// </summary>
        private string CreateCompressorEngine()
        {
            this.compressorEngine = new CompressDecompressEngine();
            string compressedColorInterpretation = this.colorInterpretation;
            int numberFilledBits = this.samplesPerPixel;
            int pPixelDepth = this.pixelDepth;
            int pBitsAllocated = this.bitsAllocated;
            if (this.IsColorConversionRequired())
            {
                compressedColorInterpretation = "RGB";
                numberFilledBits = 3;
                pPixelDepth = 8;
                pBitsAllocated = 8;
            }
            string newColorSpace = this.compressorEngine.InitCompressorEngine(this.transferSyntax.TransferSyntaxUID, this.rows, this.cols, pPixelDepth, pBitsAllocated, numberFilledBits, compressedColorInterpretation, this.planarConfiguration);
            if (this.optionalParamsForCompress != null)
            {
                this.compressorEngine.OptionalParams = this.optionalParamsForCompress;
            }
            return newColorSpace;
        }

        /// <summary>
        /// Collects optional compression parameters (compression ratio for lossy compression,
        /// huffman table generation for lossless compression) from the context of the data object.
        /// </summary>
        private void FillOptionalParamsForCompress(IContextAccess dataObject)
        {
            /* first create local DataObject with context values */
            this.optionalParamsForCompress = (IDataObject)Broker.GetBroker("DEFAULT").CreateInstance("IDataObject");
            this.optionalParamsForCompress.Init(null);
            if (this.transferSyntax.IsLossyCompression)
            {
                Object val = dataObject.get_ContextObject(0x30011205);
                // Only an int context value is used as the compression ratio, and it is stored as
                // a 16-bit value.
                if (val != null && val is int)
                {
                    DataItemsFactoryUtil.SetIInt16((IDataObjectWriteAccess)this.optionalParamsForCompress, 0x30011205, (short)((System.Int32)val));
                    if (LogEvent.compressor.isOn)
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "Compression ratio set to " + val);
                    }
                }
            }
            else if (this.transferSyntax.IsCompressed)
            {
                Object val = dataObject.get_ContextObject(0x30011206);
                if (val != null && val is System.String)
                {
                    DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)this.optionalParamsForCompress, 0x30011206, (string)val);
                    if (LogEvent.compressor.isOn)
                    {
                        DorlelioLogger.LogInfo(LogEvent.compressor, "GenerateHuffmanTableOnLosslessCompress set to " + val);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the object as lossy compressed with value "01" and the method for the syntax. The
        /// compression ratio, default 100, is appended to any existing ratios, and the first value
        /// of image type is forced to DERIVED.
        /// </summary>
        private void AddLossyCompressionAttribute(IDataObject dataObject)
        {
            string[] lossyImageCompression = new string[] { ("01") };
            ((IDataObjectWriteAccess)dataObject).SetString(0x00282110, 15, -1, lossyImageCompression);
            /* Specify the compression method based on the transfer syntax */
            String mthString = null;
            int mth = this.transferSyntax.CompressFormat;
            switch (mth)
            {
                case 1:
                    mthString = "ISO_10918_1";
                    break;
                // Format codes 1 and 2 both map to the same method string.
                case 2:
                    mthString = "ISO_10918_1";
                    break;
                case 21:
                    mthString = "ISO_15444_1";
                    break;
                case 25:
                    mthString = "ISO_14495_1";
                    break;
                // An unknown format only logs an error, and the method attribute is then set with
                // a null value.
                default:
                    DorlelioLogger.LogUserRecoverableError(LogEvent.compressor, "Invalid lossy compression transfer syntax chosen to add compression method: " + this.transferSyntax.TransferSyntaxUID);
                    break;
            }
            ((IDataObjectWriteAccess)dataObject).SetString(0x00282114, 15, -1, new string[] { mthString });
            short compressionRatio = 100;
            if (this.optionalParamsForCompress != null)
            {
                if (this.optionalParamsForCompress.HasAttribute(0x30011205))
                {
                    compressionRatio = DAIUtil.GetInt16Value((IDataObject)this.optionalParamsForCompress, 0x30011205);
                }
            }
            double[] newRatio = new double[] { compressionRatio };
            if (dataObject.HasAttribute(0x00282112))
            {
                double[] curRatio = DAIUtil.GetDoubleArrayValue(dataObject, 0x00282112);
                if (curRatio != null)
                {
                    int nnCurRatio = curRatio.Length;
                    newRatio = new double[nnCurRatio + 1];
                    curRatio.CopyTo(newRatio, 0);
                    newRatio[nnCurRatio] = compressionRatio;
                }
            }
            DataItemsFactoryUtil.SetIDoubleArray((IDataObjectWriteAccess)dataObject, 0x00282112, newRatio);
            string[] typeString = null;
            IDataAttributeValue typeObj = null;

            if (dataObject.HasAttribute(0x00080008))
            {
                typeObj = dataObject.GetAttributeValue(0x00080008);
            }

            if (typeObj != null && typeObj.NrOfElements > 0)
            {
                typeString = new string[typeObj.NrOfElements];
                // Only the first value is replaced. For example, ORIGINAL\PRIMARY becomes
                // DERIVED\PRIMARY.
                typeString = ((IStringArray)typeObj).GetElementsRange(0, (typeString.Length - 1));
                typeString[0] = "DERIVED";
            }
            else
            {
                string[] defaultImageType = { "DERIVED", "PRIMARY" };
                typeString = defaultImageType;
            }
            ((IDataObjectWriteAccess)dataObject).SetString(0x00080008, 16, -1, typeString);
        }

        /// <summary>
        /// Give out the current offset in the byte stream.
        /// </summary>
        public virtual int Offset
        {
            get
            {
                return (int)this.bytesWritten;
            }

            set
            {
                // The value goes through uint, so a negative offset becomes a large positive
                // count.
                this.bytesWritten = (uint)value;
            }
        }
        #endregion Implement IDataObjectOutput

        #region Implement IConfigDICOMTransferSyntax interface
        /// <summary>
        /// The Transfer Syntax encoding style of DICOM attributes.
        /// @param tsStyle The  IDICOMTransferSyntax how all the dataObjects are to be encoded by this object
        ///
        /// @see     IDICOMTransferSyntax
        /// @see     DICOMTransferSyntax
        /// </summary>
        public virtual IDICOMTransferSyntax TransferSyntax
        {
            get
            {
                return this.transferSyntax;
            }
            set
            {
                this.transferSyntax = value;
                // When a multi-byte character set (ISO_IR 192 or GB18030) is preferred,
                // the configured character sets are used as they are.
                if (this.transferSyntax.PreferredCharacterSets != null)
                {
                    if (string.Compare(this.transferSyntax.PreferredCharacterSets[0], "ISO_IR 192", true, System.Globalization.CultureInfo.InvariantCulture) == 0 || string.Compare(this.transferSyntax.PreferredCharacterSets[0], "GB18030", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                    {
                        this.useConfiguredMultiByteSpecificCharacter = true;
                    }
                }
            }
        }
        #endregion Implement IConfigDICOMTransferSyntax interface

        #region Implement IProgressListenerHook as used by DataObject out streams !
        /// <summary>
        /// Set the observer for writing of data to the output stream.
        /// @param listener Provides the means to let the user interface know of progress in this class ...
        /// </summary>
        public virtual IProgressListener ProgressListener
        {
            set
            {
                this.progressListener = value;
            }
        }
        #endregion Implement IProgressListenerHook

        #region Implement internal friendly interfaces
        /// <summary>
        /// set/get whether to suppress the final flag on the last attribute written.
        /// The final flag should be suppressed when applications want to append more
        /// objects to the outstream.
        /// @see DigitalSignatureGenerator
        /// </summary>
        public virtual bool SuppressFinalFlag
        {
            get
            {
                return suppressFinalFlag;
            }

            set
            {
                suppressFinalFlag = value;
            }
        }

        public virtual ArrayList MostRecentSendAsVector
        {
            get
            {
                return this.mostRecentSend;
            }
        }
        /// <summary>
        /// Whether a BOT = Basic Offset Table is created when compressing.
        /// off by default.
        /// </summary>
        public virtual bool CreateBotOnCompress
        {
            set
            {
                this.createBotOnCompress = value;
            }
        }
        #endregion

        /// <summary>
        /// Used by DICOMDataObjectConverter.ConvertDataObjectsInPlace and  DICOMDataObjectConverter.ConvertSingleDataObjectInPlace.
        /// </summary>
        public virtual UIntKeyDictionary<int> OffsetMapping
        {
            get
            {
                return this.oldOffsetToNewOffsetTable;
            }
        }

        /// <summary>
        /// Set/get whether sequences are written with explicit length.
        /// @param value is "TRUE" or "FALSE"
        /// </summary>
        public virtual string WriteSQExplicitLength
        {
            get
            {
                return this.writeSQExplicitLength;
            }
            set
            {
                this.writeSQExplicitLength = value;
                if (this.writeSQExplicitLength != null)
                {
                    // The flag is static and can only be switched on. One instance set to TRUE
                    // makes every instance write explicit sequence lengths.
                    writeSQExplicitLengthFlag = writeSQExplicitLengthFlag || this.writeSQExplicitLength.ToUpper().Equals("TRUE");
                }
                if (LogEvent.encoding.isOn)
                {
                    DorlelioLogger.LogInfo(LogEvent.encoding, "Value of attribute WriteSQExplicitLength as used for encoding:" + writeSQExplicitLengthFlag);
                }
            }
        }
    }
}
