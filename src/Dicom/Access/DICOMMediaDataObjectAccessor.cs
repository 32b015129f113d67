/*
 * Reads single data objects out of a random-access byte stream at offsets the caller asks for. The
 * constructor wraps the input stream in a parsing stream that starts at the input's current
 * position and carries the given dictionary and transfer syntax. ReadOneObjectFromArray moves both
 * streams to the requested offset and asks the parser for one object. RefreshStream swaps the
 * underlying stream, rebuilding the parser from the stored dictionary and syntax. Both methods
 * hold the caller-supplied lock object, so accessors given the same object never read or swap at
 * the same time.
 */
#region Using

using System;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	public class DICOMMediaDataObjectAccessor
	{
		#region Fields
		internal DICOMDataObjectInputStream dataObjectInStream;
		internal IRandomAccessByteInputStream underlyingStream;
		/// <summary>
		/// Supplied by the caller rather than created here, so it can be shared with other code
		/// that touches the same stream.
		/// </summary>
		internal object readLock;
		internal IDataDictionary dataDictionary;
		internal IDICOMTransferSyntax transferSyntax;


		#endregion

		#region Constructors

		public DICOMMediaDataObjectAccessor(IRandomAccessByteInputStream inStream, IDataDictionary dictionary, IDICOMTransferSyntax txrSyntax,
											object lockObject)
		{
			// Only the stream and the lock are checked; a null dictionary or transfer syntax is
			// accepted here.
			if (inStream == null || lockObject == null)
			{
				throw new System.ArgumentException("Can not instantiate DICOMMediaDataObjectAccessor. Invalid parameters");
			}
			// The parser starts where the input stream already stands, so a stream positioned by
			// the caller is read from that point.
			int fileOffset = (int) inStream.Offset;
			this.dataObjectInStream = new DICOMDataObjectInputStream(inStream, dictionary);
			this.dataObjectInStream.Offset = fileOffset;
			this.dataObjectInStream.TransferSyntax = txrSyntax;
			this.underlyingStream = inStream;
			this.dataDictionary = dictionary;
			this.transferSyntax = txrSyntax;
			this.readLock = lockObject;
		}

		#endregion

		#region Methods

		public virtual IDataObject ReadOneObjectFromArray(int offset)
		{
			lock (this.readLock)
			{
				if (LogEvent.accessor.isOn)
				{
					Log.LogInfo(LogEvent.accessor, "Reading object at offset: " + offset);
				}
				try
				{
					if (this.underlyingStream == null)
					{
						Log.LogUserRecoverableError(LogEvent.accessor,
													"DataObjectAccessor: Underlying Stream is closed!");
						throw new FailException("DataObjectAccessor: Underlying Stream is closed!");
					}
					// Goes through the private Offset setter, which keeps the raw stream and the
					// parser at the same position before parsing.
					this.Offset = offset;
					// Asks for exactly one object; a null array from the parser is passed on as a
					// null result.
					IDataObject[] ddo = this.dataObjectInStream.ReadDataObjectArray(1);
					if (ddo != null)
					{
						return ddo[0];
					}
					else
					{
						return null;
					}
				}
				catch (Zentevik.EvvaVex.Public.Exceptions.FailException e)
				{
					Log.LogUserRecoverableError(LogEvent.accessor,
												"DataObjectAccessor: FailException caught in ReadOneObjectFromArray.", e);
					throw;
				}
				catch (Exception e)
				{
					// Any other failure is treated as a bad offset or damaged data and rethrown as
					// a FailException that includes the stream's description.
					string sErr = "DataObjectAccessor: Incorrect offset or Corrupt stream. ";
					if (this.underlyingStream != null)
					{
						sErr += this.underlyingStream.ToString();
					}
					Log.LogUserRecoverableError(LogEvent.accessor, sErr, e);
					throw new FailException(sErr, e);
				}
			}
		}

		public virtual void RefreshStream(IRandomAccessByteInputStream newStream)
		{
			lock (this.readLock)
			{
				// Passing the current stream again does nothing, so the parser keeps its position.
				if (this.underlyingStream != newStream)
				{
					if (newStream != null)
					{
						int offset = (int) newStream.Offset;
						this.dataObjectInStream = new DICOMDataObjectInputStream(newStream, this.dataDictionary);
						this.dataObjectInStream.Offset = offset;
						this.dataObjectInStream.TransferSyntax = this.transferSyntax;
					}
					else
					{
						// With no stream, later reads stop at the null check in
						// ReadOneObjectFromArray and throw a FailException.
						this.dataObjectInStream = null;
					}
					this.underlyingStream = newStream;
				}
			}
		}


		#endregion

		#region Properties

		private int Offset
		{
			set
			{
				int oldOffset = (int) this.underlyingStream.Offset;
				if (oldOffset == value)
				{
					// The stream is already there; only the parser needs to follow.
					this.dataObjectInStream.Offset = value;
					return;
				}
				this.underlyingStream.Offset = (long) value;
				this.dataObjectInStream.Offset = value;
			}
		}


		#endregion
	}
}
