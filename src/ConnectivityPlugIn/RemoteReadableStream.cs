/*
 * Provides a read-only, seekable Stream over a file on a remote server, fetching fixed-size chunks
 * into readBuffer. The chunks can be gzip-compressed on the wire. The current position is
 * bufferBeginning plus readOffset. Sequential reads pull the next chunk through ReadFromStream; a
 * seek outside the loaded chunk reloads the chunk-aligned block through ReadFromStreamAtOffset.
 * The file length arrives by ref with every fetch, so asking for Length before any read fetches a
 * chunk first. Close tells the server to release the file.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    public class RemoteReadableStream : Stream
    {
        private IRemoteDataAccess remoteDataAccess;
        private string fileName;
        private long length;
        /// <summary>
        /// Set by the first fetch or by the preloading constructor, because the server reports the
        /// length together with the data.
        /// </summary>
        private bool lengthInitialized;
        /// <summary>
        /// Set when a fetch returns fewer than readBufferSize bytes, which marks the last chunk.
        /// </summary>
        private bool endOfStream;
        private long readBufferSize;
        /// <summary>
        /// Offset into readBuffer, not into the file.
        /// </summary>
        private long readOffset;
        /// <summary>
        /// Number of valid bytes in readBuffer. After the stream reaches its end it holds the
        /// absolute end position instead.
        /// </summary>
        private long nReadFromStream;
        private byte[] readBuffer;
        private byte[] zipBuffer;
        /// <summary>
        /// File offset of readBuffer[0].
        /// </summary>
        private long bufferBeginning;
        /// <summary>
        /// True when the last fetch allocated readBuffer. ReadThroughBuffer then leaves
        /// bufferBeginning where it is, because the first chunk starts there.
        /// </summary>
        private bool firstReadDone;
        private bool useZipCompression;
        private string homeDir;
        private byte[] singleByteArray;


        /// <summary>
        /// Sends no request; the first Read, Seek or Length call fetches data.
        /// </summary>
        public RemoteReadableStream(IRemoteDataAccess inRemoteDataAccess, String inFileName, int inChunkSize, bool useZipCompression, string inHomeDir)
        {
            remoteDataAccess = inRemoteDataAccess;
            fileName = inFileName;
            singleByteArray = new byte[1];
            readBufferSize = inChunkSize;
            this.useZipCompression = useZipCompression;
            homeDir = inHomeDir;
        }

        /// <summary>
        /// Wraps a first chunk the caller already has. Example: chunk 16384 and countRead 5000 set
        /// endOfStream at once, because the whole file fits in this one chunk. With compression on,
        /// countRead is first replaced by the decompressed size.
        /// </summary>
        public RemoteReadableStream(IRemoteDataAccess inRemoteDataAccess, String inFileName, int inChunkSize, bool useZipCompression, byte[] readBytes, int countRead, long fileLength, string inHomeDir)
        {

            remoteDataAccess = inRemoteDataAccess;
            fileName = inFileName;
            singleByteArray = new byte[1];

            length = fileLength;
            lengthInitialized = true;
            homeDir = inHomeDir;

            readBufferSize = inChunkSize;
            this.useZipCompression = useZipCompression;
            if (useZipCompression)
            {
                zipBuffer = readBytes;
                countRead = (int)Decompress(countRead);
            }
            else
            {
                readBuffer = readBytes;
            }
            nReadFromStream = countRead;
            endOfStream = (countRead < readBufferSize) || (countRead <= 0);
            firstReadDone = true;
        }

        public override long Length
        {
            get
            {
                // Fetching here loads a chunk and replaces nReadFromStream, as a sequential read
                // would.
                if (!lengthInitialized)
                {
                    nReadFromStream = ReadFromStream();
                }
                return length;
            }
        }

        public override long Position
        {
            get
            {
                return (bufferBeginning + readOffset);
            }
            set
            {
                // A value greater than Length is ignored and the position stays where it was.
                if( value <= this.Length)
                    this.Seek(value, SeekOrigin.Begin);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long nBytesRead = -1;

            /*  Buffer size is insufficient*/
            if ((count + offset) > buffer.Length)
            {
                throw new IOException("Buffer size is insufficient");
            }

            nBytesRead = ReadThroughBuffer(buffer, offset, count);
            return (int)nBytesRead;
        }

        public override int ReadByte()
        {
            long nBytesRead = -1;

            nBytesRead = ReadThroughBuffer(singleByteArray, 0, 1);

            // Any count other than 1 means the end of the stream, so -1 is returned.
            if( nBytesRead == 1)
                return singleByteArray[0];
            else
                return -1;

        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start Seeking: " + fileName + " Offset: " + offset);

            // The relative offset is turned into an absolute one. SeekOrigin.End may fetch a chunk
            // through Length.
            if (origin == SeekOrigin.Current)
            {
                offset += bufferBeginning + readOffset;
            }
            else if (origin == SeekOrigin.End)
            {
                offset += this.Length;
            }
            if (offset < 0)
            {
                throw new IOException("Seeking before beginning");
            }

            // Seeking to the current position sends no request.
            if (offset != bufferBeginning + readOffset)
            {

                Log.LogDebug(LogEvent.remoteAccessPlugin, "Seeking to " + offset);

                // Seeking to exactly Length is allowed, and a later Read then returns 0.
                if (offset > this.Length)
                {
                    throw new IOException("Seeking beyond length");
                }

                // A target inside the window that starts at bufferBeginning and spans
                // readBufferSize bytes only moves readOffset.
                if (readBuffer != null && offset >= bufferBeginning && offset < bufferBeginning + readBufferSize)
                {
                    this.readOffset = offset - bufferBeginning;
                }
                else
                {
                    // Aligns the target to a chunk start. Example: with size 16384, offset 40000
                    // gives bufferBeginning 32768 and readOffset 7232.
                    bufferBeginning = offset / readBufferSize * readBufferSize;
                    nReadFromStream = ReadFromStreamAtOffset(bufferBeginning);
                    this.readOffset = offset - bufferBeginning;
                }
            }

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End Seeking: " + fileName + " Offset: " + offset);
            return offset;
        }

        public override void Close()
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start Close: " + fileName);
            try
            {
                // Stream.Dispose calls Close, so a using block also reaches this call. A failure
                // is logged with an anonymized message and rethrown.
                remoteDataAccess.Close(fileName);
            }
            catch (Exception e)
            {
                String anoymizeMessage = "Error occured while closing the stream:" + fileName;
                Log.LogFailed(LogEvent.remoteAccessPlugin, PatientAnonymization.AnonymizePatientInfoForDeployment(anoymizeMessage), e);
                throw;
            }
            Log.LogDebug(LogEvent.remoteAccessPlugin, "End Close: " + fileName);

        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches the next sequential chunk. No file offset is passed, so the remote side decides
        /// which chunk comes back.
        /// </summary>
        private long ReadFromStream()
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start ReadFromStream: " + fileName + " ReadBufferSize: " + readBufferSize);
            long bytesRead = -1;

            if (readBuffer == null)
            {
                readBuffer = new byte[readBufferSize];
                firstReadDone = true;
            }
            else
            {
                firstReadDone = false;
            }
            // When the buffer was fully used (readOffset equals readBufferSize), reading starts
            // again from the beginning of the new chunk.
            if (readOffset >= readBufferSize)
            {
                readOffset -= readBufferSize;
            }

            if (useZipCompression)
            {
                // The compressed chunk is received into a buffer of readBufferSize bytes, and
                // Decompress then fills readBuffer from it.
                zipBuffer = new byte[readBufferSize];
                long count = remoteDataAccess.ReadBytes(fileName, ref zipBuffer, 0, (int)readBufferSize, useZipCompression, ref length, homeDir);
                bytesRead = Decompress(count);
            }
            else
            {
                bytesRead = remoteDataAccess.ReadBytes(fileName, ref readBuffer, 0, (int)readBufferSize, useZipCompression, ref length, homeDir);
            }
            lengthInitialized = true;
            // A short chunk marks the end. Example: size 16384 with 3000 bytes returned.
            if ((bytesRead < readBufferSize) || (bytesRead <= 0))
            {
                endOfStream = true;
            }
            else
            {
                endOfStream = false;
            }

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End ReadFromStream: " + fileName + " nReadFromStream: " + bytesRead + " StreamLength: " + length);
            return bytesRead;
        }

        /// <summary>
        /// Loads the chunk that starts at streamOffset. Seek calls it with a chunk-aligned offset
        /// and then sets readOffset itself.
        /// </summary>
        private long ReadFromStreamAtOffset(long streamOffset)
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start ReadFromStream: " + fileName + " StreamPosition: " + streamOffset + " ReadBufferSize: " + readBufferSize);
            long bytesRead = -1;

            if (readBuffer == null)
            {
                readBuffer = new byte[readBufferSize];
                firstReadDone = true;
            }
            else
            {
                firstReadDone = false;
            }
            if (readOffset >= readBufferSize)
            {
                readOffset -= readBufferSize;
            }

            if (useZipCompression)
            {
                zipBuffer = new byte[readBufferSize];
                long count = remoteDataAccess.ReadBytesFromOffset(fileName, ref zipBuffer, (int)readBufferSize, useZipCompression, streamOffset, ref length, homeDir);
                bytesRead = Decompress(count);
            }
            else
            {
                bytesRead = remoteDataAccess.ReadBytesFromOffset(fileName, ref readBuffer, (int)readBufferSize, useZipCompression, streamOffset, ref length, homeDir);
            }

            lengthInitialized = true;
            if ((bytesRead < readBufferSize) || (bytesRead <= 0))
            {
                endOfStream = true;
            }
            else
            {
                endOfStream = false;
            }

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End ReadFromStream: " + fileName + " nReadFromStream: " + bytesRead + " StreamLength: " + length);
            return bytesRead;
        }

        /// <summary>
        /// Returns the number of decompressed bytes, which replaces the compressed count as the
        /// fill level of readBuffer.
        /// </summary>
        long Decompress(long compressedSize)
        {
            Log.LogDebug(LogEvent.remoteAccessPlugin, "Start Decompress: " + fileName + " CompressedSize: " + compressedSize);
            // Assumes the compressed chunk fits in readBufferSize bytes; anything beyond
            // readBufferSize decompressed bytes is not read.
            MemoryStream memStream = new MemoryStream(zipBuffer, 0, (int)compressedSize);
            System.IO.Compression.GZipStream decompressFilter = new System.IO.Compression.GZipStream(memStream, System.IO.Compression.CompressionMode.Decompress);

            if (readBuffer == null)
            {
                readBuffer = new byte[readBufferSize];
            }

            long decompressedSize = 0;
            int piece;
            // GZipStream.Read may return fewer bytes than asked for, so the loop repeats until the
            // buffer is full or the data ends.
            while (decompressedSize < readBufferSize &&
                   (piece = decompressFilter.Read(readBuffer, (int)decompressedSize, (int)(readBufferSize - decompressedSize))) > 0)
            {
                decompressedSize += piece;
            }
            decompressFilter.Close();

            Log.LogDebug(LogEvent.remoteAccessPlugin, "End Decompress: " + fileName + " DecompressedSize: " + decompressedSize);
            return decompressedSize;
        }

        /// <summary>
        /// Copies up to count bytes across chunk borders and returns how many were copied. Example
        /// with 4-byte chunks and a 6-byte file, reading 10: it copies 4 bytes, then fetches 2 more
        /// and sets bufferBeginning to 4 and readOffset to 0. It copies those 2, finds the end, and
        /// stores position 6 before returning 6.
        /// </summary>
        long ReadThroughBuffer(byte[] buffer, int offset, int count)
        {
            long tReadCount = (long)0;
            long readCount = (long)0;

            while (count > 0)
            {
                if (readBuffer == null || (readOffset == readBufferSize))
                {
                    if (endOfStream == false)
                    {
                        nReadFromStream = ReadFromStream();
                        // bufferBeginning advances by one chunk only when an existing buffer was
                        // refilled, not when the first fetch allocated it.
                        if (!firstReadDone)
                        {
                            if (nReadFromStream >= 0)
                            {
                                bufferBeginning += readBufferSize;
                            }
                        }
                    }
                }
                // At the end of the stream the buffer is released and the position stays at the
                // end of the file; a later seek loads the chunk it lands in.
                if (endOfStream && (readOffset == nReadFromStream))
                {
                    // reset state for reuse of stream
                    readBuffer = null;
                    // The absolute end position moves into readOffset, with bufferBeginning set to
                    // 0. Position therefore stays correct, and later reads return 0 at once.
                    readOffset += bufferBeginning;
                    nReadFromStream = readOffset;
                    bufferBeginning = 0;
                    break;
                }
                // Caps the copy at the bytes left in the current chunk; the next pass through the
                // loop fetches more.
                if ((readOffset + count) > nReadFromStream)
                {
                    /* Bytes required is greater than remaining bytes content in buffer*/
                    readCount = nReadFromStream - readOffset;
                }
                else
                {
                    readCount = count;
                }

                Buffer.BlockCopy(readBuffer, (int)readOffset, buffer, offset, (int)readCount);
                tReadCount += readCount;
                readOffset += readCount;
                count -= (int)readCount;
                offset += (int)readCount;
            }
            return tReadCount;
        }
    }
}
