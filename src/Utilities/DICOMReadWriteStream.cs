using System.Collections;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>Reads a DICOM data object from an input stream and writes every byte read to an output stream.</summary>
    public class DICOMReadWriteStream : DICOMDataObjectInputStream
    {
        /// <summary>The stream to write to.</summary>
        private IByteOutputStream outPutStream;

        /// <summary>
        /// The start position in the input and output stream for data. This is the number of bytes in the file-metainfo
        /// information.
        /// </summary>
        private int outPutStreamOffset;

        /// <summary>Initializes a new instance of the <see cref="DICOMReadWriteStream" /> class on stream.</summary>
        /// <param name="theInputStream">the input stream to read from</param>
        /// <param name="theTransferSyntax"></param>
        /// <param name="theOutputStream">the output stream to write to</param>
        /// <param name="theOutputStreamOffset"></param>
        /// <param name="theDataDictionary"></param>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        public DICOMReadWriteStream(IByteInputStream theInputStream, string theTransferSyntax,
                                    IByteOutputStream theOutputStream, int theOutputStreamOffset,
                                    IDataDictionary theDataDictionary)
            : base(theInputStream, theDataDictionary)
        {
            IDICOMTransferSyntax ts = new DICOMTransferSyntax();
            ts.InitFromUID(theTransferSyntax);
            // Lazy bulk data is switched on, so pixel data is described by the LazyBulkData
            // override below as positions in the output rather than as an in-memory copy.
            SetLazyBulkData = true;
            TransferSyntax = ts;
            this.outPutStream = theOutputStream;
            // This offset is added to every frame position. bytesRead counts only bytes read
            // through this object, so the offset accounts for what precedes them in the output.
            this.outPutStreamOffset = theOutputStreamOffset;
        }


        #region ByteInputStream

        /// <summary>Reads a single char as unsigned byte from the input stream.</summary>
        /// <returns>the read unsigned char</returns>
        /// <exception cref="EndOfFileException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        protected override int Read()
        {
            // Every byte taken from the input is echoed to the output, keeping the output a
            // byte-for-byte copy. Frame positions computed from bytesRead rely on that.
            int result = base.Read();
            outPutStream.WriteByte((byte) result);
            return result;
        }

        /// <summary>Reads a single char as unsigned byte from the input stream.</summary>
        /// <returns>the read unsigned char</returns>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        protected override int ReadNoEOF()
        {
            int result = base.ReadNoEOF();
            // -1 marks the end of input and is not written; casting it would append a 0xFF byte.
            if (result != -1) outPutStream.WriteByte((byte) result);
            return result;
        }

        /// <summary>Reads specified number of bytes into a bytes array from the input stream.</summary>
        /// <param name="numberOfBytes">nr of bytes to read into a byte array</param>
        /// <returns>array of read bytes</returns>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="EndOfFileException">some unrecoverable exception</exception>
        protected override byte[] ReadBytes(int numberOfBytes)
        {
            byte[] result = null;
            // A count of zero or less reads and writes nothing and returns null.
            if (numberOfBytes > 0)
            {
                result = base.ReadBytes(numberOfBytes);
                outPutStream.WriteBytes(numberOfBytes, 0, result);
            }
            return result;
        }

        /// <summary>Reads specified number of bytes into a bytes array from the input stream.</summary>
        /// <remarks>
        /// Result is available in InputStreamReadBytes
        /// <br />
        /// Not part of the public interface declaration. Do not access the returned byte array directly, use WithByteArray instead.
        /// </remarks>
        /// <param name="numberOfBytes">nr of bytes to read into a byte array</param>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="EndOfFileException">some unrecoverable exception</exception>
        protected override void ReadBytesInReusedBuffer(int numberOfBytes)
        {
            base.ReadBytesInReusedBuffer(numberOfBytes);
            // The reused buffer may be larger than the request, so only its first numberOfBytes
            // bytes are copied.
            outPutStream.WriteBytes(numberOfBytes, 0, smallBytesArrayBuffer);
        }

        #endregion

        #region Reading of attributes possibly with streamed value

        /// <summary>Prepares for reading an encapsulated pixel data element. This is an element with Length attribute equal to OBFFFF. In case of a compressed (encapsulated) pixel data element each frame is composed of multiple fragments.</summary>
        /// <param name="length">the expected length of the bulk data. Used for checking only.</param>
        /// <param name="compressed">should be true if the transfer syntax is compressed, i.e. pixeldata is encapsulated. Used for checking only.</param>
        /// <returns>
        /// this input stream reads bulkdata lazily
        /// </returns>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        protected override IBulkData LazyBulkData(int length, bool compressed)
        {
            IBulkData result = null;
            // Without a Number of Frames attribute the data is treated as one frame.
            int nrOfFrames = 1;
            if (activeObject.HasAttribute(DICOMObjectConstants.NumberOfFramesTag))
            {
                nrOfFrames = DAIUtil.GetInt32Value(activeObject, DICOMObjectConstants.NumberOfFramesTag);
            }
            // the pixel data is saved in output stream

            string sopClassUID = DAIUtil.GetStringValue(activeObject, DICOMObjectConstants.SOPClassUIDTag);
            bool isMultiFrameImage = DICOMSOPConstants.IsMultiFrameComposite(sopClassUID);
            ArrayList frames = new ArrayList(nrOfFrames);
            if (!compressed)
            {
                // Native pixel data is laid out frame after frame, so frame i starts i * frameSize
                // bytes past the current position. Example: offset 132, bytesRead 2000 and
                // frameSize 524288 put frame 2 at 132 + 2000 + 1048576 = 1050708. The pixel bytes
                // themselves are not consumed here.
                int frameSize = MultiFrameUtils.GetFrameSize(activeObject);

                for (int i = 0; i < nrOfFrames; i++)
                {
                    IBulkData frameBulkData = new DICOMFileStreamedBulkData();
                    ((IFileMappedBulkData) frameBulkData).Init(null, i * frameSize + outPutStreamOffset + bytesRead,
                                                               frameSize);
                    frames.Add(frameBulkData);
                }
            }
            else
            {
                CheckSourceDestinationOffsetNeedsToBeZero();

                // bulk data is actually not read, only read past it.
                // prepare for per-frame reading more closely in time

                const uint itemTag = 4294893568; //0XFFFEE000
                const uint sequenceDelimiterTag = 4294893789; //0xFFFEE0DD

                bool allFramesRead = false;
                bool initialSkip = true;

                SetDecompressorSpecificValues();

                while (!allFramesRead)
                {
                    int group = ReadUnsignedShort();
                    int element = ReadUnsignedShort();
                    uint tag = GetTag(group, element);

                    if (tag == itemTag)
                    {
                        int frameSize = ReadInt();
                        // An undefined length (0xFFFFFFFF) comes back from ReadInt as -1 and is
                        // rejected, because the end of the fragment could not be located.
                        if (frameSize < 0)
                        {
                            throw new FailException(
                                "Did expect a defined fragment length when reading compressed pixel data");
                        }

                        // The first item is the Basic Offset Table and yields no frame. Whatever
                        // it holds is still copied below.
                        if (initialSkip)
                        {
                            // the first offset table is empty
                            initialSkip = false;
                        }
                        else
                        {
                            // Every later fragment is taken as exactly one frame, positioned at
                            // the current output position.
                            IBulkData frameBulkData = new DICOMFileStreamedBulkData();
                            ((IFileMappedBulkData) frameBulkData).Init(null, outPutStreamOffset + bytesRead, frameSize);
                            frames.Add(frameBulkData);
                        }

                        // skip data stream itself
                        if (frameSize > 0)
                        {
                            // The fragment is copied in chunks no larger than the input read
                            // buffer. It is read straight from inputStream, bypassing the
                            // overridden reads, so the write and the bytesRead update are done
                            // here. Example: a 100000-byte fragment with a 32768-byte buffer is
                            // copied as 3 × 32768 + 1696.
                            int chunkSize = System.Math.Min(frameSize, inputStream.ReadBufferSize);
                            byte[] skipBuffer = ByteArrayCacheLargeEnough.Cache.Alloc(chunkSize);
                            int remaining = frameSize;
                            while (remaining > 0)
                            {
                                int count = System.Math.Min(remaining, chunkSize);
                                inputStream.ReadBytesExact(count, 0, skipBuffer);
                                outPutStream.WriteBytes(count, 0, skipBuffer);
                                bytesRead += count;
                                remaining -= count;
                            }
                            // The buffer came from the shared cache and goes back once the
                            // fragment is copied.
                            ByteArrayCacheLargeEnough.Cache.Free(ref skipBuffer);
                        }

                    }
                    else if (tag == sequenceDelimiterTag) // end-of-sequence
                    {
                        allFramesRead = true;
                        // The sequence delimiter must carry a zero length; anything else aborts.
                        int eofInt = ReadInt();
                        if (eofInt != 0)
                        {
                            throw new FailException(
                                "Did expect zero-length for SEQUENCE_DELIMITER_TAG when reading compressed pixel data");
                        }
                    }
                    else
                    {
                        // Any other tag inside encapsulated pixel data aborts the read.
                        throw new FailException(
                            "Did expect ITEM_TAG or SEQUENCE_DELIMITER_TAG when reading compressed pixel data");
                    }
                }
            }

            // A multi-frame SOP class always gets a vector, even with one frame. Otherwise a
            // vector is made only when there is more than one frame.
            if (isMultiFrameImage || frames.Count > 1)
            {
                IBulkDataVectorStream vector = (IBulkDataVectorStream)
                    Broker.CreateInstance("IBulkDataVectorStream", "DEFAULT");
                vector.Init(frames, false);
                result = vector;
            }
            else
            {
                result = (IBulkData) frames[0];
            }

            // Whatever follows the pixel data is copied unchanged, so the output ends as a full
            // copy of the input.
            if (!inputStream.EndOfStream)
            {
                // webeta & defect reading.
                // probably some of the webeta or defect reading paths
                // did skip sometimes.

                WriteRemainingBytes();
            }
            return result;
        }


        /// <summary>Reads and createsBulkData.</summary>
        /// <param name="tag">the tag of the attribute being read</param>
        /// <param name="length">the length of the attribute being read</param>
        /// <param name="mustSwap">when true data is swapped uppon reading</param>
        /// <param name="dicomRepresentation"></param>
        /// <returns>the lazy bulkdata access class</returns>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        /// <exception cref="FailException">some unrecoverable exception</exception>
        protected override IBulkData ReadBulkData(uint tag, int length, bool mustSwap, int dicomRepresentation)
        {
            // Non-pixel bulk data is kept in memory. It is read straight from inputStream, so the
            // copy to the output and the bytesRead update are done here.
            IBulkData result = new DICOMBulkData();

            ((IBulkDataMemory) result).Init(length);

            byte[] bytes = ((IBulkDataMemory) result).BulkDataByReference;
            int nrOfBytesRead = inputStream.ReadBytesExact(length, 0, bytes);

            outPutStream.WriteBytes(nrOfBytesRead, 0, bytes);

            bytesRead += nrOfBytesRead;
            return result;
        }
        #endregion

        /// <summary>
        /// Copies all remaining bytes of the input stream to the output stream.
        /// </summary>
        /// <exception cref="FailException">failed to read bytes belonging to element</exception>
        /// <exception cref="FailException">failed to skip bytes</exception>
        private void WriteRemainingBytes()
        {
            // The last chunk goes out through WriteFinalBytes, and the input is then closed if it
            // supports IIOControl. With no output stream the rest is still consumed and counted.
            int workSize = inputStream.ReadBufferSize;
            byte[] workArray = ByteArrayCacheLargeEnough.Cache.Alloc(workSize);
            while (!inputStream.EndOfStream)
            {
                int n = inputStream.ReadBytesAvailable(workSize, 0, workArray);
                bytesRead += n;

                if (outPutStream != null)
                {
                    if (inputStream.EndOfStream)
                    {
                        outPutStream.WriteFinalBytes(n, 0, workArray);
                        if (inputStream is IIOControl)
                        {
                            (inputStream as IIOControl).Close();
                        }
                    }
                    else
                    {
                        outPutStream.WriteBytes(n, 0, workArray);
                    }
                }
            }

            // The work buffer belongs to the shared cache and must be returned.
            ByteArrayCacheLargeEnough.Cache.Free(ref workArray);
        }
    }
}
