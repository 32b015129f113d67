/*
 * Buffers written bytes in memory and sends them to a remote data store under one file name, in
 * requests no larger than the chunk size. Small writes collect in the MemoryStream until it holds
 * more than writeChunkSize bytes, and the next write flushes it before adding its own data. A
 * write larger than the chunk size first flushes what is buffered, then goes straight to the
 * store. Close or Dispose flush the rest and set the buffer to null.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    public class RemoteWritableStream : Stream
    {
        private MemoryStream memStream = new MemoryStream();
        private IRemoteDataStore remoteDataStore;
        private string fileName;
        /// <summary>
        /// Both the largest size of one store request and the buffering threshold. The buffer can
        /// pass it: with 100 here and 90 buffered, a 60-byte write is buffered to 150 and goes out
        /// as 100 + 50 on the next write.
        /// </summary>
        private int writeChunkSize;

        /// <summary>
        /// Seeking before truncating leaves position 0 on the empty buffer, so later writes start
        /// at its front.
        /// </summary>
        private void ClearStream()
        {
            memStream.Seek(0, SeekOrigin.Begin);
            memStream.SetLength(0);
        }

        public RemoteWritableStream(IRemoteDataStore inRemoteDataStore, string inFileName, int inWriteChunkSize)
        {
            remoteDataStore = inRemoteDataStore;
            fileName = inFileName;
            writeChunkSize = inWriteChunkSize;
        }
        /// <summary>
        /// True only when strictly more than writeChunkSize bytes are held; exactly writeChunkSize
        /// does not yet trigger a flush.
        /// </summary>
        public bool IsBufferFull
        {
            get
            {
                if (memStream.Length > writeChunkSize)
                    return true;
                else return false;
            }
        }
        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return true; } }

        public override bool CanWrite { get { return true; } }

        public override long Length { get { return memStream.Length; } }

        public override long Position { get { return memStream.Position; } set { memStream.Position = value; } }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Flushing before a direct large write keeps the buffered bytes ahead of it in the
            // remote file.
            if(IsBufferFull || count > writeChunkSize)
                Flush();
            if (count > writeChunkSize)
            {
                WriteBytesToFile(buffer, offset, count);
                return;
            }             
            if (count > 0)            
                memStream.Write(buffer, offset, count);                           
        }

        public override void WriteByte(byte value)
        {
            if(IsBufferFull)
                Flush();
            memStream.WriteByte(value);
        }

        //Flush all bytes in memStream to Server
        public override void Flush()
        {
            int countOfBytesToBeWritten = (int)Length;            
            if (countOfBytesToBeWritten > 0)
            {
                int offset = 0;
                byte[] bytesToBeWritten = new byte[Length];
                // Read rewinds to offset 0, so the whole buffer is copied whatever Position is;
                // ClearStream then empties it once the store has taken every byte.
                Read(bytesToBeWritten, offset, countOfBytesToBeWritten);                
                WriteBytesToFile(bytesToBeWritten, offset, countOfBytesToBeWritten);
                ClearStream();
            }
        }

        //Writes bytes from buffer to Server. Server returns actual number of bytes written. Resends the remaining bytes to server until
        //complete buffer/count is written.
        private void WriteBytesToFile(byte[] buffer, int offset, int count)
        {            
            if (buffer.Length >= (offset + count))
            {
                int remainingBytes = count;
                int bytesWritten = 0;
                int currentOffset = offset;

                while (remainingBytes > 0) //loop till all incoming bytes are written to server
                {
                    // Each request carries at most writeChunkSize bytes: with 1000 and a count of
                    // 2500, the requests are 1000, 1000 and 500 when the store accepts each in
                    // full.
                    int byteChunkForWrite = writeChunkSize; //initially assigning it to FileChunkSize
                    if (remainingBytes < writeChunkSize)
                        byteChunkForWrite = remainingBytes;                    

                    bytesWritten = remoteDataStore.WriteBytesToFile(fileName, buffer, currentOffset, byteChunkForWrite);                    
                    // A return of 0 or less means the store took nothing, so the write fails
                    // instead of looping without progress.
                    if (bytesWritten > 0)
                    {
                        // A partial write advances only past the accepted bytes, so the next
                        // request resends the rest from there.
                        currentOffset += bytesWritten;
                        remainingBytes -= bytesWritten;
                    }
                    else
                    {
                        Log.LogFailed(LogEvent.remoteStorePlugin, "Error while writting to the file on server");
                        throw new IOException("Error while writting to the file on server");
                    }
                }                
            }
            else
                throw new System.ArgumentException("Could not write the bytes to the stream: offset/length specified is not valid");
        }


        public override void Close()
        {
            if (memStream != null)
            {                
                // Setting memStream to null after the flush makes a second Close or Dispose skip
                // the flush.
                Flush();
                memStream.Close();
                memStream = null;
            }
            base.Close();
        }

        /// <summary>
        /// This hides Stream.Dispose instead of overriding it. It flushes buffered bytes before
        /// releasing the buffer.
        /// </summary>
        public void Dispose()
        {
            if (memStream != null)
            {                
                Flush();
                memStream.Dispose();
                memStream = null;
            }
            base.Dispose();
        }

        // Read
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Every read starts at the front of the buffer and ignores Position; Flush relies on
            // this to copy out the whole buffer.
            memStream.Seek(0, SeekOrigin.Begin);
            return memStream.Read(buffer, offset, count);
        }

        // Seek
        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {            
            return memStream.Seek(offset, origin);
        }

        // SetLength
        public override void SetLength(long value)
        {                       
            memStream.SetLength(value);
        }
    }   
}
