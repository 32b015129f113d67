/*
 * Wraps one file in a ThrottledStream that the constructor opens either for reading or for
 * writing. Reads track an offset against the length captured when the file is opened, and they
 * close the stream once that offset reaches the length or a read returns nothing. In read mode the
 * file handle can be released with Deactivate; the next read or seek reopens the file and seeks
 * back to the saved offset. Writes above a size threshold, and large reads when rechunking is on,
 * are split into fixed-size pieces. Buffer sizes, chunk sizes and thresholds are static settings
 * read once through Wall.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	using Zentevik.EvvaVex.Public.Exceptions;
	/// <summary>
	/// Wrapper class around file system streams with extra functionality.
	/// </summary>
	public class FileConnection
	: Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteOutputStream
		, Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IRandomAccessByteInputStream
		, Zentevik.EvvaVex.Private.Interfaces.Dicom.IImportContext
		, ISessionID
		, Zentevik.EvvaVex.Private.Interfaces.Job.Performer.IThrottleConnection
	{

		/// <summary>
		/// Takes the buffer size from the read or write default for the mode. A
		/// DirectoryNotFoundException from opening is rethrown as FileNotFoundException, with the
		/// original as the inner exception.
		/// </summary>
		public FileConnection(string file, bool isWrite)
		{
			fileName = file;
			writeMode = isWrite;
			try
			{
				if( isWrite )
				{
					bufferSize = FileConnection.defaultWriteBufferSize;
					this.OpenForWrite();
				}
				else
				{
					bufferSize = FileConnection.defaultReadBufferSize;
					this.OpenForRead();
				}
				return;
			}
			catch( DirectoryNotFoundException ex )
			{
				throw new FileNotFoundException("Unable to Read/Write during FileConnection, Caught exception: " + ex.GetType().FullName, ex);
			}

		}

		/// <summary>
		/// Same as the other constructor, but the caller supplies the buffer size and it is used
		/// for both modes.
		/// </summary>
		public FileConnection(string file, bool isWrite, int theBufferSize)
		{
			fileName = file;
			writeMode = isWrite;
			bufferSize = theBufferSize;
			try
			{
				if( isWrite )
				{
					this.OpenForWrite();
				}
				else
				{
					this.OpenForRead();
				}
				return;
			}
			catch( DirectoryNotFoundException ex )
			{
				throw new FileNotFoundException("Directory not found for reading/writing, Caught exception: " + ex.GetType().FullName, ex);
			}

		}

		/// <summary>
		/// Closes the stream when the object is collected; all exceptions are swallowed so the
		/// finalizer does not throw.
		/// </summary>
		~FileConnection()
		{
			try
			{
				Close();
			}
			catch( Exception ) {}
		}

		public virtual string FileName
		{
			get
			{
				return fileName;
			}
		}

		/// get to the underlying stream 
		public virtual FileStream UnderlyingStream
		{
			get
			{
				return (FileStream)stream.UnderlyingStream;
			}
		}


		private void OpenForRead()
		{
			// The sharing flags let other processes read or delete the file while it is open.
			// Length is captured only here, so growth of the file after opening is not seen;
			// reopening resets the offset to 0 and clears end-of-stream.
			stream = new ThrottledStream( new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read|FileShare.Delete, bufferSize, false));
			length = stream.Length;
			streamOffset = 0;
			endOfStream = false;
		}


		private void OpenForWrite()
		{
			// The write stream is opened with FileMode.Create, which truncates an existing file.
			stream = new ThrottledStream(FileUtil.GetFullAccessStreamForWrite(fileName, FileMode.Create, bufferSize));
		}


		/// <summary>
		/// Does nothing in write mode, so Length and Offset never reopen a writer.
		/// </summary>
		private void OpenNow()
		{
			if (!writeMode)
				OpenForRead();
		}

		/// <summary>
		/// A failing Flush is ignored so that the stream is still closed and set to null; the other
		/// methods test for null to know whether the file is open.
		/// </summary>
		private void CloseStream()
		{
			if( stream != null )
			{
				try
				{
					if( writeMode )
						stream.Flush();
				}
				catch(Exception) {}
				finally
				{
					stream.Close();
					stream = null;
				}
			}
		}

		//Close the FileStream 
		public virtual void Close()
		{
			if( stream != null )
			{
				// Truncates a written file at the current position, so content past a point the
				// writer sought back to is dropped.
				if( writeMode)
					stream.SetLength(stream.Position);
				// Makes Offset report the end of the file after an explicit or automatic close.
				streamOffset = length;
				this.CloseStream();
			}
			// Set even when the stream was already closed, so reads after Close return -1 or 0.
			endOfStream = true;
		}

		//Flushes the stream if it has been open.
		public virtual void Flush()
		{
			if( stream != null )
			{
				stream.Flush();
			}
		}

		//write byte to the stream.
		public virtual void WriteByte(byte b)
		{
			stream.WriteByte( b );
		}

		//write byte to the stream, then flush and close the stream.
		public virtual void WriteFinalByte(byte b)
		{
			this.WriteByte(b);
			try
			{
				stream.Flush();
			}
			finally
			{
				this.Close();
			}
		}

		private void DecideOnRechunk()
		{
			// Rechunking applies only to reads of files at least largeFileSize long (10 MiB by
			// default), with both settings positive and the drive check passing. It is recomputed
			// only from the ImportContext setter, so it stays false until ImportContext is
			// assigned.
			doRechunking = !writeMode && length>=largeFileSize && largeFileSize>0 &&
				maxReadChunkSize>0 && this.RechunkForThisDriveAndContext();
		}

		private bool RechunkForThisDriveAndContext()
		{
			bool ret;

			try 
			{
				// A leading backslash marks a network path. Fixed drives follow importContext,
				// CD-ROM drives always rechunk, and other drive types or any exception give false;
				// rechunkAlwaysOverrule forces true in every case.
				if (fileName.StartsWith("\\"))	// \\ in front denotes a networkpath
					ret = false;
				else
				{
					DriveInfo di = new DriveInfo(fileName);
					DriveType dt = di.DriveType;
					if (dt == DriveType.Fixed)
						ret = importContext;
					else if (dt == DriveType.CDRom)
						ret = true;
					else // other types?
						ret = false;
				}
			}
			catch 
			{
				ret = false;
			}
			return ret || rechunkAlwaysOverrule;
		}

		//write multiple bytes to the FileStream.
		public virtual void WriteBytes(int length, int offset, byte[] byteData)
		{
			// Only writes longer than largeFileSizeForWrite are bounds-checked and split. Example:
			// 5 MiB from offset 0 with 32 KiB chunks gives 159 loop writes, leaving exactly 32768
			// bytes, which the final write handles, so 160 writes in all. A length of 0 or less
			// writes nothing.
			if( length > largeFileSizeForWrite)
			{
					// Write cursor into byteData; it starts at the caller's offset.
					int lengthChunk = offset;
				if (byteData.Length >= offset + length)
				{
					while (offset + length - lengthChunk > maxWriteChunkSize )			// larger than what is allowed in one go
					{
						stream.Write( byteData, lengthChunk, maxWriteChunkSize);	// split
						lengthChunk += maxWriteChunkSize;
					}
					if (lengthChunk < offset + length)
						stream.Write( byteData, lengthChunk, offset + length - lengthChunk);	// and write
				}
				else
				{
					throw new FailException("Could not write the bytes to the stream: offset/length specified is not valid");
				}
			}
			else if( length>0 )
			{
				 stream.Write( byteData, offset, length);	
			}
		}

		//write multiple bytes to the FileStream, then flush and close the stream.
		public virtual void WriteFinalBytes(int length, int offset, byte[] byteData)
		{
			this.WriteBytes(length, offset, byteData);			
			try
			{
				stream.Flush();
			}
			finally
			{
				this.Close();
			}
		}

		#region Reading bytes
		public virtual int ReadByte()
		{
			if( deactivated )
				this.Activate();
			int b;
			if (!endOfStream)
			{
				// The offset advances even when -1 is returned, and the stream closes once the
				// offset reaches the captured length.
				b = stream.ReadByte();
				if (b==-1)
				{
					endOfStream = true;
					Close();
				}
				++streamOffset;
				if (streamOffset>=length)
					Close();
			}
			else b = -1;
			return b;
		}

		public virtual int ReadBytesAvailable(int count, int offset, byte[] buffer)
		{
			if( deactivated )
				this.Activate();
			int bytesRead=0;
			if (!endOfStream)
			{
				// Makes a single Read call, so it may return fewer than count bytes before the end
				// of the file.
				bytesRead = stream.Read(buffer, offset, count);
				if (bytesRead<=0)
					Close();
			}
			streamOffset += bytesRead;
			if (streamOffset>=length)
				Close();
			return bytesRead;
		}

		/// <summary>
		/// Loops until count bytes arrive or the stream ends; the total can be short only at the
		/// end. With rechunking, each Read is capped. Example: count 100000 with 32768-byte chunks
		/// reads 32768 three times, then 1696.
		/// </summary>
		public virtual int ReadBytesExact(int count, int offset, byte[] buffer)
		{
			if( deactivated )
				this.Activate();
			int bytesReadTotal=0, bytesLeft=count, chunk;
			while ((bytesLeft>0) && !endOfStream)
			{
				int bytesRead;
				chunk = count - bytesReadTotal;
				if (doRechunking && (chunk>maxReadChunkSize) )
					chunk = maxReadChunkSize;

				bytesRead = stream.Read(buffer, offset + bytesReadTotal, chunk);
				
				if (bytesRead<=0)
				{
					endOfStream = true;
					Close();
					break;
				}
				bytesReadTotal += bytesRead;
				bytesLeft -= bytesRead;
			}
			streamOffset += bytesReadTotal;
			if (streamOffset>=length)
				Close();
			return bytesReadTotal;
		}
		#endregion

		/// <summary>The size of the buffer the file is read through.</summary>
		public virtual int ReadBufferSize
		{
			get
			{
				return bufferSize;
			}
		}

		public virtual bool EndOfStream
		{
			get
			{
				return endOfStream;
			}
		}

		public virtual long Length
		{
			get
			{
				// A length of 0 or less triggers a read-mode open to capture the length; in write
				// mode nothing opens and -1 is returned.
				if (length<=0)
				{
					try
					{
						this.OpenNow();
					}
					catch(IOException ex)
					{
						throw new FailException("Error while reading the length. Message :" +
							PatientAnonymization.AnonymizePatientInfoForDeployment(ex.Message), ex);
					}
				}
				return length;
			}
		}

		public virtual long Offset
		{
			get
			{	
				// streamOffset is negative only if no read open has set it.
				if (streamOffset<0)
					streamOffset = this.Length;
				return streamOffset;
			}
			set
			{
				// Seeking to the current offset is skipped only while active; when deactivated, an
				// equal value still reopens the stream.
				if( (!deactivated) && (value == streamOffset) )			
				{
					return;
				}
				// Seeking past the length closes the stream and throws. Seeking exactly to the
				// length positions the stream, then closes it, so the next read reports end.
				if (value>this.Length)
				{
					string mes = "Seeking beyond length: " + value + " > " + this.Length;
					Close();
					throw new IOException(mes);
				}
				// Reopening through OpenForRead clears endOfStream, so the stream can be read
				// again after seeking back from the end.
				if (stream==null)
					this.OpenNow();
				stream.Position = value;
				streamOffset = value;
				if (streamOffset>=length)
					Close();
				if( deactivated )	// reactivate if still active
				{
					deactivated = false;
				}
			}
		}

		/// <summary>
		/// maxRemember is ignored; the mark is just the current offset, and Reset seeks back to it,
		/// reopening the file if needed.
		/// </summary>
		public virtual void Mark(int maxRemember)
		{
			markedPosition = streamOffset;
		}

		public virtual void Reset()
		{
			this.Offset = markedPosition;
		}
		
		/// <summary>
		/// Releases the file handle but keeps streamOffset. The next read or seek reopens the file
		/// through Activate.
		/// </summary>
		public virtual void Deactivate()
		{
			if( writeMode ) throw new FailException("FileConnection does not support deactivation in write mode");
			try
			{
				this.CloseStream();
				deactivated = true;
			}
			catch(IOException ex)
			{
				throw new FailException("Problem in deactivating FileConnection", ex);
			}
		}

		// if true, the stream will be rechunked, so instead of one big read, several smaller reads will be done
		public virtual bool ImportContext
		{
			get
			{
				return importContext;
			}
			set
			{
				importContext = value;
				this.DecideOnRechunk();
			}
		}

		private void Activate()
		{
			// Assigning the current offset goes through the setter, which reopens the stream and
			// seeks because deactivated bypasses the equality shortcut.
			this.Offset = streamOffset;
		}

		/// <summary>
		/// Always reports false; assignments are ignored.
		/// </summary>
		public virtual bool TransferInProgress
		{
			get
			{
				return false;
			}
			set {}
		}
		protected string sessionStoreID;
		/// <summary>
		/// Each setting is read once, when the type is initialised; the values are bytes. Defaults
		/// are 32 KiB for buffers and chunks, 2 MiB for the write split threshold and 10 MiB for
		/// the read rechunk threshold.
		/// </summary>
		private static Wall myWall = Wall.RootGetWall("FileConnection");
		private static int defaultReadBufferSize = Wall.GetInt(myWall, "readBufferSize", 32*1024);
		private static int defaultWriteBufferSize = Wall.GetInt(myWall, "writeBufferSize", 32*1024);
		private static int maxWriteChunkSize = Wall.GetInt(myWall, "WriteChunkSize", 32*1024);
		private static int largeFileSizeForWrite = Wall.GetInt(myWall, "largeFileSizeForWrite", 2048*1024);
		private static int maxReadChunkSize = Wall.GetInt(myWall, "maxReadChunkSize", 32*1024);
		private static int largeFileSize = Wall.GetInt(myWall, "largeFileSize", 10*1048576);
		private static bool rechunkAlwaysOverrule = Wall.GetBoolean(myWall, "rechunkAlwaysOverrule", false);
		private ThrottledStream stream=null;
		private bool writeMode;
		private bool endOfStream;
        private bool deactivated;
		/// <summary>
		/// -1 for the offset, length and mark means no read open has set them yet.
		/// </summary>
		private long streamOffset = -1;
		private long length = -1;
		private long markedPosition = -1;
		private bool doRechunking;
		private bool importContext;
		private string fileName;
		private int bufferSize = -1;

		#region ISessionID Members

		public virtual string SessionID
		{
			get
			{
				return sessionStoreID; 
			}
			set
			{
				sessionStoreID = value;
			}
		}

		#endregion
		#region IThrottleConnection Members

		/// <summary>
		/// theThrottleType is not used, and only the stream open now is throttled. A stream
		/// reopened later is a new ThrottledStream, so this rate does not carry over to it.
		/// </summary>
		public virtual void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
		{
			if ( stream != null)
			{
				stream.Throttle(theThrottleRateInKbps);
			}
		}

		public virtual void Unthrottle()
		{
			if ( stream != null )
			{
				stream.Unthrottle();
			}
		}
		#endregion
	}
}
