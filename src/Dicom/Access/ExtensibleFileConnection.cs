namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access 
{
    using System;
    using System.Collections.Generic;

    using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

    using System.IO;

    /// <summary>
    /// Interface to extensible repository.
    /// Open file, read or write bytes then close file.
    /// </summary>
    public class ExtensibleFileConnection : IByteOutputStream, IRandomAccessByteInputStream, IDICOMExtensible, IDeactivate 
    {
        private static Wall myWall = Wall.RootGetWall("ExtFileConnection");
        /// <summary>
        /// A size of 0 or less turns rechunking off; see DecideOnRechunk.
        /// </summary>
        private static int maxReadChunkSize = Wall.GetInt(myWall, "maxReadChunkSize", 32 * 1024);

        private bool streamDeactivated;

        private System.IO.Stream stream;
        private bool writeMode;
        private bool endOfStream = false;
        private string fileName;

        private bool doRechunking;
        private int bytesRead;

        private IDICOMFileAccess accessPlugin;
        private IDICOMFileStore storePlugin;

        private System.IO.Stream RemoteStream 
        {
            get 
            {
                // After Close or Deactivate the stream is opened again through the access plugin
                // and moved to the last tracked offset, so reading goes on where it stopped. This
                // needs a seekable stream and only works in read mode, because OpenNow opens
                // nothing when writing.
                if (null == stream || streamDeactivated) 
                {
                    Log.LogDebug(LogEvent.extFileConnection, "Stream is Deactivated , re-Activating , FileName:" + fileName);
                    this.OpenNow();
                    // if a stream is used we are assuming that the stream is seekable , this is the cleanest way to put this change.
                    // (to avoid breaking any other thing as we cant test all operations on a non seekable stream. as this is only used for URL streaming.)
                    this.stream.Position = this.streamOffset;
                    this.streamDeactivated = false;
                    // Close set endOfStream; it is cleared here so that a seek back after the end
                    // can be read again.
                    this.endOfStream = false;
                }
                return this.stream;
           }
        }

        /// <summary>
        /// Init for reading
        /// </summary>
        /// <param name="filePath">Path to repository file</param>
        public void InitForRead(string filePath) 
        {
            fileName = filePath;
            DecideOnRechunk();
            try 
            {
                OpenForRead();
            } 
            catch (Exception fileException) 
            {
                // Every opening failure, a FailException included, is turned into a
                // FileNotFoundException that keeps the original as the inner exception.
                throw new FileNotFoundException(fileException.Message, fileException);
            }
        }

        /// <summary>
        /// Init for reading based on a reusable stream. 
        /// </summary>
        /// <param name="filePath">Path to repository file, will be used to figure out the correct decompression to use.</param>
        /// <param name="reusableStream">A reusable stream that contains the exact data (minimal the relevant parts of it) for the given file path</param>
        public void InitForRead(string filePath, Stream reusableStream)
        {
            fileName = filePath;
            // Rechunking depends on writeMode, which is fixed in the constructor, so it is correct
            // before the stream is attached.
            DecideOnRechunk();
            try
            {
                stream = reusableStream;
                if (stream == null)
                {
                    const string message = "Error occured while creating readable stream on the server";
                    Log.LogFailed(LogEvent.unknown, message);
                    throw new FailException(message);
                }
                // A reused stream is taken to be at its start: the offset becomes 0 without its
                // Position being read.
                streamOffset = 0;
                length = stream.Length;
                endOfStream = false;
            }
            catch (Exception fileException)
            {
                throw new FileNotFoundException(fileException.Message, fileException);
            }
        }

        /// <summary>
        /// Init for writing
        /// </summary>
        /// <param name="filePath">Path to repository file</param>
        /// <param name="fileInfo">Data object with all fileInfo keys, may be empty data object</param>
        public void InitForWrite(string filePath, IDictionary<int, string> fileInfo) 
        {
            fileName = filePath;
            try 
            {
                OpenForWrite(fileInfo);
            } 
            catch (Exception fileException) 
            {
                throw new FileNotFoundException(fileException.Message, fileException);
            }
        }

        // used to track length of file as bytes are written
        private long length = -1;

        // used to track backwards in time position of a file
        private long markedPosition = -1;

        // used to track position in a file
        private long streamOffset = -1;

        /// <summary>
        /// Construct file connection for writing
        /// </summary>
        /// <param name="storePlugin">Store plugin to store the file</param>
        public ExtensibleFileConnection(IDICOMFileStore storePlugin) 
        {
            writeMode = true;
            // A writer never gets an access plugin, so RemoteStream cannot reopen for a writer.
            this.storePlugin = storePlugin;
        }

        /// <summary>
        /// Construct file connection for reading
        /// </summary>
        /// <param name="accessPlugin">Access plugin to access the file</param>
        public ExtensibleFileConnection(IDICOMFileAccess accessPlugin) 
        {
            writeMode = false;
            this.accessPlugin = accessPlugin;
        }

        /// <summary>
        /// Read next byte, return -1 if EOF.
        /// If this is the last byte, we close the underlying socket to avoid meaningless communication
        /// </summary>
        /// <returns>Byte or -1</returns>
        public virtual int ReadByte() 
        {
            Stream stream = this.RemoteStream;
            int b;
            if (!(this.endOfStream)) 
            {
                b = stream.ReadByte();
                if (b == -1) 
                {
                    // Close also sets endOfStream. The offset still counts up on EOF, which goes
                    // one past the data.
                    this.endOfStream = true;
                    this.Close();
                } 
                else 
                {
                    this.bytesRead ++;
                    Log.LogDebug(LogEvent.unknown, "Bytes read from file : " + this.fileName + " :" + this.bytesRead + " bytes");
                }
                this.streamOffset ++;
                // Reaching the known length closes the stream straight away. A later seek back
                // reopens it through RemoteStream.
                if (this.streamOffset >= this.length) 
                {
                    this.Close();
                }
            } 
            else 
            {
                b = -1;
            }
            return b;
        }

        /// <summary>
        /// Read as many bytes as possible up to count into buffer starting with offset.
        /// Returns number of bytes read, which is equal to or less than count
        /// returns -1 if EOF (you are at the end even for reading 0 bytes)
        ///
        /// If EOF (so returns -1)
        /// we close the underlying socket to avoid meaningless communication
        ///
        /// If this is the last byte, we close the underlying socket to avoid meaningless communication
        /// ie if countRead are exactly remaining bytes
        ///
        /// </summary>
        /// <param name="count">Desired read count</param>
        /// <param name="offset">Initial buffer offset to store read bytes</param>
        /// <param name="buffer">Buffer to place read data</param>
        /// <returns>The number of bytes read</returns>
        public virtual int ReadBytesAvailable(int count, int offset, byte[] buffer) 
        {
            Stream stream = this.RemoteStream;
            int  countRead = 0;
            if (!(this.endOfStream)) 
            {
                // Not chunked, unlike ReadBytesExact. If this read returns 0, Close sets
                // endOfStream, so the next call returns 0.
                countRead = stream.Read(buffer, offset, count);
                if (countRead <= 0) 
                {
                    this.Close();
                }
            }
            this.streamOffset += countRead;
            if (this.streamOffset >= this.length) 
            {
                this.Close();
            }
            this.bytesRead += countRead;
            Log.LogDebug(LogEvent.unknown, "Bytes read from file : " + this.fileName + " :" + this.bytesRead + " bytes");
            return countRead;
        }

        /// <summary>
        /// Read exactly count bytes or read until end of input stream
        ///
        /// If this is the last byte, we close the underlying socket to avoid meaningless communication
        /// ie if countRead are exactly remaining bytes
        /// </summary>
        /// <param name="count">Desired read count</param>
        /// <param name="offset">Initial buffer offset</param>
        /// <param name="buffer">Buffer to place read data</param>
        /// <returns>The number of bytes read</returns>
        public virtual int ReadBytesExact(int count, int offset, byte[] buffer) 
        {
            Stream stream = this.RemoteStream;
            int  countLeft = count;
            while (countLeft > 0 && !(this.endOfStream)) 
            {
                int thisCount = countLeft;
                // Caps each read at maxReadChunkSize; for example 100000 bytes with 32768-byte
                // chunks takes four reads of 32768, 32768, 32768 and 1696.
                if (this.doRechunking && thisCount > maxReadChunkSize) 
                {
                    thisCount = maxReadChunkSize;
                }
                // The target index moves on by the bytes already read: count - countLeft.
                var countRead = stream.Read(buffer, offset + (count-countLeft), thisCount);

                // lets assume 1000 in countLeft and 1000 read, 
                // first read will result in 1000 read, and 0 left, so exit loop, just before next test
                // lets assume 1000 in countLeft and 500 read,
                // first read will result in 500 read, and 500 left, so do second read, tests again for end of loop
                // lets assume 1000 in countLeft and 600, 400 read,
                // first read will result in 600 read, and 400 left, so do second read, tests again for end of loop

                // lets assume 1000 in countLeft and 1000 read, but chunking on so break up into several reads.
                // first read (1000-32K) read will result in 32K read, and X left, so do second read, tests again for end of loop
                // and so on

                // but at some point, there may be a EOF of input data stream.

                if (countRead <= 0) 
                {
                    this.endOfStream = true;
                    this.Close();
                } 
                else 
                {
                    countLeft -= countRead;
                }
            }
            // Only bytes actually read are counted, so a short read at EOF leaves streamOffset at
            // the real end.
            this.streamOffset += (count - countLeft);
            if (this.streamOffset >= this.length) 
            {
                this.Close();
            }
            this.bytesRead += (count - countLeft);
            Log.LogDebug(LogEvent.unknown, "Bytes read from file : " + this.fileName + " :" + this.bytesRead + " bytes");

            return (count - countLeft);
        }

        /// <summary>
        /// Is there more data available?
        /// Returns false if there are definitely more bytes available
        /// Returns true if there are *NO* bytes available or we are at the EOF
        /// </summary>
        /// <returns>Boolean</returns>
        /// <summary>The plug-in's stream is read in chunks of the default file read buffer size.</summary>
        public virtual int ReadBufferSize
        {
            get
            {
                return 32 * 1024;
            }
        }

        public virtual bool EndOfStream 
        {
            get 
            {
                return endOfStream;
            }
        }

        /// <summary>
        /// Write byte
        /// </summary>
        /// <param name="b">Byte</param>
        public virtual void WriteByte(byte b) 
        {
            // Write calls use the field directly: after Close it is null and the call throws.
            this.stream.WriteByte(b);
        }

        /// <summary>
        /// Write bytes
        /// If this is the last byte, we close the underlying socket to avoid meaningless communication
        /// when reading back this stream
        /// </summary>
        /// <param name="length">Length to write</param>
        /// <param name="offset">Offset into byteData to start writing from</param>
        /// <param name="byteData">Buffer to write from</param>
        public virtual void WriteBytes(int length, int offset, byte[] byteData) 
        {
            if (length > 0) 
            {
                this.stream.Write(byteData, offset, length);
            }
        }

        /// <summary>
        /// Write final byte to stream then close the stream
        /// </summary>
        /// <param name="b">Byte to write</param>
        public virtual void WriteFinalByte(byte b) 
        {
            this.WriteByte(b);
            try 
            {
                this.stream.Flush();
            } 
            finally 
            {
                // Close runs even if Flush throws, so FinalizeStream in CloseStream is still
                // reached.
                this.Close();
            }
        }

        /// <summary>
        /// Write final bytes to stream then close the stream
        /// </summary>
        /// <param name="length">Length to write</param>
        /// <param name="offset">Offset into byteData to start writing from</param>
        /// <param name="byteData">Buffer to write from</param>
        public virtual void WriteFinalBytes(int length, int offset, byte[] byteData) 
        {
            this.WriteBytes(length, offset, byteData);
            try 
            {
                this.stream.Flush();
            } 
            finally 
            {
                this.Close();
            }
        }

        /// <summary>
        /// Close the extensible repository and the underlying socket
        /// </summary>
        public virtual void Close() 
        {
            if (this.stream != null) 
            {
                this.CloseStream();
                this.streamDeactivated = true;
            }
            this.endOfStream = true;
        }

        /// <summary>
        /// Forces any buffered bytes to be written out to the underlying output stream.
        /// </summary>
        public virtual void Flush() 
        {
            if (this.stream != null) 
            {
                this.stream.Flush();
            }
        }

        /// <summary>
        /// Close open stream
        /// </summary>
        private void CloseStream() 
        {
            if (null != this.stream) 
            {
                try 
                {
                    if (this.writeMode) 
                    {
                        // A failed flush is ignored so that the stream is still closed and
                        // finalized.
                        this.stream.Flush();
                    }
                } 
                catch (Exception) 
                {
                    // Noop
                } 
                finally 
                {
                    this.stream.Close();
                    this.stream = null;
                    if (this.writeMode) 
                    {
                        // For writes the store plugin may give back a different name, which
                        // replaces fileName for later reads of FileName.
                        this.fileName = this.storePlugin.FinalizeStream(this.fileName);
                    }
                }
            }
        }

        private void DecideOnRechunk() 
        {
            // Rechunking is used only for reading, and only when the configured chunk size is
            // positive.
            doRechunking = !writeMode && maxReadChunkSize > 0;
        }

        /// <summary>
        /// Open the file for reading
        /// </summary>
        private void OpenForRead() 
        {
            this.stream = this.accessPlugin.GetReadableStream(this.fileName);
            if (this.stream == null) 
            {
                const string message = "Error occured while creating readable stream on the server";
                Log.LogFailed(LogEvent.unknown, message);
                throw new FailException(message);
            }
            this.streamOffset = 0;
            this.length = this.stream.Length;
            this.endOfStream = false;
        }

        /// <summary>
        /// Open the file for writing
        /// </summary>
        /// <param name="fileInfo">Fileinfo object</param>
        private void OpenForWrite(IDictionary<int, string> fileInfo) 
        {
            // The store plugin chooses the file name through the out parameter.
            this.stream = this.storePlugin.GetWritableStream(fileInfo, out this.fileName);
            if (this.stream == null) 
            {
                const string message = "Error occured while creating writeable Stream on the server";
                Log.LogFailed(LogEvent.unknown, message);
                throw new FailException(message);
            }
        }

        /// <summary>
        /// Open the file now based on read or write
        /// </summary>
        private void OpenNow() 
        {
            if (!(this.writeMode)) 
            {
                this.stream = this.accessPlugin.GetReadableStream(this.fileName);
                if (this.stream == null) 
                {
                    const string message = "Error occured while creating readable stream on the server";
                    Log.LogFailed(LogEvent.unknown, message);
                    throw new FailException(message);
                }
            }
        }

        /// <summary>
        /// Get the repository file name, may be truncated or represent proxy
        /// </summary>
        /// <returns>The file name</returns>
        public string FileName 
        {
            get 
            {
                return this.fileName;
            }
        }

        /// <summary>
        /// Is this extensible repo, always true!
        /// </summary>
        /// <returns>True</returns>
        public bool IsExtensibleRep 
        {
            get {
                return true;
            }
        }

        /// <summary>
        /// Get the file size for reading or monotonically increasing length for writing
        /// </summary>
        /// <returns>The length of file to use in RandomAccessByteInputStream methods</returns>
        public long Length 
        {
            get {
                // If the length is unknown (less than or equal to 0), it is read from the stream,
                // which may reopen it. On failure the error is logged and the old value is
                // returned.
                if (this.length <= 0) 
                {
                    try 
                    {
                        this.length = this.RemoteStream.Length;
                    } 
                    catch (Exception osException) 
                    {
                        var insecureMessage = "Error while reading the length. Message :" + PatientAnonymization.AnonymizePatientInfoForDeployment(osException.Message);
                        Log.LogFailed(LogEvent.mediaAccess, insecureMessage, osException);
                    }
                } 
                return this.length;
            }
        }

        /// <summary>
        /// Get/Set the current file offset
        /// </summary>
        /// <returns>The offset to use in RandomAccessByteInputStream methods (next byte to be read)</returns>
        public long Offset 
        {
            get 
            {
                // An offset that was never set (-1, as for a writer) is reported as the length.
                if (this.streamOffset < 0) 
                {
                    this.streamOffset = this.Length;
                }
                return this.streamOffset;
            }
            set
            {
                if (value == this.streamOffset) 
                {
                    return;
                }
                // Compared with the length field, not the Length property. If the length is still
                // -1, every positive seek throws.
                if (value > this.length) 
                {
                    string message;
                    message = "Seeking beyond length:" + value + " > " + this.length;
                    this.Close();
                    throw new IOException(message);
                }
                // RemoteStream reopens a closed stream before the new Position is set.
                this.RemoteStream.Position = value;
                this.streamOffset = value;

                if (this.streamOffset >= this.length) 
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Mark current position in file - maxRemember is ignored as all data is always remembered
        /// </summary>
        /// <param name="maxRemember">Ignored</param>
        public virtual void Mark(int maxRemember) 
        {
            this.markedPosition = this.streamOffset;
        }

        /// <summary>
        /// Reset file position to earlier marked position
        /// </summary>
        public virtual void Reset() 
        {
            // If Mark was never called, markedPosition is -1, which goes on to set Position to -1
            // on the stream.
            this.Offset = this.markedPosition;
        }

        /// <summary>
        /// Deactivate
        /// </summary>
        public void Deactivate() 
        {
            // Unlike Close this does not finalize a written file or set endOfStream, so the next
            // read reopens the stream at the same offset.
            if (this.stream != null && !this.streamDeactivated) 
            {
                this.stream.Close();
                this.streamDeactivated = true;
                this.stream = null;
            }
        }
    }
}
