using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// UnclosableByteInputStream that gets its data from a MOD blocks. 
	/// It reads and buffers an entire block at a time and serves up bytes from that block. 
	/// When the block is empty, a new block is read in. 
	/// 
	/// A count of block reads is actively managed and the stream provides an EOS when we have read
	/// the specified number of blocks. 
	/// 
	/// There is no EOS provided until we have read the last block and exhausted it. This means that
	/// until you have read all the data from the MOD stream, you will never see an EOS, even if you
	/// thought the count was set correctly.
	/// 
	/// This implementation of the ByteInputStream interface is not threadsafe.
	/// </summary>
	public class MODConnection : IByteInputStream, IIOControl
	{
		//
		// Public method for IByteInputStream

		/// <summary>
		/// Public method for reading a single byte from the input stream.
		/// 
		/// Same contract as Java Stream.read() with the addition that this method throws an IOException
		/// when the underlying native subsystem detects an problem, cannot get data, etc.
		/// </summary>
		/// <exception cref="System.IO.IOException">if there is a problem on the underlying system.</exception>
		/// <seealso cref="System.IO.Stream.Read()"/>
		public virtual int ReadByte()
		{
			// A one-byte array lets the single-byte read reuse the block-crossing logic of
			// ReadBytesExact.
			byte[] one = new byte[1];
			int nRead = ReadBytesExact(1, 0, one);
			if (nRead == 1)
			{
				return one[0];
			}
			else
			{
				// -1 signals end of stream, as Stream.ReadByte does; a byte value is always 0..255
				// so it cannot clash.
				return -1;
			} // else
		}

		/// <summary>
		/// Public method for reading a block of bytes from the input stream.
		/// 
		/// Same contract as Java Stream.read() with the addition that this method throws an IOException
		/// when the underlying native subsystem detects an problem, cannot get data, etc.
		/// </summary>
		/// <exception cref="System.IO.IOException">if there is a problem on the underlying system.</exception>
		/// <seealso cref="System.IO.Stream.Read()"/>
		public virtual int ReadBytesExact(int count, int offset, byte[] returnBuffer)
		{
			// nRead accumulates across blocks, so a request may span any number of block
			// boundaries.
			int nRead = 0;
			int bytesToRead = count;
			int result = 0;
			bool eos = false;

			do
			{
				// make sure we read only what we need
				bytesToRead = count - nRead;

				// try to read from current buffer
				result = buffer.ReadBytesExact(bytesToRead, offset + nRead, returnBuffer);
				// The current block may hold fewer bytes than asked for; the loop tops up from the
				// next block.
				nRead += result;

				// We got fewer bytes than we needed. Patch up the transfer with another buffer
				// (if there are some left to read).
				if (nRead < count)
				{
					// Stops once nrOfBlocks reads have been done, counting the one made in the
					// constructor.
					if (blocksRead < nrOfBlocks)
					{
						// read another block
						dev.ReadBlock(addr, buf);
						// Each device read covers one sector of two 512-byte blocks, so the
						// address advances by 2 per read.
						addr += 2;

						// Apply a ByteInputStream wrapper to this block. If we need the entire block,
						// we can read it with its native read mechanism.
						buffer = new ByteInputStreamByteArray();
						// The same buf array is refilled and rewrapped, so bytes from the previous
						// block are gone after this.
						buffer.Init(buf);

						// account for the read operation
						blocksRead++;
					}
					else
					{
						// With the block budget used up, a short count is returned instead of an
						// exception.
						eos = true;
					} // else
				} // if
			} while ((nRead != count) && (!eos));

			// return total count read
			return nRead;
		} // ReadBytesExact


		/// <summary>
		/// Unlike ReadBytesExact this never loads a new block, so it may return fewer than count
		/// bytes even when more blocks remain.
		/// </summary>
		public virtual int ReadBytesAvailable(int count, int offset, byte[] returnBuffer)
		{
			int nRead;

			// Fill a buffer: this call will always return a buffer. If we do not have enough bytes, we
			// hang on to the bytes (save them for next time).
			nRead = buffer.ReadBytesExact(count, offset, returnBuffer);

			return nRead;
		} // ReadBytesAvailable

		/// <summary>The device is read one block buffer at a time.</summary>
		public virtual int ReadBufferSize
		{
			get
			{
				return buf == null ? 0 : buf.Length;
			}
		}

		/// <summary>
		/// Same contract as Java Stream.read() with the addition that this method throws an IOException
		/// when the underlying native subsystem detects an problem, cannot get data, etc.
		/// </summary>
		/// <exception cref="System.IO.IOException">if there is a problem on the underlying system.</exception>
		/// <value> true if all of the blocked in the stream have been read. throws an IOException </value>
		/// <seealso cref="System.IO.Stream.EndOfStream"/>
		public virtual bool EndOfStream
		{
			// The first time we ask this, we should have a buffer. If not, we're in a bad state: return EOS.
			get
			{
				// A null buffer means Close was called.
				if (buffer == null)
				{
					return true;
				}
				else
				{
					// Both conditions are needed: the last block must have been fetched and also
					// fully drained.
					return ((blocksRead == nrOfBlocks) && buffer.EndOfStream);
				} // else
			}
		} // EndOfStream

		/// <summary>
		/// Same contract as Java Stream.close() with the addition that this method throws an IOException
		/// when the underlying native subsystem detects an problem, cannot get data, etc.
		/// </summary>
		/// <exception cref="System.IO.IOException">
		/// when the underlying system has a problem or the device has been closed.
		/// </exception>
		/// <seealso cref="System.IO.Stream.Close()"/>
		public virtual void Close()
		{
			// signal no more data available
			buffer = null;
			// Setting blocksRead to the limit stops any further device reads after close.
			blocksRead = nrOfBlocks;
			buf = null;
		} // Close

		/// <summary> Same contract as Java Stream.flush() with the addition that this method throws an IOException
		/// when the underlying native subsystem detects an problem, cannot get data, etc.
		/// </summary>
		/// <exception cref="System.IO.IOException">when the underlying has a problem or the device has not been initialized.</exception>
		/// <seealso cref="System.IO.Stream.Flush()"/>
		public virtual void Flush()
		{
		} // Flush
		//
		// Attributes
		private int addr;
		/// <summary>
		/// nrOfBlocks counts device reads, each of which fills the whole buf, not 512-byte units.
		/// </summary>
		private int nrOfBlocks;
		private int blocksRead;
		private IOpenMODRead dev;
		private ByteInputStreamByteArray buffer;

		/// <summary>
		/// Create buffer to provide a temporary block placeholder
		/// </summary>
		internal byte[] buf = new byte[1024];

		/// <summary>
		/// Constructor a new MOD Connection
		/// 
		/// </summary>
		/// <param name="address">
		/// the UDF Pack Path Table relative address 
		/// </param>
		/// <param name="numBlocks">
		/// - the number of 512 byte blocks that we are going to read from the CD. This defines how to bound
		/// our read operations and how long to keep the connection open
		/// </param>
		/// <param name="device">
		/// the device to read the blocks from
		/// </param>
		public MODConnection(int address, int numBlocks, IOpenMODRead device)
		{
			// The constructor reads eagerly, so a bad address or device error surfaces here rather
			// than on the first read.
			addr = address;
			dev = device;
			nrOfBlocks = numBlocks;

			// In the MOD subsystem the unit of access is the SECTOR (defined to be two 512 byte blocks), so we
			// have to read data sector-by-sector, extract n 512 blocks and pass these along to our readers so
			// that we hide the existence of the mismatch in unit. Keep track of how much data we have read
			// to make sure we stop at the right place.
			dev.ReadBlock(addr, buf);
			// Same sector step as in ReadBytesExact; the two advances must stay equal.
			addr += 2;

			// must be here after reading so that it gets on-time increments
			blocksRead = 1;

			// Create a ByteInputStream around the just-read data buffer so that we can serve bytes
			// from the data.
			buffer = new ByteInputStreamByteArray();
			// With numBlocks of 0 one block is still read, so EndOfStream stays false until that
			// block is drained.
			buffer.Init(buf);
		} // CTor
	} // MODConnection
}
