/*
 * Reads a DICOM byte stream into data objects, one attribute at a time. ReadDataObject loops over
 * ReadDataAttribute, which reads tag, value representation and length according to the current
 * transfer syntax, then stores the value in one of several forms: plain bytes, nested item arrays
 * (via ReadDataObjectArray and ReadArrayDataObject), bulk data, lazy bulk data, file-mapped arrays
 * or decompressed encapsulated pixel data. DetermineTransferSyntax peeks at the first bytes under
 * Mark/Reset when no syntax was set. The reader shares mutable state across calls: the bytesRead
 * offset counter, the transfer syntax and its byte-order flag, the active object whose image
 * attributes drive decompression, and per-group private creator reallocation tables. Setting
 * pauseAfterAttribute makes reading stop after a given tag or group, so a later call continues
 * from there.
 */
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using PHI.DicomObjectToolKit;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Compress;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	/// <summary>
	/// Reads DICOM data objects from a byte input stream.
	/// </summary>
	public class DICOMDataObjectInputStream : IConfigDICOMTransferSyntax, IConfigBulkDataFactory, IDataObjectInput, IStreamOffset, IImportContext
	{
		/// <summary>
		/// Tag to pause after, packed as group &lt;&lt; 16 | element; -1 disables pausing. An
		/// element of 0xFFFF means "after the whole group", as set by PauseAfterMetaHeader.
		/// </summary>
		protected int pauseAfterAttribute = -1;

		/// <summary>
		/// Prefixed to the tag text when a non-private DICOM tag is missing from the dictionary.
		/// </summary>
		private const string MissingNonPrivateDicomDef = "DataDictionary does not define non-private DICOM tag ";

		private const int readAllObjectsInArray = -1;

		/// <summary>
		/// Together with pixel data, this is the only tag whose bulk value ReadDataAttribute may
		/// read lazily.
		/// </summary>
		private const uint PayloadStreamTag = 0x70011010;
		/// <summary>
		/// Required by SetDecompressorSpecificValues; a missing value fails decompression setup
		/// through GetAttributeValueOrFail.
		/// </summary>
		private const uint SamplesPerPixelTag = 0x00280002;
		private const uint BitsStoredTag = 0x00280101;
		/// <summary>
		/// Read only when the decompressor cannot be created, to ask the secondary dictionaries
		/// whether the object type is still known.
		/// </summary>
		private const uint SOPClassUIDTag = 0x00080016;
		/// <summary>
		/// ReadDataObject reads this attribute to move past it but never adds it to the object.
		/// </summary>
		private const uint DataSetTrailingPaddingTag = 0xFFFCFFFC;

		/// <summary>
		/// Item tags as read with the wrong byte order (big endian stream read as little endian).
		/// </summary>
		private const uint SwappedItemTag = 0xFEFF00E0;
		/// <summary>
		/// DetermineTransferSyntax first reads words as little endian, so a big endian item header
		/// FFFE,E000 arrives as group FEFF, element 00E0; these three constants are those swapped
		/// readings.
		/// </summary>
		private const uint SwappedItemDelimitationTag = 0xFEFF0DE0;
		private const uint SwappedSequenceDelimitationTag = 0xFEFFDDE0;

		/// <summary>
		/// Representation code given to private creator values and to the rewritten Photometric
		/// Interpretation.
		/// </summary>
		private const int dorlelioStringRepresentation = 15;
		/// <summary>
		/// Representation code given to group length elements (element 0000).
		/// </summary>
		private const int dorlelioGroupLengthRepresentation = 7;

		/// <summary>
		/// key relating to singlebyteVRs
		/// </summary>
		private static Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<bool> singleByteVRs;
		/// <summary>
		/// Two-byte VR codes in the order of dicomVRStrings; the index of a match is used directly
		/// as the VR code, so this order must match the DorlelioValueRepresentation values.
		/// </summary>
		private static byte[][] dicomVRBytes;

		/// <summary>
		/// Configuration node, read once in the static constructor and again in ReadBulkData for
		/// the shared-memory switches.
		/// </summary>
		private static Wall myWall;
		/// <summary>
		/// Bit mask choosing which put paths ReadBulkData may use: 0x1 memory, 0x2 process shared,
		/// 0x4 stream, 0x8 system shared unsafe, 0x10 process shared unsafe, 0x20 stream unsafe;
		/// the default Int32.MaxValue enables all of them.
		/// </summary>
		private static Int32 selectBulkMask;
		/// <summary>
		/// Image geometry and encoding copied from activeObject by SetDecompressorSpecificValues;
		/// they only hold meaningful values while encapsulated pixel data is being read.
		/// </summary>
		private Int32 rows;	
		private Int32 cols;
		private Int32 pixelDepth;
		private Int32 bitsAllocated;
		private Int32 componentsInScan;
		private bool compressSyntax;
		private bool isMultiFrame;
		private Int32 numberOfFrames;
		private IDecompressEngine decompressorEngine;
		/// <summary>
		/// Count of completed decompressed frames, used only in log and error text.
		/// </summary>
		private Int32 framesSoFar;
		/// <summary>
		/// Byte size of one decompressed frame; a frame counts as complete when the decompressor's
		/// output reaches exactly this size.
		/// </summary>
		private Int32 frameSize;
		/// <summary>
		/// Sum of completed frame sizes, reset per setup and compared with frameSize *
		/// numberOfFrames at the sequence delimiter.
		/// </summary>
		private Int32 picSizeSoFar;
		private string imageInterpretation;
		private Int16 planarConfiguration;
		private Int32 bytePerPixel;

		/// <summary>
		/// All reads go through this field; Mark may replace it with a mark/reset wrapper around
		/// the original stream.
		/// </summary>
		protected IByteInputStream inputStream;
		/// <summary>
		/// Original stream as given to the constructor; the lazy bulk paths test it for random
		/// access and fast-load contexts, which a mark/reset wrapper would hide.
		/// </summary>
		private IByteInputStream baseInputStream;
		private IDataDictionary dataDictionary;
		/// <summary>
		/// Current syntax. It is swapped for nested undefined-length sequences and replaced when a
		/// Specific Character Set arrives, so every change must be mirrored into
		/// useBigEndianSwaping.
		/// </summary>
		private IDICOMTransferSyntax transferSyntax;
		/// <summary>
		/// Cached copy of transferSyntax.UseBigEndian used by every multi-byte read.
		/// </summary>
		private bool useBigEndianSwaping;
		/// <summary>
		/// Position in this reader's own coordinates. Every read path advances it, Reset rewinds
		/// it, and Offset exposes it; attribute and object offsets are taken from it.
		/// </summary>
		protected int bytesRead;

		/// <summary>
		/// bytesread at the mark
		/// </summary>
		private int markedBytesRead;

		/// <summary>
		/// bytes read again after a reset (a stream passing on every byte it reads passed these on twice)
		/// </summary>
		private int bytesReadAgain;

		/// <summary>
		/// Per group: reallocation of private recognition codes.
		/// </summary>
		private Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32>> reallocationGroupTable;
		/// <summary>
		/// Groups holding an 'ELSCINT1' private creator, with the first element of each block.
		/// </summary>
		private Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<List<Int32>> thePrivateCreatorGroups; // as such grp fea. is non-DICOM

		/// <summary>
		/// Set by the first Mark, after which inputStream is known to support mark/reset.
		/// </summary>
		private bool isMarkResetEnabled;
		private IMarkReset markResetStream;

		/// <summary>
		/// True during ReadDataObject when a pause tag is configured; ReadDataObjectArray turns it
		/// off so ReadDataAttribute's own Mark(4) does not move the mark that ReadArrayDataObject
		/// set.
		/// </summary>
		private bool checkForPause;

		/// <summary>
		/// Remembers whether the previous tag was in the pause group, so a group-wide pause
		/// triggers at the first tag of another group.
		/// </summary>
		private bool pauseCheckNowInsideGroup;

		private IBulkDataFactory bulkDataFactory;

		/// <summary>
		/// When true, plain byte values are decoded as soon as they are read instead of on first
		/// access.
		/// </summary>
		private bool decodeValuesOnTheFly;

		private bool lazyBulkDataEnabled;
		/// <summary>
		/// Lets lazy uncompressed bulk data use random access on the base stream instead of a
		/// stream-backed object.
		/// </summary>
		private bool preferRandomOverStream;
		/// <summary>
		/// Set when a lazy pixel or payload value was created; it ends ReadDataObject's loop, so no
		/// further attributes are read by that call.
		/// </summary>
		private bool lazyBulkDataJustRead;
		/// <summary>
		/// Object currently being filled. Decompression reads its image attributes, and
		/// GetmodifiedDicomVR reads its pixel representation, so those attributes must precede the
		/// values that need them.
		/// </summary>
		protected IDataObject activeObject;

		/// <summary>
		/// Stays false until a known attribute with a known VR, or an item, has been seen; until
		/// then an unknown tag with unknown VR and a length outside 1..256 fails as a non-DICOM
		/// stream.
		/// </summary>
		private bool seemsDICOMStream;

		/// <summary>
		/// When set, large OB or SQ values are mapped from this file instead of being read into
		/// memory.
		/// </summary>
		private string filePath;

		/// <summary>
		/// 1 &lt;&lt; 19 = 524288 bytes per chunk when skipping or streaming bulk data.
		/// </summary>
		private int bulkDataChunkSize = 1 << (10 + 9);

		/// <summary>
		/// Four-byte scratch buffer shared by VR reads and syntax probing; each
		/// ReadBytesInReusedBuffer overwrites it.
		/// </summary>
		protected byte[] smallBytesArrayBuffer = new byte[4];

		/// <summary>
		/// 1 &lt;&lt; 15 = 32768 bytes; OB or SQ values longer than this become file-mapped when
		/// filePath is set.
		/// </summary>
		private uint bulkySequenceThreshold = 1 << 15;

		/// <summary>
		/// Applied to the codec on every Specific Character Set update.
		/// </summary>
		private bool illegalCharsAsQMark;

		/// <summary>
		/// In an import context, lazy random-access streams are not deactivated and compressed
		/// pixel data is not wrapped for random access.
		/// </summary>
		private bool importContext;

		private bool importContextTransferInProgress;

		/// <summary>
		/// Byte bounds (defaults 17408 and 2097152) between which lazy uncompressed bulk data is
		/// read into plain memory at once during an import transfer.
		/// </summary>
		static private int importNonLazyBulkSizeLower;

		static private int importNonLazyBulkSizeUpper;

		/// <summary>
		/// Allows lazy readers to deactivate the random-access stream when not importing.
		/// </summary>
		static private bool randomStreamCanBeDeactivated;

		/// <summary>
		/// When true and not importing, lazy compressed pixel data is wrapped in a
		/// BulkDataRandomOnStream.
		/// </summary>
		static private bool useRandomOnStream;

		/// <summary>
		/// Runs once per process: reads the configuration values and builds the two lookup tables
		/// used by every instance.
		/// </summary>
		static DICOMDataObjectInputStream()
		{
			myWall = Wall.RootGetWall("DICOMDataObjectInputStream");
			selectBulkMask = Wall.GetInt(myWall, "selectBulkReadMask", Int32.MaxValue);
			importNonLazyBulkSizeLower = Wall.GetInt(myWall, "importNonLazyBulkSizeLower", 17408);
			importNonLazyBulkSizeUpper = Wall.GetInt(myWall, "importNonLazyBulkSizeUpper", 2097152);
			randomStreamCanBeDeactivated = Wall.GetBoolean(myWall, "randomStreamCanBeDeactivated", true);
			useRandomOnStream = Wall.GetBoolean(myWall, "useRandomOnStream", true);

			// The byte table keeps the index order of dicomVRStrings, because
			// ReadValueRepresentation returns that index as the VR code.
			Int32 nrOfVR = DicomValueRepresentationStrings.dicomVRStrings.Length;
			dicomVRBytes = new byte[nrOfVR][];

			for (Int32 index = 0; index < nrOfVR; ++index)
				dicomVRBytes[index] = StringResourcesReducer.GetBytesFromString(DicomValueRepresentationStrings.dicomVRStrings[index]);

			// Keys are the low 16 bits of the VR code. Its 15 entries are the character and byte
			// VRs whose decoding ReadDataAttribute forces for attributes in recorded private
			// creator blocks, falling back to UN on failure.
			singleByteVRs = new Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<bool>(15); 

			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrApplicationEntity & 0xFFFF] = true; 						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrAgeString & 0xFFFF] = true;   						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrCodeString & 0xFFFF] = true;   						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrLongString & 0xFFFF] = true;   						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrLongText & 0xFFFF] = true;     						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrPersonName & 0xFFFF] = true;   						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrShortString & 0xFFFF] = true;   						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrShortText & 0xFFFF] = true;    						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrUid & 0xFFFF] = true;         
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrUnlimitedText & 0xFFFF] = true;   						

			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrDate & 0xFFFF] = true;         						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrDateTime & 0xFFFF] = true;     						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrTime & 0xFFFF] = true;         						
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrDecimalString & 0xFFFF] = true;   
			singleByteVRs[(UInt32)DorlelioValueRepresentation.vrOtherByteString & 0xFFFF] = true;   						
		}

		/// <summary>
		/// Transfer syntax stays null here, so ReadDataObject detects it from the stream unless
		/// TransferSyntax is set first. Both stream fields start as the same object.
		/// </summary>
		public DICOMDataObjectInputStream(IByteInputStream inStream, IDataDictionary dictionary)
		{
			inputStream = inStream;
			baseInputStream = inStream;
			dataDictionary = dictionary;
			bytesRead = 0;
			markedBytesRead = 0;
			reallocationGroupTable = null;
		}

		/// <summary>
		/// Non-positive values are ignored. Odd values are rounded up to even, e.g. 1001 becomes
		/// 1002, so a chunk never splits a 16-bit word when data is swapped chunk by chunk.
		/// </summary>
		public virtual int BulkDataChunkSize
		{
			set
			{
				// ignore false values for bulkchunk silently
				if (value <= 0)
					return;

				if (bulkDataChunkSize != value)
				{
					bulkDataChunkSize = value;
					if ((bulkDataChunkSize & 1) != 0)
						++bulkDataChunkSize;
				}
			}
		}

		public virtual IBulkDataFactory BulkDataFactory
		{
			get
			{
				return bulkDataFactory;
			}
			set
			{
				bulkDataFactory = value;
			}
		}

		public virtual bool DecodeValuesOnTheFly
		{
			set
			{
				decodeValuesOnTheFly = value;
			}
		}

		public virtual string MediaFilePath
		{
			set
			{
				filePath = value;
			}
		}

		public virtual bool SetLazyBulkData
		{
			set
			{
				lazyBulkDataEnabled = value;
			}
		}
		public virtual bool PreferRandomOverStream
		{
			set
			{
				preferRandomOverStream = value;
			}
		}

		/// <summary>
		/// Logs and then throws FailException; it never returns normally, so code after a call runs
		/// only when no failure was raised.
		/// </summary>
		private void Failure(string why, System.Exception cause)
		{
			string text = "Decoding problem: " + why;
			Log.LogNonRecoverableError(LogEvent.decoding, text, cause);
			throw new FailException(text, cause);
		}

		/// <summary>
		/// Like Failure, but for format violations; it throws DICOMException.
		/// </summary>
		private void Violation(string why)
		{
			string text = "DICOM violation: " + why;
			Log.LogNonRecoverableError(LogEvent.decoding, text);
			throw new DICOMException(text);
		}

		/// <exception cref="EndOfStreamException">
		/// </exception>
		protected virtual int Read()
		{
			// Read byte from the real input stream.
			int data = inputStream.ReadByte();

			// Only bytes actually delivered advance bytesRead; the exception text carries the
			// count read so far.
			if (data != -1)
				++bytesRead;
			else
				throw new EndOfStreamException("read: " + bytesRead);

			return data;
		}

		/// <summary>
		/// Returns -1 at end of stream instead of throwing, without counting it.
		/// </summary>
		protected virtual int ReadNoEOF()
		{
			int data = inputStream.ReadByte();

			if (data != -1)
				++bytesRead;

			return data;
		}

		/// <summary>
		/// Returns null for zero or negative counts. The remaining length of a random-access stream
		/// is checked before allocating, so a corrupt large length fails with EndOfStreamException
		/// rather than allocating the buffer first.
		/// </summary>
		protected virtual byte[] ReadBytes(Int32 numberOfBytes)
		{
			if (numberOfBytes <= 0)
				return null;

			EnsureAvailable(numberOfBytes);

			byte[] bytesRead = new byte[numberOfBytes];

			// The local array shadows the field; this.bytesRead is the offset counter and is
			// advanced by the count actually returned.
			this.bytesRead += inputStream.ReadBytesExact(bytesRead.Length, 0, bytesRead);

			return bytesRead;
		}

		/// <summary>
		/// Throws when the stream knows its size and fewer than length bytes remain.
		/// </summary>
		private void EnsureAvailable(Int32 length)
		{
			// Streams without random access are not checked here; a short read then shows up in
			// the read call itself.
			IRandomAccessByteInputStream ras = inputStream as IRandomAccessByteInputStream;
			if (ras != null && length > ras.Length - ras.Offset)
				throw new EndOfStreamException("length " + length + " exceeds remaining " + (ras.Length - ras.Offset) + ", read: " + this.bytesRead);
		}

		/// <summary>
		/// The count must not exceed four, the size of smallBytesArrayBuffer.
		/// </summary>
		protected virtual void ReadBytesInReusedBuffer(Int32 numberOfBytes)
		{
			this.bytesRead += inputStream.ReadBytesExact(numberOfBytes, 0, smallBytesArrayBuffer);

		}

		/// <summary>
		/// Trims only leading and trailing spaces; all spaces or empty input gives null. Example: "
		/// AB " gives begCut 1 and endCut 3, so the result is "AB".
		/// </summary>
		private string BytesToString(byte[] bytes)
		{
			if (bytes == null)
				return null;

			Int32 endCut = bytes.Length;
			Int32 begCut = 0;
			string retVal = null;

			while ((begCut < endCut) && (bytes[begCut] == (byte)' '))
				++begCut;

			while (((endCut - 1) > begCut) && (bytes[endCut - 1] == ' '))
				--endCut;

			if (endCut > begCut)
				retVal = StringResourcesReducer.CreateNewString(bytes, begCut, endCut - begCut);

			return retVal;
		}

		/// <summary>
		/// Reads exactly numberOfBytes, then trims as BytesToString does.
		/// </summary>
		private string ReadString(Int32 numberOfBytes)
		{
			if (numberOfBytes <= 0)
				return null;

			return BytesToString(ReadBytes(numberOfBytes));
		}

		/// <summary>
		/// Byte order follows useBigEndianSwaping: bytes 10 00 give 0x0010 in little endian and
		/// 0x1000 in big endian.
		/// </summary>
		protected Int32 ReadUnsignedShort()
		{
			Int32 b1 = Read();
			Int32 b2 = Read();

			Int32 retVal;

			if (useBigEndianSwaping)
				retVal = (b1 << 8) + b2;
			else
				retVal = (b2 << 8) + b1;

			return retVal;
		}

		/// <summary>
		/// Returns -1 when the second byte is missing; ReadDataAttribute takes that as the end of
		/// the attributes.
		/// </summary>
		private Int32 ReadUnsignedShortNoEOF()
		{
			Int32 b1 = ReadNoEOF();
			Int32 b2 = ReadNoEOF();

			if (b2 == -1)
				return -1;

			Int32 retVal;

			if (useBigEndianSwaping)
				retVal = (b1 << 8) + b2;
			else
				retVal = (b2 << 8) + b1;

			return retVal;
		}

		/// <summary>
		/// Four bytes in the current byte order; bytes FF FF FF FF give -1, the undefined length
		/// tested throughout.
		/// </summary>
		protected Int32 ReadInt()
		{
			Int32 b1 = Read();
			Int32 b2 = Read();
			Int32 b3 = Read();
			Int32 b4 = Read();

			Int32 retVal;

			if (useBigEndianSwaping)
				retVal = (b1 << 24) + (b2 << 16) + (b3 << 8) + b4;
			else
				retVal = (b4 << 24) + (b3 << 16) + (b2 << 8) + b1;

			return retVal;
		}

		/// <summary>
		/// Packs group into the high 16 bits: group 0x0028 with element 0x0010 gives 0x00280010.
		/// The element is masked to 16 bits.
		/// </summary>
		protected uint GetTag(Int32 group, Int32 element)
		{
			return ((uint)group << 16) + (uint)(element & 0xffff);
		}

		/// <summary>
		/// Compares the two bytes against every known VR code. An unknown code is logged and mapped
		/// to vrUnknown; its two bytes stay consumed, so the length that follows is still read in
		/// place.
		/// </summary>
		private Int32 ReadValueRepresentation()
		{
			ReadBytesInReusedBuffer(2);

			Int32 index = 0;
			for (; index < dicomVRBytes.Length; ++index)
			{
				if (smallBytesArrayBuffer[0] == dicomVRBytes[index][0] &&
				    smallBytesArrayBuffer[1] == dicomVRBytes[index][1])
					return index;
			}

			byte[] bytesRead = new byte[2];
			System.Buffer.BlockCopy(smallBytesArrayBuffer, 0, bytesRead, 0, 2);

			Log.LogWarning(LogEvent.unknown, "Unrecognized value representation '" + BytesToString(bytesRead) + "'");

			return (Int32)DorlelioValueRepresentation.vrUnknown;
		}

		/// <summary>
		/// Same match without logging; -1 means the bytes are not a VR code, which
		/// DetermineTransferSyntax reads as implicit VR.
		/// </summary>
		private Int32 ReadPossibleValueRepresentation()
		{
			ReadBytesInReusedBuffer(2);

			Int32 index = 0;
			Int32 length = dicomVRBytes.Length;
			for (; index < length; ++index)
			{
				if (smallBytesArrayBuffer[0] == dicomVRBytes[index][0] &&
				    smallBytesArrayBuffer[1] == dicomVRBytes[index][1])
					return index;
			}

			return -1;
		}

		/// <summary>
		/// Even groups with a non-zero element are expected in the dictionary; this is used only to
		/// decide whether a missing definition is logged.
		/// </summary>
		private bool DefinitionExpected(Int32 group, Int32 element)
		{
			return ((((group % 2) == 0) && (element != 0)));
		}

		/// <summary>
		/// Private creator slots: odd group other than 1, element 0x10 to 0xFF. Example:
		/// (0009,0010) matches; (0009,1010) does not.
		/// </summary>
		private bool IsRecognitionCode(Int32 group, Int32 element)
		{
			return ((group % 2) != 0) && (group != 1) && ((element >= 0x10) && (element <= 0xff));
		}

		/// <summary>
		/// Splits a packed tag and applies the group/element test above.
		/// </summary>
		private bool IsRecognitionCode(uint tag)
		{
			Int32 group = (Int32)((tag & 0xFFFF0000) >> 16);
			Int32 element = (Int32)(tag & 0xFFFF);

			return IsRecognitionCode(group, element);
		}

		/// <summary>
		/// Creates both the outer table and the group's table on first use. Each group's table maps
		/// an original creator block number to its reallocated block number.
		/// </summary>
		private Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32> GetReallocationTable(Int32 group)
		{
			if (null == reallocationGroupTable)
				reallocationGroupTable = new Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32>>(1);

			Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32> retVal;

			if (!reallocationGroupTable.TryGetValue(group, out retVal))
			{
				retVal = new Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32>(1);
				reallocationGroupTable[group] = retVal;
			}

			return retVal;
		}

		/// <summary>
		/// Takes the first block number from 0xA0 to 0xFE not yet used as a value in the table and
		/// maps element to it. When all are used, it warns and returns 0xFF without storing a
		/// mapping.
		/// </summary>
		private Int32 InsertUnknownRecognitionCode(Int32 element, Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32> reallocationTable)
		{
			for (Int32 i = 0xa0; i < 0xff; ++i)
			{
				if (!reallocationTable.ContainsValue(i))
				{
					reallocationTable[element] = i;
					return i;
				}
			}
			Log.LogWarning(LogEvent.unknown, "No free recognitionCode slots left");
			return 0xff;
		}

		/// <summary>
		/// A DICOM dictionary may propose a block for the creator name; if another creator already
		/// holds it, the number is raised until free. Example: proposed 0x10 already held gives
		/// 0x11. The result becomes the creator's element.
		/// </summary>
		private Int32 AddRecognitionCode(Int32 group, Int32 element, string recognitionCodeName)
		{
			Int32 possibleNewElement = -1;

			if (dataDictionary is IDICOMDataDictionary)
				possibleNewElement = ((IDICOMDataDictionary)dataDictionary).GetReallocationElement(group, element, recognitionCodeName);

			Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32> reallocationTable = GetReallocationTable(group);

			if (possibleNewElement == -1)
			{
				possibleNewElement = InsertUnknownRecognitionCode(element, reallocationTable);
			}
			else
			{
				while (reallocationTable.ContainsValue(possibleNewElement))
					++possibleNewElement;
				reallocationTable[element] = possibleNewElement;
			}
			
			return possibleNewElement;
		}

		/// <summary>
		/// Only private data elements (odd group other than 1, element above 0xFF) are remapped.
		/// The high byte names the block and is replaced by the creator's reallocated block; the
		/// low byte is kept. Example: (0029,1020) with block 0x10 mapped to 0x12 gives element
		/// 0x1220.
		/// </summary>
		private Int32 PossibleReallocate(Int32 group, Int32 element)
		{
			if (((group & 1) == 0) || (group == 1) || (element <= 0xff))
				return element;

			Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<Int32> reallocationTable =  GetReallocationTable(group);
			Int32 recognitionCode;
			Int32 newElement;

			// A block whose creator was not seen gets a free slot from 0xA0 upward.
			if (!reallocationTable.ContainsKey((Int32)(((uint)element & 0xff00) >> 8)))
			{
				Log.LogWarning(LogEvent.unknown, "No recognitioncode found for group: " + group + 
					   " and element: " + element );
				recognitionCode = InsertUnknownRecognitionCode((Int32)(((uint)element & 0xff00) >> 8), reallocationTable);
			}
			else
				recognitionCode = reallocationTable[(Int32)(((uint)element & 0xff00) >> 8)];

			newElement = (Int32)(
				((uint)element & 0xff) + (((uint)recognitionCode << 8) & 0xff00));

			return newElement;
		}

		/// <summary>
		/// Example with pauseAfterAttribute 0x0002FFFF: tags of group 0002 compare lower, so no
		/// pause, and the in-group flag is set; the first tag of group 0008 then pauses because its
		/// group differs. A specific pause tag instead pauses at the first tag numerically greater
		/// than it.
		/// </summary>
		private bool MustPauseNow(Int32 group, Int32 element)
		{
			uint tagReadAsUint = GetTag(group, element);
			Int32 pauseGroup = ((Int32)((ulong)pauseAfterAttribute >> 16) & 0xFFFF);
			Int32 pauseElement = pauseAfterAttribute & 0xFFFF;
			bool retVal = false;

			if (pauseCheckNowInsideGroup && pauseElement == 0xFFFF)
				retVal = !(pauseGroup == group);
			else
				retVal = tagReadAsUint > pauseAfterAttribute;

			// Updated after the test, so the next call knows whether its predecessor was inside
			// the pause group.
			pauseCheckNowInsideGroup = group == pauseGroup;

			return retVal;
		}

		/// <summary>
		/// Reads one attribute. The steps run in order: tag, private reallocation, dictionary
		/// lookup, the short path for items and delimiters, VR and length per syntax, the DICOM
		/// plausibility check, private creator handling, VR fixes for UN, and finally the value in
		/// its chosen form. Returns null at end of stream or when a pause applies.
		/// </summary>
		private DICOMDataAttribute ReadDataAttribute()
		{
			Int32 group, element;
			// The start offset, before the tag, is recorded as the attribute's OffsetInStream.
			Int32 curOffset = bytesRead;
			Int32 dicomLength = 0;	
			Int32 dicomRepresentation = (Int32)DorlelioValueRepresentation.vrUnknown;
			Int32 dorlelioRepresentation = -1;
			

			// Marks four bytes so the tag can be unread if the pause check fires.
			if (checkForPause)
				Mark(4);

			// End of stream here is the normal end of attributes and yields null.
			group = ReadUnsignedShortNoEOF();
			if (group == -1)
				return null;

			// End of stream in the element throws, since half a tag was read.
			element = ReadUnsignedShort();	

			// Reset rewinds both the stream and bytesRead, so the next reader starts at this tag.
			if (checkForPause && MustPauseNow(group, element))
			{
				Reset();
				return null;
			}

			// possibly reallocate attribute (if its not defined, use readTag)

			element = PossibleReallocate(group, element);
			// Built from the possibly reallocated element, so the dictionary sees the remapped
			// private tag.
			uint tag = GetTag(group, element);

			IDataAttributeDefinition adef = dataDictionary.get_AttributeDefinition(tag);

			DICOMDataAttribute attr = new DICOMDataAttribute();
			Int32 upGrp, newTag;
			if ((null == adef))  // repeating groups: look up the definition of the base group
			{
				// The mask clears group bits 1 to 4, folding repeating groups onto their base:
				// 0x6002 and 0x601E give 0x6000, and 0x5011 gives 0x5001.
				upGrp = group & 0xFFE1;
				if ((upGrp == 0x5000)
					|| (upGrp == 0x5001)
					|| (upGrp == 0x6000)
					|| (upGrp == 0x6001)
					)
				{
					newTag = (Int32)GetTag(upGrp, element);
					adef = dataDictionary.get_AttributeDefinition((uint)newTag);
					// Only attached to the attribute when found; adef also stays set and drives
					// the VR derivation below.
					if (null != adef)
						attr.AttributeDefinition = adef;
				}

				// Logging only; a missing definition does not stop decoding.
				if (LogEvent.decoding.isOn && (null == adef) && DefinitionExpected(group, element))
					Log.LogInfo(LogEvent.decoding, MissingNonPrivateDicomDef + Tag.ToString(tag));
			}

			// Items and delimiters
			if ((tag == PHI_DICOM.TagItem) ||
			    (tag == PHI_DICOM.TagItemDelimitationItem) ||
			    (tag == PHI_DICOM.TagSequenceDelimitationItem))
			{
				// Items and delimiters carry no VR in any syntax, only a length. Their contents
				// are not read here; the caller reads them as following attributes.
				dicomLength = ReadInt(); // Read Length

				attr.Init(tag, dataDictionary);
				attr.DICOMRepresentation = (Int32)DorlelioValueRepresentation.vrOtherByteString;
				attr.TransferSyntax = transferSyntax;
				attr.OffsetInStream = curOffset;

				attr.Value = null;

				// Only an item keeps its length, which ReadArrayDataObject uses to end a
				// defined-length item.
				if (tag == PHI_DICOM.TagItem)
				{
					attr.DICOMLength = dicomLength;
					seemsDICOMStream = true;
				}

				return attr;
			}

			if (transferSyntax.UseExplicitVR)
			{
				dicomRepresentation = ReadValueRepresentation();
				if (null != adef)
					dorlelioRepresentation = DictionaryUtil.MatchingDorlelioVR(tag, dicomRepresentation, adef.DICOMRepresentation, adef.Representation, adef.MaxMultiplicity == 1);

				// Long-form VRs have two reserved bytes and a 4-byte length; all others have a
				// 2-byte length. Example: "UL" followed by 04 00 gives length 4 in little endian.
				switch (dicomRepresentation)
				{
					case (Int32)DorlelioValueRepresentation.vrOtherByteString:
					case (Int32)DorlelioValueRepresentation.vrOtherWordString:
					case (Int32)DorlelioValueRepresentation.vrSequence:
					case (Int32)DorlelioValueRepresentation.vrUnknown:
					case (Int32)DorlelioValueRepresentation.vrUnlimitedText:
					case (Int32)DorlelioValueRepresentation.vrOtherFloatString:
						// The reserved bytes are discarded.
						this.ReadUnsignedShort();
						dicomLength = ReadInt();
						break;
					default:
						dicomLength = ReadUnsignedShort();
						break;
				}
			}
			else
			{
				// Implicit VR UniversalEndian -> must derive VR from data dictionary
				if (null != adef)
				{
					// Element 3000 of any group 50xx takes its VR from the group's element 0103 in
					// activeObject, which must already have been read.
					if ((tag & 0xFF00FFFFU) == 0x50003000U)
						dicomRepresentation = GetmodifiedDicomVR(tag);
					else
						dicomRepresentation = DictionaryUtil.DefaultVRForImplicitVR(tag, adef.DICOMRepresentation);

					// and then we can derive the type, which may be overridden by the caller or property values.
					dorlelioRepresentation = DictionaryUtil.MatchingDorlelioVR(tag, dicomRepresentation, adef.DICOMRepresentation, adef.Representation, adef.MaxMultiplicity == 1);
				}

				// Implicit VR always uses a 4-byte length; with no definition the VR stays
				// vrUnknown.
				dicomLength = ReadInt();
			}

			// Example before any DICOM evidence: an unknown tag with unknown VR and length 1000
			// fails; with length 12 it passes, but the flag stays false.
			if (!seemsDICOMStream)
			{
				if ((null != adef) && (dicomRepresentation != (Int32)DorlelioValueRepresentation.vrUnknown))
				{
					seemsDICOMStream = true;
				}
				else if ((null == adef) && (dicomRepresentation == (Int32)DorlelioValueRepresentation.vrUnknown))
				{
					if ((dicomLength > 256) || (dicomLength <= 0))
					{
						Failure("This doesn't look like a DICOM stream", null);
					}
				}
			}


			byte[] dicomValue = null;
			// Check for RecognitionCodes, they are special cases, since they
			//  might be treated as dynamically allocated attributes
		
			if (IsRecognitionCode(group, element))
			{
				dicomRepresentation = (Int32)DorlelioValueRepresentation.vrLongString;
				dorlelioRepresentation = dorlelioStringRepresentation;

				dicomValue = ReadBytes(dicomLength);		// Just copy it.
				string recognitionCodeName = BytesToString(dicomValue);
				element = AddRecognitionCode(group, element, recognitionCodeName);
				tag = GetTag(group, element);

				// save info if section belongs to 'ELSCINT1'. to improve some decoding failures later
				if ((null != recognitionCodeName) && transferSyntax.AllowIllegalDICOM &&
					recognitionCodeName.Equals("ELSCINT1"))
				{
					// For that one private creator name, and only when illegal DICOM is allowed,
					// the block base is recorded per group (new element << 8, e.g. 0x12 gives
					// 0x1200) for the lenient decoding below.
					if (null == thePrivateCreatorGroups)
						thePrivateCreatorGroups = new Zentevik.EvvaVex.Private.Base.Utilities.Collections.UIntKeyDictionary<List<Int32>>();
					List<Int32> myRecognitionCodes;
					if (!thePrivateCreatorGroups.TryGetValue(group, out myRecognitionCodes))
					{
						myRecognitionCodes = new List<int>();
						thePrivateCreatorGroups.Add(group, myRecognitionCodes);
					}
					myRecognitionCodes.Add(element << 8);
				}
			}
		
			// OK, Build the attribute
			attr.Init(tag, dataDictionary);
			
			// Defaults to the current syntax; a UN attribute gets its own syntax for any nested
			// content.
			IDICOMTransferSyntax itsSyntax = transferSyntax;

			if (dicomRepresentation == (Int32)DorlelioValueRepresentation.vrUnknown)
			{
				// With an unknown VR, element 0000 is a UL group length; an undefined length other
				// than pixel data is a sequence; otherwise the VR comes from the dictionary
				// definition when one matched.
				if (element == 0)
				{
					// group length
					dicomRepresentation = (Int32)DorlelioValueRepresentation.vrUnsignedLong;
					dorlelioRepresentation = dorlelioGroupLengthRepresentation;
				}
				else if ((dicomLength == -1) && (tag != PHI_DICOM.TagPixelData))
				{
					dicomRepresentation = (Int32)DorlelioValueRepresentation.vrSequence;
				}
				else if (dorlelioRepresentation != -1)
				{
					if ((tag & 0xFF00FFFFU) == 0x50003000U)
						dicomRepresentation = GetmodifiedDicomVR(tag);
					else
						dicomRepresentation = DictionaryUtil.DefaultVRForImplicitVR(tag, adef.DICOMRepresentation);
				}
				
				// Nested content of a UN value is read as implicit VR little endian, keeping the
				// current compression format and broker context.
				itsSyntax = new DICOMTransferSyntax();
				// we want no more tag confusion in sequences:
				itsSyntax.Init(false, false, transferSyntax.CompressFormat, transferSyntax.CompressorBrokerContext);
			}

			attr.TransferSyntax = itsSyntax;

			// A group length that the dictionary does not define, read with explicit VR, still
			// gets the group length representation.
			if (dorlelioRepresentation == -1 && element == 0 && dicomRepresentation == (Int32)DorlelioValueRepresentation.vrUnsignedLong)
			{
				dorlelioRepresentation = dorlelioGroupLengthRepresentation;
			}
			// A tag the dictionary does not know (a private attribute) takes the representation of the VR it came with (UN: bytes).
			if (dorlelioRepresentation == -1 && null == adef)
				dorlelioRepresentation = DictionaryUtil.MatchingDorlelioVR(tag, dicomRepresentation, -1, -1, false);
			attr.DICOMRepresentation = dicomRepresentation;
			
			if (dorlelioRepresentation != -1)
				attr.DORLELIORepresentation = dorlelioRepresentation;

			attr.OffsetInStream = curOffset;

			// Special case Item and Sequence.
			// Item Delimiter Item and Seq Delimiter Item must have length zero.
			if (dicomLength == -1 && tag != PHI_DICOM.TagPixelData)
			{
				// Read Item or sequences recursively.
				if (dicomRepresentation != (Int32)DorlelioValueRepresentation.vrSequence)
					Violation("Length -1 but not Sequence or PixelData");

				// An undefined length that is not pixel data must be a sequence. Its items are
				// read recursively under itsSyntax, and the outer syntax and byte order are
				// restored before this attribute continues.
				IDICOMTransferSyntax saveSyntax = transferSyntax;

				transferSyntax = itsSyntax;
				useBigEndianSwaping = transferSyntax.UseBigEndian;

					IDataObject[] nestedArray = ReadDataObjectArray();
				
					transferSyntax = saveSyntax;
					useBigEndianSwaping = transferSyntax.UseBigEndian;

				IDataObjectArray dhr = null;
				
				// An empty sequence leaves Value unset rather than storing an empty array.
				if (nestedArray.Length > 0)
				{
					dhr = new DICOMDataObjectArray();
					dhr.Init(nestedArray.Length);
					dhr.SetElementsRange(0, nestedArray.Length - 1, nestedArray);

					attr.Value = dhr;
				}

				if (null != dhr)
				{
					Int32 itemsRead = dhr.NrOfElements;
					for (Int32 i = 0; i < itemsRead; ++i)
					{
						// Items whose type is still "FOREIGN" get their type deduced from the
						// sequence tag.
						IPkgDataObject pkgDataObject = dhr.get_Element(i) as IPkgDataObject;
						if ((null != pkgDataObject) && (pkgDataObject.Type == "FOREIGN"))
						{
							pkgDataObject.DeduceTypeFromTag(tag, null);
						}
					}
				}
			}
			else if (attr.IsBulkDataAttribute)
			{
				// Bulk vr's
				bool mSwap = ((dicomRepresentation == (Int32)DorlelioValueRepresentation.vrOtherWordString || dicomRepresentation == (Int32)DorlelioValueRepresentation.vrOtherFloatString) && useBigEndianSwaping);
				// Swapped OW or OF data must be byte-swapped while read, so it is never read
				// lazily; lazy reading also requires that no bulk factory is set.
				bool readLazy = false;

				if (lazyBulkDataEnabled
					&& (null == bulkDataFactory)
					&& !mSwap)
				{
					// Lazy reading applies only to pixel data and the payload tag; other bulk
					// values are read below.
					if (tag == PHI_DICOM.TagPixelData || tag == PayloadStreamTag)
					{
						// An undefined length here means encapsulated pixel data, which takes the
						// compressed lazy path.
						attr.Value = LazyBulkData(dicomLength, dicomLength == -1);
						lazyBulkDataJustRead = true;
						readLazy = true;
					}
				}

				if (!readLazy)
				{
					// can't do lazy:
					if (dicomLength == -1)
					{
						// Encapsulated data is decompressed in full into a bulk object.
						attr.Value = ReadCompressedPixelDataAsBulk(tag);
						// Decompressed, the pixel data is native: OW for more than 8 bits allocated, not the OB of its encapsulated form.
						if (bitsAllocated > 8) attr.DICOMRepresentation = (Int32)DorlelioValueRepresentation.vrOtherWordString;
					}
					else
					{
						// A fixed-length bulk value is read now, swapped if needed.
						attr.Value = ReadBulkData(tag, dicomLength, mSwap, dicomRepresentation);
					}
				}

			}
			else if (dicomLength == -1)
			{
				// An undefined-length attribute that is not bulk data is decoded as encapsulated
				// pixel data into a plain byte array.
				dicomValue =  ReadCompressedPixelDataAsArray();
				attr.DICOMValue = dicomValue;
			}
			else
			{
				// The variable holds the DICOM VR code. With a file path, OB or SQ values longer
				// than the threshold are file-mapped, as is every OB in group 07A1 whatever its
				// size. Example: an OB of 40000 bytes is mapped; one of 20000 bytes is read.
				Int32 dorlelioRep = attr.DICOMRepresentation;
				bool privateGroupMapped = dorlelioRep == (Int32)DorlelioValueRepresentation.vrOtherByteString && group == 0x07A1;

				if (filePath != null
					&& ( 
							(dicomLength > bulkySequenceThreshold
						    && (dorlelioRep == (Int32)DorlelioValueRepresentation.vrOtherByteString || dorlelioRep == (Int32)DorlelioValueRepresentation.vrSequence))
						|| privateGroupMapped) 
				    )
				{
					if (LogEvent.decoding.IsOn)
						Log.LogInfo(LogEvent.decoding, "Lazy array created tag: " + Tag.ToString(tag) + " threshold:" + bulkySequenceThreshold);

					CreateFileMappedArray(attr, dicomLength, dorlelioRep);
				}
				else
				{
					// A private creator value already read above is not read a second time.
					if (dicomValue == null)
					{
						dicomValue = ReadBytes(dicomLength);
					}

					attr.DICOMValue = dicomValue;
				}
			}

			// If we previously marked the attribute as a recognition code, we must
			// potentially twiddle its containing beasts.
			// This is why ELSCINT has to be enabled in the TransferSyntax.AllowillegalDICOM settings
			if (transferSyntax.AllowIllegalDICOM && thePrivateCreatorGroups != null && thePrivateCreatorGroups.ContainsKey(group))
			{
				// For each recorded block base, an attribute with element from base to base|0xFF
				// and a character or byte VR is decoded now. Example: base 0x1200 covers 0x1234. A
				// decoding error switches the VR to UN so the raw bytes are kept.
				List<Int32> elscintGrps = thePrivateCreatorGroups[group];
				for (int i = 0; i < elscintGrps.Count; i++)
				{
					if (element >= elscintGrps[i] && element <= (elscintGrps[i] | 0x00FF)
						&& singleByteVRs.ContainsKey(attr.DICOMRepresentation))
					{

						try
						{
							object val = attr.Value; // make sure we evaluate the attribute
						}
						catch(Exception e)  
						{
							// on any kind of error we set the VR to Unknown => so we take the bytes as is,
							// since we know by detour via privatecreator that VR might be corrupt
							attr.DICOMRepresentation = (Int32)DorlelioValueRepresentation.vrUnknown;

							if (LogEvent.decoding.isOn)
							{
								string expl = "Error while decoding private attribute belonging to 'ELSCINT1'. VR might not be ok. Changing VR to UN. Caught exception: " + e.GetType().FullName;
								Log.LogInfo(LogEvent.decoding, expl, e);
							}
						}
					}
				}
			}

			// Forces decoding only for plain byte values; bulk, mapped and sequence values are
			// left as they are.
			if (decodeValuesOnTheFly && dicomValue != null)
			{
				object val = attr.Value; // read the value, and forget it.
			}

			return attr;
		}


		/// <summary>
		/// Called only for OB or SQ. The value records the file path, offset and length for later
		/// mapping, and the stream is then moved past the bytes.
		/// </summary>
		private void CreateFileMappedArray(IDICOMDataAttribute asIDICOMDataAttr, Int32 length, Int32 dicomRepresentation)
		{
			IDataAttributeValue fileMapped = null;
			if (dicomRepresentation == (Int32)DorlelioValueRepresentation.vrOtherByteString)
			{
				// determine type of stream to create best possible 'extension'
				if (inputStream is IDICOMExtensible)
					fileMapped = new DICOMExtensibleFileMappedByteArray(inputStream);
				else
					fileMapped = new DICOMFileMappedByteArray();
			}
			else if (dicomRepresentation == (Int32)DorlelioValueRepresentation.vrSequence)
			{
				// determine type of stream to create best possible 'extension'
				if (inputStream is IDICOMExtensible)
					fileMapped = new DICOMExtensibleFileMappedObjectArray(inputStream);
				else
					fileMapped = new DICOMFileMappedDataObjectArray(asIDICOMDataAttr.Tag);
			}
			if (null != fileMapped)
			{
				// A windowed file connection reports its own file offset, which can differ from
				// bytesRead; the mapping needs the position in the file.
				int offst = bytesRead; 
				WindowedReadOnlyFileConnection fileStream = inputStream as WindowedReadOnlyFileConnection;
				if (fileStream != null)
					offst = (int)fileStream.Offset;

				((IFileMappedArray)fileMapped).Init(filePath, offst, length, dataDictionary, transferSyntax);
				((IDataAttributeModifyValue)asIDICOMDataAttr).Value = fileMapped;

				// The mapping is initialized before skipping, so it gets the value's start offset.
				bytesRead += Skip(length);
			}
		}

		/// <summary>
		/// A random-access stream just moves its offset and reports the full length. Other streams
		/// are read and discarded in chunks; a chunk of zero ends early. Example: 1200000 bytes in
		/// 524288-byte chunks reads 524288, 524288 and 151424.
		/// </summary>
		private Int32 Skip(Int32 length)
		{
			Int32 retVal = 0;

			if (inputStream is IRandomAccessByteInputStream)
			{
				((IRandomAccessByteInputStream)this.inputStream).Offset += length;
				retVal = length;
			}
			else
			{
				byte[] bytes = ByteArrayCacheLargeEnough.Cache.Alloc(bulkDataChunkSize);
				Int32 reservedForLater = length;
				bool moreToRead = true;
				while (reservedForLater > 0 && moreToRead != false)
				{
					Int32 left = reservedForLater;

					if (left > bulkDataChunkSize)
						left = bulkDataChunkSize;

					left = inputStream.ReadBytesAvailable(left, 0, bytes);

					if (left > 0)
					{
						reservedForLater = reservedForLater - left;
						retVal += left;
					}
					else
					{
						moreToRead = false;
					}
				}

				ByteArrayCacheLargeEnough.Cache.Free(ref bytes);
			}

			return retVal;
		}

		/// <summary>
		/// Decompresses the whole encapsulated sequence into an array first, then hands it to a
		/// bulk object from the factory or a new DICOMBulkData. Each put interface is tried in
		/// turn; each shared and unsafe path fixes on success and aborts otherwise.
		/// </summary>
		private unsafe IBulkData ReadCompressedPixelDataAsBulk(uint tag)
		{
			byte[] array = ReadCompressedPixelDataAsArray();

			long byteCnt = array.Length;
			IBulkData bd = null;
			
			bool createdBulk = false;

			if(bulkDataFactory == null)
			{
				bd = new DICOMBulkData();
				createdBulk = true;
			}
			else
			{
				try
				{
					// A resource shortage is logged and leaves bd null, which fails just below.
					bd = bulkDataFactory.AllocBulkData(activeObject, tag, byteCnt);
				}
				catch (NotEnoughResourcesException bulkF)
				{
					Log.LogNonRecoverableError(LogEvent.decoding, "Bulk allocation fail: " + bulkF.Message, bulkF);
				}
			}

			if(bd == null)
				Failure("Could not obtain a BulkData object", null);

			// A bulk object created here takes the decoded array itself; factory memory gets a
			// copy.
			if (bd is IBulkDataMemory)
			{
				// re-use memory, copy in place and return.
				if (createdBulk)
					((IBulkDataMemory)bd).Init(array);
				else
				{
					byte[] inplace = ((IBulkDataMemory)bd).BulkDataByReference;
					System.Array.Copy(array, inplace, inplace.Length);
				}
			}
			else if (bd is IBulkDataProcessSharedPut)
			{
				// try in-place data
				IBulkDataProcessSharedPut preal = (IBulkDataProcessSharedPut)bd;
				// setFixed makes the finally block abort the shared put when anything before the
				// fix throws.
				bool setFixed = false;
				try
				{
					byte[] target = preal.ProcessSharedBulkPutRef;

					try
					{
						System.Array.Copy(array, target, byteCnt);
					}
					catch (ArgumentException e)
					{
						Failure("BulkProcessSharedPut failed, Caught exception: " + e.GetType().FullName, e);
					}

					preal.ActualSizeProcessShared = byteCnt;
					preal.FixProcessShared();
					setFixed = true;

					if (preal is IBulkDataProcessSharedAccess)
						((IBulkDataProcessSharedAccess)preal).ReleaseProcessSharedBulkRef();
				}
				finally
				{
					if (!setFixed)
						preal.AbortProcessShared();
				}
			}
			else if (bd is IBulkDataStreamPut)
			{
				// try streaming
				IBulkDataStreamPut preal = (IBulkDataStreamPut)bd;

				try
				{
					preal.PutBulk(byteCnt, array);
				}
				catch (Exception e)
				{
					preal.AbortStream();
					Failure("BulkStreamPut failed, Caught exception: " + e.GetType().FullName, e);
				}
				preal.FixStream();
			}
			else if (bd is IBulkDataSystemSharedPutUnsafe)
			{
				// try this in-place unsafe mode
				IBulkDataSystemSharedPutUnsafe preal = (IBulkDataSystemSharedPutUnsafe)bd;
				bool setFixed = false;
				try
				{
					IntPtr target = preal.SystemSharedUnsafeBulkPutRef;
					try
					{
						// The checked cast throws OverflowException for counts above
						// Int32.MaxValue instead of truncating them.
						System.Runtime.InteropServices.Marshal.Copy(array, 0, target, checked((Int32)byteCnt));
						
					}
					catch (ArgumentOutOfRangeException e)
					{
						Failure("BulkSystemSharedPutUnsafe failed, Caught exception: " + e.GetType().FullName, e);
					}
					preal.ActualSizeSystemSharedUnsafe = byteCnt;
					preal.FixSystemSharedUnsafe();
					setFixed = true;
					if (preal is IBulkDataSystemSharedAccessUnsafe)
						((IBulkDataSystemSharedAccessUnsafe)preal).ReleaseSystemSharedUnsafeBulkRef();
				}
				finally
				{
					if (!setFixed)
						preal.AbortSystemSharedUnsafe();
				}
			}
			else if (bd is IBulkDataProcessSharedPutUnsafe)
			{
				IBulkDataProcessSharedPutUnsafe preal = (IBulkDataProcessSharedPutUnsafe)bd;
				bool setFixed = false;
				try
				{
					IntPtr target = preal.ProcessSharedUnsafeBulkPutRef;
					try
					{
						System.Runtime.InteropServices.Marshal.Copy(array, 0, target, checked((Int32)byteCnt));
					}
					catch (ArgumentOutOfRangeException e)
					{
						Failure("BulkProcessSharedPutUnsafe failed, Caught exception: " + e.GetType().FullName, e);
					}
					preal.ActualSizeProcessSharedUnsafe = byteCnt;
					preal.FixProcessSharedUnsafe();
					setFixed = true;
					if (preal is IBulkDataProcessSharedAccessUnsafe)
						((IBulkDataProcessSharedAccessUnsafe)preal).ReleaseProcessSharedUnsafeBulkRef();
				}
				finally
				{
					if (!setFixed)
						preal.AbortProcessSharedUnsafe();
				}
			}
			else if (bd is IBulkDataStreamPutUnsafe)
			{
				// try streaming unsafe
				IBulkDataStreamPutUnsafe preal = (IBulkDataStreamPutUnsafe)bd;
					try
					{
						fixed (byte* nat = array)
						{
							preal.PutBulkUnsafe(byteCnt, ((System.IntPtr)((void*)nat)));
						}
					}
					catch (Exception e)
					{
						((IBulkDataStreamPut)preal).AbortStream();
						Failure("BulkStreamPut (unsafe) failed, Caught exception: " + e.GetType().FullName, e);
					}
				((IBulkDataStreamPut)preal).FixStream();
			}
			else
				Failure("BulkData has no put interface", null);

			return bd;
		}

		/// <summary>
		/// A missing attribute fails with its tag in the message rather than returning null.
		/// </summary>
		private IDataAttributeValue GetAttributeValueOrFail(IDataObject dataObject, uint tag)
		{
			IDataAttributeValue retVal = null;

			retVal = dataObject.GetAttributeValue(tag);

			if(retVal == null)
				Failure("Not Enough information/Missing attributes in input object: " + Tag.ToString(tag), null);

			return retVal;
		}

		/// <summary>
		/// Returns the Photometric Interpretation the decompressor will produce, or null when it
		/// keeps the original.
		/// </summary>
		private String CreateDecompressorEngine(int frameSize)
		{
			decompressorEngine = new CompressDecompressEngine();

			string decompressedImageInterpretation =  decompressorEngine.InitDecompressorEngine(transferSyntax.TransferSyntaxUID, bitsAllocated,
				imageInterpretation, planarConfiguration, frameSize);

			return decompressedImageInterpretation;
		}	

		/// <summary>
		/// Must run after the image attributes are in activeObject, which holds when they precede
		/// the pixel data. For compressed syntaxes it copies them into fields and creates the
		/// decompressor; otherwise it clears the dimensions.
		/// </summary>
		protected void SetDecompressorSpecificValues()
		{
			this.compressSyntax = transferSyntax.IsCompressed;

			if (LogEvent.decompressor.isOn)
				Log.LogInfo(LogEvent.decompressor, "Setup Decompressor for " + transferSyntax.CompressorBrokerContext);

			// Per-image frame accounting starts over here.
			picSizeSoFar = 0;

			if	(compressSyntax)
			{
				// Get Image attributes.
				IDataAttributeValue attrValue;
				string errExp;

				try
				{	
					attrValue = GetAttributeValueOrFail(activeObject, PHI_DICOM.TagRows);
					rows = ((IUInt16)attrValue).Value;

					attrValue = GetAttributeValueOrFail(activeObject, PHI_DICOM.TagColumns);
					cols = ((IUInt16)attrValue).Value;

					attrValue = GetAttributeValueOrFail(activeObject, SamplesPerPixelTag);
					componentsInScan = ((IUInt16)attrValue).Value;

					attrValue = GetAttributeValueOrFail(activeObject, PHI_DICOM.TagBitsAllocated);
					bitsAllocated = ((IUInt16)attrValue).Value;
					// Integer division: 16 bits allocated give 2 bytes, 12 give 1.
					bytePerPixel = bitsAllocated / 8;

					attrValue = GetAttributeValueOrFail(activeObject, BitsStoredTag);
					pixelDepth = ((IUInt16)attrValue).Value;

					// Without Number of Frames, the image counts as one frame.
					numberOfFrames = 1;
					if (activeObject.HasAttribute(PHI_DICOM.TagNumberOfFrames))
						numberOfFrames = DAIUtil.GetInt32Value(activeObject, PHI_DICOM.TagNumberOfFrames);

					isMultiFrame = numberOfFrames > 1;

					attrValue = GetAttributeValueOrFail(activeObject, PHI_DICOM.TagPhotometricInterpretation);
					imageInterpretation = ((IString)attrValue).Value;

					// PlanarConfiguration :: Pixel interleaved is needed only for
					// more that one component in scan. Can be absent otherwise.
					if (componentsInScan > 1)
					{
						// Only needed with more than one sample per pixel; otherwise the field
						// keeps its earlier value.
						attrValue = GetAttributeValueOrFail(activeObject, PHI_DICOM.TagPlanarConfiguration);
						planarConfiguration = (Int16)((IUInt16)attrValue).Value;
					}
				}
				catch (FailException)
				{
					// Missing-attribute failures pass through unchanged; other errors, such as a
					// cast to the wrong value type, are wrapped with a description.
					throw;
				}
				catch (Exception e)
				{
					errExp = "Couldn't set the Decompressor specific values, Caught exception: " + e.GetType().FullName;
					Failure(errExp, e);
				}

				string newInterpretation = null;
				// Taken before the interpretation may change, for comparison in the log below.
				int originalFramesSize = MultiFrameUtils.GetFrameSize(activeObject);
				try
				{
					newInterpretation = CreateDecompressorEngine(originalFramesSize);
				}
				catch (FailException exc)
				{
					// Check if the object can be decompressed somehow by a secondary dictionary model. If not skip it.
					string sopClassUID = DAIUtil.GetStringValue(activeObject, SOPClassUIDTag);
					// When the engine cannot be created, the object is only rejected with a
					// specific failure if no secondary dictionary knows its SOP class; otherwise
					// the original failure is rethrown.
					bool supportedByKnownProviderModel = CheckSOPSupportInSecondary(sopClassUID);

					if (!supportedByKnownProviderModel)
					{
						string failExpl = "Skip foreign object because  no objectType mapping for SOP Class UID " + sopClassUID;
						if (LogEvent.decoding.isOn)
							Log.LogInfo(LogEvent.decoding, failExpl);
						throw new FailException(failExpl, exc, 4098, 4101);
					}
					else // rethrow
					{
						throw;
					}
				}
				// If the decompressor changes the interpretation,
				// rewrite the attribute
				if (newInterpretation != null)
				{
					// The new interpretation is written into activeObject before frameSize is
					// recomputed, because the frame size is derived from the object's attributes,
					// including this one.
					string[] PhotInt = new string[1];
					PhotInt[0] = newInterpretation;

					((IDataObjectWriteAccess)activeObject).SetString(PHI_DICOM.TagPhotometricInterpretation, dorlelioStringRepresentation, -1, PhotInt);
				}

				// make ptr-size calculation consistent with PixelDataSize depending on dictionary settings
				frameSize = MultiFrameUtils.GetFrameSize(activeObject);

				if (LogEvent.decompressor.isOn)
				{
					Log.LogInfo(LogEvent.decompressor, "  R x C: " + rows + " x " + cols + "; Bits stored/alloc: "
							+ pixelDepth + " in " + bitsAllocated + " bits;" +
								(isMultiFrame ? " Multiframe with " + numberOfFrames + " frames" : " SingleFrame"));
					Log.LogInfo(LogEvent.decompressor, "  Photometric Interpretation: " + imageInterpretation 
									+ ((newInterpretation != null) ? "; New Photometric Interpretation: " + newInterpretation : "")
									+ ((planarConfiguration == 0) ? "; Pixel Interleaved" : "; Plane Interleaved")
									);
					if (frameSize != originalFramesSize)
						Log.LogInfo(LogEvent.decompressor, "  ***WARNING**** Due to changed Photometric Interpretation, frameSize changed from "
							+ originalFramesSize + "into " + frameSize);
				}
			}
			else
			{
				// Without compression the decompression fields are not used; the dimensions are
				// cleared.
				rows = 0;
				cols = 0;
				pixelDepth = 0;
				isMultiFrame = false;
			}	
		}

		/// <summary>
		/// Check if one of the secondary dictionaries is able to provide the object type by SOPClassUID
		/// </summary>
		private bool CheckSOPSupportInSecondary(String sopClassUID)
		{
			// True when some secondary dictionary maps the UID to an object type that it also
			// defines.
			bool found = false;
			if (sopClassUID != null && dataDictionary is IMultiDataDictionary)
			{
				IDataDictionary[] secondaryDicTionaries = ((IMultiDataDictionary)dataDictionary).SecondaryDataDictionaries;
				if (secondaryDicTionaries != null)
				{
					for (int i = 0; i < secondaryDicTionaries.Length; i++)
					{
						String objectType = null;
						if (secondaryDicTionaries[i] is ISopTypeMapping)
						{
							objectType = ((ISopTypeMapping)secondaryDicTionaries[i]).SopClassUIDToDataObjectType(sopClassUID); 
						}
						
						// Check if the object type exists in the dictionary
						if (objectType != null)
						{
							if (secondaryDicTionaries[i].GetObjectTypeDefinition(objectType) != null)
							{
								found = true;
								break;
							}
						}
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Decompress an "encapsulated" Pixel data "stream" to array (as opposed to bulk)
		/// </summary>
		/// <returns>A byte array with decoded contents</returns>
		private byte[] ReadCompressedPixelDataAsArray()
		{
			// Reads items until the sequence delimiter. The first item, the offset table, is
			// discarded; later items go to the decompressor, which fills one frame buffer at a
			// time. Example: three frames of 524288 bytes are expected to total 1572864 bytes.
			System.Collections.ArrayList alreadyDecodedFrames = new System.Collections.ArrayList(10);  

			bool sequenceDelimiterItemTagFound = false;  // done when zero length SEQ_DEL_ITEM_TAG is read
			bool firstItem = true;   // skip the offset table item
			if (LogEvent.decompressor.isOn)
				Log.LogInfo(LogEvent.decompressor, "Reading compressed Pixel as Array");

			SetDecompressorSpecificValues();

			int framesSize = 0;  
			byte[] decompressedFrame = null; 
			
			while (! sequenceDelimiterItemTagFound)
			{
				ushort group = (ushort)ReadUnsignedShort();
				ushort element = (ushort)ReadUnsignedShort();
				uint tag = GetTag(group, element);

				if (tag == PHI_DICOM.TagItem)
				{
					int itemLength = ReadInt();				// uint 4 byte value

					byte[] framepart = null;

					// Zero-length items are skipped; the cached buffer may be longer than the
					// item, so the item length is passed on explicitly.
					if (itemLength > 0)
					{
						EnsureAvailable(itemLength);
						framepart = ByteArrayCacheLargeEnough.Cache.Alloc(itemLength);
						this.inputStream.ReadBytesExact(itemLength, 0, framepart);
						this.bytesRead += itemLength;
					}

					if (firstItem)
						firstItem = false;
					else if (itemLength > 0)
					{
						// A frame buffer of exactly frameSize bytes is taken on demand and filled
						// across as many items as the frame needs.
						if (decompressedFrame == null)
							decompressedFrame = ByteArrayCacheExactSize.Cache.Alloc(frameSize);

						framesSize += decompressorEngine.Decompress(framepart, itemLength, ref decompressedFrame, framesSize);
						// A frame is complete only when the output count equals frameSize exactly;
						// the engine is then reinitialized for the next frame.
						if (framesSize == frameSize)
						{
							alreadyDecodedFrames.Add(decompressedFrame);
							this.picSizeSoFar += framesSize;
							decompressorEngine.ReInit();
							++(this.framesSoFar);
							framesSize = 0;
							decompressedFrame = null;

							if (LogEvent.decompressor.isOn)
								Log.LogInfo(LogEvent.decompressor, "# frames Decompressed so far     :" + framesSoFar);
						}
					}

					// Item buffers go back to their cache after each item; completed frame buffers
					// are kept.
					if (framepart != null)
					{
						ByteArrayCacheLargeEnough.Cache.Free(ref framepart);
						framepart = null;
					}
				}
				else if (tag == PHI_DICOM.TagSequenceDelimitationItem)
				{
					if (LogEvent.decompressor.isOn)
						Log.LogInfo(LogEvent.decompressor, "SEQUENCE_DELIMITER_TAG found End of input data detected");

					sequenceDelimiterItemTagFound = true;
					// The size check runs before the delimiter's length is read.
					if (picSizeSoFar != (frameSize * this.numberOfFrames))
					{
						string message = "Bulk data: total picture size differs from Bytes read sofar "
							+ " \n\t\t [ Expected bulk size :" + frameSize * this.numberOfFrames
							+ "]\n\t\t [ Actual bulk supplied :" + picSizeSoFar
							+ "]\n\t\t [ Expected number of frames :" + this.numberOfFrames
							+ "]\n\t\t [Actual number of frames :" + framesSoFar
							+ "]";
						Log.LogNonRecoverableError(LogEvent.decompressor, message);
						Failure(message, null);
					}

					// The delimiter's 4-byte length must be zero.
					int itemLength = ReadInt();  // 32 bit uint, must be zero
					if (itemLength != 0)
					{
						Violation("Did expect zero-length for SEQUENCE_DELIMITER_TAG when reading compressed pixel data");
					}
				}
				else
				{
					Violation("Did expect ITEM_TAG or SEQUENCE_DELIMITER_TAG when reading compressed pixel data");
				}
			}

			// The engine is dropped; the next image creates its own.
			decompressorEngine = null;

			// No frames give an empty array, and a single frame is returned as it is. Several
			// frames are concatenated, and their pieces go back to the exact-size cache.
			if (alreadyDecodedFrames.Count == 0)
			{
				return new byte[0];
			}
			else if (alreadyDecodedFrames.Count == 1)
				return (byte[])alreadyDecodedFrames[0];

			Int32 totalBytesInArray = 0;

			// Concatenate the frames into one array.
			for (int i = 0; i < alreadyDecodedFrames.Count; i++)
				totalBytesInArray = totalBytesInArray + ((byte[])alreadyDecodedFrames[i]).Length;
			byte[] totalArray = new byte[totalBytesInArray];;
			Int32 pieceCtr = 0;
			for (int i = 0; i < alreadyDecodedFrames.Count; i++)
			{
				byte[] piece;

				piece = (byte[])alreadyDecodedFrames[i];
				Int32 len = piece.Length;
				System.Buffer.BlockCopy(piece, 0, totalArray, pieceCtr, len);
				pieceCtr = pieceCtr + len;
				ByteArrayCacheExactSize.Cache.Free(ref piece);
			}
			
			return totalArray;
		}

		/// <summary>
		/// Reads a fixed-length bulk value into storage chosen by factory, configuration and
		/// selectBulkMask, swapping OW or OF bytes when asked. The count actually read must equal
		/// length or the read fails. The stream is read directly, so bytesRead is advanced once at
		/// the end.
		/// </summary>
		protected virtual unsafe IBulkData ReadBulkData(uint tag, int length, bool mustSwap, int dicomRepresentation)
		{
			IBulkData bd = null;

			// Observed Number of bytes actually read. If actualLength != length,
			// an error has occured, and a bulkdata violation exception will be thrown
			int actualLength = 0;

			// A negative length, other than the undefined -1 handled elsewhere, is a format
			// violation.
			if (length < 0)
				Violation("Negative length for bulk data attribute " + Tag.ToString(tag));

			EnsureAvailable(length);

			if (bulkDataFactory == null)
			{
				// Without a factory, a memory bulk of exactly length bytes is used.
				bd = new DICOMBulkData();
				((IBulkDataMemory)bd).Init(length);
			}
			else
			{
				#region extra
				// Switched by configuration and off by default: the value is mapped from the file
				// at the stream's current offset, the input stream is closed, and the mapped bulk
				// is returned without reading.
				if (!mustSwap
					&& lazyBulkDataEnabled
					&& (bulkDataFactory != null)
					&& (bulkDataFactory is IConfigSharedMemoryFactory)
					&& (bulkDataFactory is IBulkDataFactorySharedMemory)
					&& (inputStream is FileConnection)
					&& Wall.GetBoolean(myWall, "SharedMemoryOnFile", false)) // off by default
				{
					string fileName = ((FileConnection)(inputStream)).FileName;
					long offset = ((FileConnection)(inputStream)).Offset;
					ISharedMemoryFactory sharedMem = ((IConfigSharedMemoryFactory)(bulkDataFactory)).SharedMemoryFactory;
					if (inputStream is IIOControl)
						((IIOControl)inputStream).Close();

					ISharedMemory sh = sharedMem.CreateSharedMemoryUsingFileWithShortLabel(null, length, fileName, fileName, System.IO.FileAccess.Read, offset);
					IBulkData xtra = ((IBulkDataFactorySharedMemory)bulkDataFactory).GetBulkWith(sh);
					if (!xtra.IsFixed)
						((IBulkDataSystemSharedPutUnsafe)xtra).FixSystemSharedUnsafe();

					if (LogEvent.unknown.isOn)
						Log.LogInfo(LogEvent.unknown, "BulkData " + xtra.Size + " via direct memory mapped shared memory: file " + fileName + " with offset " + offset + " and length " + length);

					return xtra;
				}
				else if ((bulkDataFactory != null)
					&& (bulkDataFactory is IConfigSharedMemoryFactory)
					&& (bulkDataFactory is IBulkDataFactorySharedMemory)
					&& (inputStream is FileConnection)
					&& Wall.GetBoolean(myWall, "SharedMemoryTryReuse", false)
					)
				{
					// try to open the shared bulkdata before allocating
					string fileName = ((FileConnection)(inputStream)).FileName;
					ISharedMemoryFactory sharedMem = ((IConfigSharedMemoryFactory)(bulkDataFactory)).SharedMemoryFactory;
					// Shared memory is looked up by file name. An existing entry is reused, the
					// stream is closed and the entry returned; otherwise new memory is created and
					// filled below.
					ISharedMemory sh = sharedMem.GetSharedMemory(fileName);
					bool isReused = sh != null;
					if (!isReused)
						sh = sharedMem.CreateSharedMemory(null, length, fileName);
					IBulkData xtra = ((IBulkDataFactorySharedMemory)bulkDataFactory).GetBulkWith(sh);
					if (LogEvent.unknown.isOn)
						Log.LogInfo(LogEvent.unknown, "BulkData " + xtra.Size + " via publish/share: " + ((isReused) ? "reuse existing" : "first publish"));
					if (isReused)
					{
						if (inputStream is IIOControl)
							((IIOControl)inputStream).Close();
						return xtra;
					}
					bd = xtra; // first publish: fill this shared memory
				}
				else
				{
					// Default path: the factory allocates for the active object and tag.
					try
					{
						bd = bulkDataFactory.AllocBulkData(activeObject, tag, length);
					}
					catch (NotEnoughResourcesException bulkF)
					{
						Log.LogNonRecoverableError(LogEvent.decoding, "Bulk allocation fail: " + bulkF.Message, bulkF);
					}
				}

				#endregion
			}

			if (bd == null)
				Failure("Could not obtain a BulkData object", null);

			// Memory bulk: bytes go straight into its buffer.
			if (((selectBulkMask & 0x1) != 0) && (bd is IBulkDataMemory))
			{
				byte[] buffer = ((IBulkDataMemory)bd).BulkDataByReference;
				actualLength = inputStream.ReadBytesExact(length, 0, buffer);
				if (mustSwap)
					DICOMDataObjectOutputStream.SwapBytes(length, buffer, dicomRepresentation);
			}
			else if (((selectBulkMask & 0x2) != 0) && (bd is IBulkDataProcessSharedPut))
			{
				IBulkDataProcessSharedPut preal = (IBulkDataProcessSharedPut)bd;
				byte[] buffer = preal.ProcessSharedBulkPutRef;
				actualLength = inputStream.ReadBytesExact(length, 0, buffer);
				if (mustSwap)
					DICOMDataObjectOutputStream.SwapBytes(length, buffer, dicomRepresentation);

				// The shared buffer is fixed only when every byte arrived, otherwise aborted.
				if (actualLength == length)
					preal.FixProcessShared();
				else
					preal.AbortProcessShared();
			}
			else if (((selectBulkMask & 0x4) != 0) && (bd is IBulkDataStreamPut))
			{
				IBulkDataStreamPut preal = (IBulkDataStreamPut)bd;
				// Chunked streaming. When swapping, each chunk is read in full so swapping sees
				// whole words; otherwise ReadBytesAvailable may return fewer bytes, and zero ends
				// the loop.
				byte[] buffer = ByteArrayCacheLargeEnough.Cache.Alloc(bulkDataChunkSize);
				Int32 reservedForLater = length;
				bool moreToRead = true;

				while ((reservedForLater > 0) && (moreToRead != false))
				{
					Int32 toRead = reservedForLater;

					if (toRead > bulkDataChunkSize)
						toRead = bulkDataChunkSize;

					if (mustSwap)
						toRead = inputStream.ReadBytesExact(toRead, 0, buffer);
					else
						toRead = inputStream.ReadBytesAvailable(toRead, 0, buffer);

					if (toRead > 0)
					{
						if (mustSwap)
							DICOMDataObjectOutputStream.SwapBytes(toRead, buffer, dicomRepresentation);

						try
						{
							preal.PutBulk(toRead, buffer);
						}
						catch (Exception e)
						{
							preal.AbortStream();
							Failure("Bulk put failed, Caught exception: " + e.GetType().FullName, e);
						}

						reservedForLater -= toRead;
						actualLength += toRead;
					}
					else
					{
						moreToRead = false;
					}
				}

				// A short stream is aborted; the count check below then fails the read.
				if (actualLength == length)
					preal.FixStream();
				else
					preal.AbortStream();

				ByteArrayCacheLargeEnough.Cache.Free(ref buffer);
			}
			else if (((selectBulkMask & 0x8) != 0) && (bd is IBulkDataSystemSharedPutUnsafe))
			{
				IBulkDataSystemSharedPutUnsafe preal = (IBulkDataSystemSharedPutUnsafe)bd;
				IntPtr buffer = preal.SystemSharedUnsafeBulkPutRef;
				// The unsafe target is filled by reading the whole value into a managed buffer and
				// copying it over with Marshal.Copy.
				byte[] localBuffer  = ByteArrayCacheLargeEnough.Cache.Alloc(length);
				actualLength = inputStream.ReadBytesExact(length, 0, localBuffer);

				if (mustSwap)
					DICOMDataObjectOutputStream.SwapBytes(length, localBuffer, dicomRepresentation);
				try
				{
					System.Runtime.InteropServices.Marshal.Copy(localBuffer, 0, buffer, length);
				}
				catch (System.Exception e)
				{
					preal.AbortSystemSharedUnsafe();
					Failure("BulkSystemSharedPut (unsafe) failed, Caught exception: " + e.GetType().FullName, e);
				}

				if (actualLength == length)
				{
					preal.ActualSizeSystemSharedUnsafe = actualLength;
					preal.FixSystemSharedUnsafe();
				}
				else
					preal.AbortSystemSharedUnsafe();

				ByteArrayCacheLargeEnough.Cache.Free(ref localBuffer);
			}
			else if (((selectBulkMask & 0x10) != 0) && (bd is IBulkDataProcessSharedPutUnsafe))
			{
				IBulkDataProcessSharedPutUnsafe preal = (IBulkDataProcessSharedPutUnsafe)bd;
				IntPtr buffer = preal.ProcessSharedUnsafeBulkPutRef;
				byte[] localBuffer = ByteArrayCacheLargeEnough.Cache.Alloc(length);
				actualLength = inputStream.ReadBytesExact(length, 0, localBuffer);

				if (mustSwap)
					DICOMDataObjectOutputStream.SwapBytes(length, localBuffer, dicomRepresentation);
				try
				{
					System.Runtime.InteropServices.Marshal.Copy(localBuffer, 0, buffer, length);
				}
				catch (System.Exception e)
				{
					preal.AbortProcessSharedUnsafe();
					Failure("BulkProcessSharedPut (unsafe) failed, Caught exception: " + e.GetType().FullName, e);
				}

				if (actualLength == length)
				{
					preal.ActualSizeProcessSharedUnsafe = actualLength;
					preal.FixProcessSharedUnsafe();
				}
				else
					preal.AbortProcessSharedUnsafe();

				ByteArrayCacheLargeEnough.Cache.Free(ref localBuffer);
			}
			else if (((selectBulkMask & 0x20) != 0) &&  (bd is IBulkDataStreamPutUnsafe))
			{
				IBulkDataStreamPutUnsafe preal = (IBulkDataStreamPutUnsafe)bd;
				byte[] buffer = ByteArrayCacheLargeEnough.Cache.Alloc(bulkDataChunkSize);
				Int32 reservedForLater = length;
				bool moreToRead = true;

				while ((reservedForLater > 0) && (moreToRead != false))
				{
					Int32 toRead = reservedForLater;

					if (toRead > bulkDataChunkSize)
						toRead = bulkDataChunkSize;

					if (mustSwap)
						toRead = inputStream.ReadBytesExact(toRead, 0, buffer);
					else
						toRead = inputStream.ReadBytesAvailable(toRead, 0, buffer);

					if (toRead > 0)
					{
						if (mustSwap)
							DICOMDataObjectOutputStream.SwapBytes(toRead, buffer, dicomRepresentation);

						try
						{
							fixed (byte* safebuffer = buffer)
								{
									preal.PutBulkUnsafe(toRead, ((System.IntPtr)((void*)safebuffer)));
								}
						}
						catch (Exception e)
						{
							((IBulkDataStreamPut)preal).AbortStream();
							Failure("BulkStreamPut (unsafe) fail, Caught exception: " + e.GetType().FullName, e);
						}

						reservedForLater -= toRead;
						actualLength += toRead;
					}
					else
					{
						moreToRead = false;
					}
				}

				if (actualLength == length)
					((IBulkDataStreamPut)preal).FixStream();
				else
					((IBulkDataStreamPut)preal).AbortStream();

				ByteArrayCacheLargeEnough.Cache.Free(ref buffer);
			}
			else if (bd is IFileMappedBulkData)
			{
				// The data is mapped from the file; just skip reading it.
				actualLength += Skip(length);
			}
			else
				Failure("BulkData has no put interface", null);

			// Every path except the early returns ends here; a short read fails with both counts
			// in the message.
			if (actualLength != length)
			{ // BulkData violation.
				Failure("BulkData read: didn't obtain all bytes according length, length = " + length
					+ ", actualLength = " + actualLength, null);
			}

			this.bytesRead += length;

			return bd;
		}

		/// <summary>
		/// An undefined length means encapsulated pixel data; otherwise the length is passed on as
		/// unsigned.
		/// </summary>
		protected virtual IBulkData LazyBulkData(int length, bool compressed)
		{
			if (! compressed)
				return LazyBulkDataNotCompressed((UInt32) length);
			else 
				return LazyBulkDataCompressed();
		}

		/// <summary>
		/// Tries three lazy forms in order: random access on the base stream, a random-access
		/// factory, then a stream-backed object over inputStream.
		/// </summary>
		protected virtual IBulkData LazyBulkDataNotCompressed(long lengthL)
		{
			// attempt IRandomAccess over IRandomAccessByteStream
			if (preferRandomOverStream && (baseInputStream is IRandomAccessByteInputStream))
			{
				IRandomAccessByteInputStream ras = (IRandomAccessByteInputStream)baseInputStream;
				IBulkDataRandom bulkData = new BulkDataRandom();
				bool haveInitialized = false;

				// A file connection lets the bulk object reopen the file by name.
				if (ras is FileConnection)
				{
					bulkData.Init(ras.Offset, lengthL, ras, ((FileConnection)ras).FileName);
					haveInitialized = true;
				}

				if (!haveInitialized)
				{
					FastLoadContext context = null;

					ByteInputStreamUShortArray ByteInputStreamUShortArray = ras as ByteInputStreamUShortArray;
					if (ByteInputStreamUShortArray != null)
						context = ByteInputStreamUShortArray.Piggyback as FastLoadContext;

					if (context == null)
					{
						ByteInputStreamByteArray ByteInputStreamByteArray = ras as ByteInputStreamByteArray;
						if (ByteInputStreamByteArray != null)
							context = ByteInputStreamByteArray.Piggyback as FastLoadContext;
					}

					// In a fast-load context the source is already in memory; the bulk object
					// reads from it with the file as fallback, at the stream offset minus
					// InMemoryOffset (e.g. 1000 − 200 = 800).
					if (context != null)
					{
						if (context.ManagedMemory != null)
						{
							bulkData.Init(ras.Offset, lengthL, context.ManagedMemory);
							haveInitialized = true;
						}
						else if (context.PlainMemory != null)
						{
							bulkData.Init(ras.Offset, lengthL, context.PlainMemory);
							haveInitialized = true;
						}
						if (haveInitialized)
						{
							bulkData.FallbackFile(context.SourceFilename, ras.Offset - context.InMemoryOffset);
							bulkData.AutoRealignZeroOffset = bulkData.AutoRealignZeroOffset;
							// The stream is moved to its end, so no further reading is possible
							// from it.
							ras.Offset = ras.Length;
						}
					}
				}

				if (!haveInitialized)
					bulkData.Init(ras.Offset, lengthL, ras);

				// Example: with the default bounds, a 100000-byte value is read into plain memory
				// now during an import transfer, while a 10000-byte one stays lazy.
				bool doReadInPlainMemoryNow = this.importContext
				                              && this.importContextTransferInProgress
											  && (lengthL >= importNonLazyBulkSizeLower)
											  && (lengthL <= importNonLazyBulkSizeUpper);

				if (doReadInPlainMemoryNow)
					bulkData.ReadInPlainMemory(true);

				// Outside an import, the random-access stream may be deactivated once the bulk
				// object holds what it needs.
				if (! this.importContext && randomStreamCanBeDeactivated && (ras is IDeactivate))
					((IDeactivate)ras).Deactivate();

				return bulkData;
			}

			// attempt IRandomAccess over IRandomAccessFactory
			if (preferRandomOverStream && (baseInputStream is IRandomAccessFactory))
			{
				// The factory's random-access view is used and the input stream is closed; an
				// IOException becomes a FailException.
				IRandomAccessFactory raf = (IRandomAccessFactory)baseInputStream;
				IBulkDataRandom bulkData = new BulkDataRandom();

				try
				{
					bulkData.Init(raf.Offset, lengthL, raf.RandomAccess);
					if (inputStream is IIOControl)
						((IIOControl)inputStream).Close();
				}
				catch (System.IO.IOException e)
				{
					throw new FailException("Bulk Data initialization failed, Caught exception: " + e.GetType().FullName, e);
				}
				return bulkData;
			}

			// uncompressed bulkdata still requires a dummy IBulkDataStream
			BulkDataStream lazyBulkData = new BulkDataStream();
			// The final fallback reads the value on demand from the current input stream.
			lazyBulkData.Init(inputStream, lengthL, true);
			return lazyBulkData;
		}

		/// <summary>
		/// Single-frame images in a fast-load context are decompressed at once, into the source
		/// memory when it is large enough or into a new array otherwise, with the file as fallback.
		/// All other cases return a stream that decompresses on demand.
		/// </summary>
		protected virtual IBulkData LazyBulkDataCompressed()
		{
			FastLoadContext context = null;

			if (!isMultiFrame)
			{

				ByteInputStreamUShortArray ByteInputStreamUShortArray = baseInputStream as ByteInputStreamUShortArray;
				if (ByteInputStreamUShortArray != null)
					context = ByteInputStreamUShortArray.Piggyback as FastLoadContext;

				if (context == null)
				{
					ByteInputStreamByteArray ByteInputStreamByteArray = baseInputStream as ByteInputStreamByteArray;
					if (ByteInputStreamByteArray != null)
						context = ByteInputStreamByteArray.Piggyback as FastLoadContext;
				}
			}

			if (context != null) // running in fast load context
			{
				Int32 sourceSize = 0;

				Array source = null;

				if (context.ManagedMemory != null)
					source = context.ManagedMemory.ObtainArray();
				else
					source = (Array)context.PlainMemory;

				// Size in bytes: element count times element size, e.g. ushort[1000] gives 2000.
				if (source != null) // may be inactive was already released
					sourceSize = source.Length * System.Runtime.InteropServices.Marshal.SizeOf(source.GetType().GetElementType());

				if (LogEvent.decompressor.isOn)
					Log.LogInfo(LogEvent.decompressor, "Decompress in fastload context: sourceMem: "
						+ ((context.ManagedMemory != null) ? " Managed " : " Plain ")
						+ ((source != null) ? source.GetType().ToString() : "null") + " sized like byte["
						+ sourceSize + "]");

				long offset = 0;
				long availableLength = -1;

				IRandomAccessByteInputStream ras = baseInputStream as IRandomAccessByteInputStream;
				if (ras != null)
				{
					// Offsets are taken before decoding consumes the encapsulated data.
					offset = ras.Offset - context.InMemoryOffset;
					availableLength = ras.Length - ras.Offset;
				}

				// Also runs SetDecompressorSpecificValues, which sets frameSize used below.
				byte[] decode = this.ReadCompressedPixelDataAsArray();

				bool inPlaceDecompress = sourceSize >= frameSize;

				if (LogEvent.decompressor.isOn)
					Log.LogInfo(LogEvent.decompressor, "Decompressed in fastload context: imagesize=" + frameSize + " inPlace overwrite: " + inPlaceDecompress);

				BulkDataRandom bulkData = null;

				if (inPlaceDecompress)
				{
					// Only frameSize bytes are copied into the start of the source memory.
					System.Buffer.BlockCopy(decode, 0, source, 0, frameSize);
					ByteArrayCacheExactSize.Cache.Free(ref decode);

					bulkData = new BulkDataRandom();
					if (context.ManagedMemory != null)
						bulkData.Init(0, (long)frameSize, context.ManagedMemory);
					else
						bulkData.Init(0, (long)frameSize, context.PlainMemory);
				}
				else if (context.ManagedMemory != null && context.MemoryFactory != null)
				{
					// not in place, must alloc smaller memory

					bool hack16 = (8 < bitsAllocated)
						&& (bitsAllocated <= 16)
						&& ((frameSize & 1) == 0);

					// For 9 to 16 bits allocated and an even frame size, a UInt16 array of half
					// the byte count is allocated: 524288 bytes give 262144 elements.
					Type tip = hack16 ? typeof(UInt16) : typeof(Byte);
					Int32 allocLength = frameSize / System.Runtime.InteropServices.Marshal.SizeOf(tip);

					IPrimitiveArray pa = context.MemoryFactory.CreatePrimitiveArray(null, tip, allocLength);
					Array paArray = null;
					if (pa != null)
					{
						paArray = pa.ObtainArray();
						if (paArray != null)
						{
							System.Buffer.BlockCopy(decode, 0, paArray, 0, frameSize);
							ByteArrayCacheExactSize.Cache.Free(ref decode);

							pa.ReleaseArray();
							bulkData = new BulkDataRandom();
							bulkData.Init(0, (long)frameSize, pa);

							// no more need for the context once we commit to this scheme
							((IMemoryObject)context.ManagedMemory).Destroy();
						}
					}
				}
				else
				{
					// Without a memory factory, the decoded array itself backs the bulk object.
					bulkData = new BulkDataRandom();
					bulkData.Init(0, decode.Length, decode);
				}

				// Pairs with the ObtainArray call above.
				if (context.ManagedMemory != null)
					context.ManagedMemory.ReleaseArray();

				if (bulkData != null)
				{
					if (ras != null)
						ras.Offset = ras.Length;

					// Records how to decode again from the file at the original offset.
					bulkData.FallbackFileDicomCompressed(context.SourceFilename, offset,
						transferSyntax.TransferSyntaxUID,
						componentsInScan, (UInt16)bitsAllocated, imageInterpretation,
						planarConfiguration, availableLength, false, (IPrimitiveArrayFactory)null);
					return bulkData;
				}
			}

			// Streaming path: image attributes are set up now, and the compressed stream decodes
			// from inputStream when read.
			SetDecompressorSpecificValues();

			// instance and return.

			BulkDataCompressedStream preal = new BulkDataCompressedStream();
			preal.Init(inputStream, transferSyntax.TransferSyntaxUID,
						componentsInScan, this.numberOfFrames, bitsAllocated, imageInterpretation, planarConfiguration, this.frameSize, true);

			IBulkData xtra = null;
			// Import contexts, or a disabled configuration switch, return the plain compressed
			// stream; otherwise it is wrapped for random frame access, with a file fallback when
			// reading from a file.
			if(this.importContext || !useRandomOnStream)
				xtra = preal;
			else
			{
				BulkDataRandomOnStream randomxtra = new BulkDataRandomOnStream();

				randomxtra.Init(preal, frameSize);
				FileConnection fileStream = inputStream as FileConnection;
				if (fileStream != null)
					randomxtra.FallbackFileDicomCompressed(fileStream.FileName, transferSyntax.TransferSyntaxUID,
						componentsInScan, (UInt16)bitsAllocated, imageInterpretation, planarConfiguration);

				xtra = randomxtra;
			}

			if (!this.importContext && randomStreamCanBeDeactivated && (inputStream is IDeactivate))
				((IDeactivate)inputStream).Deactivate();

			return xtra;
		}

		/// <summary>
		/// Expects a 128-byte preamble followed by "DICM". Otherwise the marked position is
		/// restored and false is returned, so reading starts at byte 0.
		/// </summary>
		public virtual bool SkipDICOMPreamble()
		{
			Mark(128 + 4);
			ReadBytes(128);
			string prefix = ReadString(4);

			if (prefix != null && prefix.Equals("DICM"))
				return true;

			// The DICOM Prefix is missing ... reset to base position
			Reset();

			return false;
		}

		/// <summary>
		/// Guesses explicit or implicit VR and byte order from the first bytes, under a 64-byte
		/// mark, and Reset at the end rewinds so decoding starts at the first attribute. A little
		/// endian implicit syntax is set first so the probes read words in little endian order.
		/// </summary>
		public virtual void DetermineTransferSyntax()
		{
			bool useExplicitVR = false;
			bool useBigEndian = false;
			bool resolvedTransferSyntax = false;

			// default dictionary
			IDICOMTransferSyntax transferSyntax = new DICOMTransferSyntax();
			transferSyntax.Init(useExplicitVR, useBigEndian);
			TransferSyntax = transferSyntax;

			// Peek first attribute to see how its encoded.

			Mark(64);
			Int32 first16BitWord = ReadUnsignedShort();
			Int32 second16BitWord = ReadUnsignedShort();
			uint tag = GetTag(first16BitWord, second16BitWord);
			Int32 valueRepresentation = 0;

			// An item header in little endian order; the bytes after it are probed for a VR code.
			if ((tag == PHI_DICOM.TagItem) ||
			    (tag == PHI_DICOM.TagItemDelimitationItem) ||
			    (tag == PHI_DICOM.TagSequenceDelimitationItem))
			{
				// Item tag read in little endian order.
				useBigEndian = false;
				first16BitWord = ReadUnsignedShort();
				second16BitWord = ReadUnsignedShort();

				valueRepresentation = ReadPossibleValueRepresentation();
				useExplicitVR = (valueRepresentation!=-1);

				resolvedTransferSyntax = true;
			}
			else if (tag == SwappedItemTag || tag == SwappedItemDelimitationTag || tag == SwappedSequenceDelimitationTag)
			{
				// Item tag with swapped bytes: big endian.
				useBigEndian = true;
				first16BitWord = ReadUnsignedShort();
				second16BitWord = ReadUnsignedShort();

				valueRepresentation = ReadPossibleValueRepresentation();
				useExplicitVR = (valueRepresentation != -1);

				resolvedTransferSyntax = true;
			}
			else if (second16BitWord == 0x0000)
			{
				// Element 0000 is a group length whose value is 4, so the next four bytes decide.
				// 00 00 00 04 is implicit big endian and 04 00 00 00 implicit little endian; a VR
				// followed by 00 04 is explicit big endian and by 04 00 explicit little endian.
				// Anything else is taken as explicit big endian.
				ReadBytesInReusedBuffer(4);
				if (smallBytesArrayBuffer[0] == 0x00 &&
				    smallBytesArrayBuffer[1] == 0x00 &&
				    smallBytesArrayBuffer[2] == 0x00 &&
				    smallBytesArrayBuffer[3] == 0x04)
				{
					useBigEndian = true;
					useExplicitVR = false;
					resolvedTransferSyntax = true;
				}
				else if (smallBytesArrayBuffer[0] == 0x04 &&
				         smallBytesArrayBuffer[1] == 0x00 &&
				         smallBytesArrayBuffer[2] == 0x00 &&
				         smallBytesArrayBuffer[3] == 0x00)
				{
					useBigEndian = false;
					useExplicitVR = false;
					resolvedTransferSyntax = true;
				}
				else if (smallBytesArrayBuffer[2] == 0x00 &&
				         smallBytesArrayBuffer[3] == 0x04)
				{
					useBigEndian = true;
					useExplicitVR = true;
					resolvedTransferSyntax = true;
				}
				else if (smallBytesArrayBuffer[2] == 0x04 &&
				         smallBytesArrayBuffer[3] == 0x00)
				{
					useBigEndian = false;
					useExplicitVR = true;
					resolvedTransferSyntax = true;
				} else
				{
					useBigEndian = true;
					useExplicitVR = true;
					resolvedTransferSyntax = true;
				}
			}
		
			if (!resolvedTransferSyntax)
			{
				// Otherwise the tag is looked up both as read and with bytes swapped inside each
				// 16-bit half; a VR probe also decides explicit VR.
				valueRepresentation = ReadPossibleValueRepresentation();
				useExplicitVR = (valueRepresentation != -1);

				IDataAttributeDefinition implicitDef = null;
				IDataAttributeDefinition reverseImplicitDef = null;

				if (dataDictionary.HasAttributeDefinition(tag))
					implicitDef = dataDictionary.get_AttributeDefinition(tag);

				// Example: read as 0x08001600, the reverse is 0x00080016.
				uint reverseTag = ((tag & 0xff) << 8) +
				                  ((tag & 0xff00) >> 8) +
				                  ((tag & 0xff0000) << 8) +
				                  ((tag & 0xff000000) >> 8);

				if (dataDictionary.HasAttributeDefinition(reverseTag))
					reverseImplicitDef = dataDictionary.get_AttributeDefinition(reverseTag);


				// If only one ordering is in the dictionary, it wins. If both are, a read explicit
				// VR decides, provided the two definitions' VRs differ.
				if ((implicitDef != null) && (reverseImplicitDef == null))
				{
					useBigEndian = false;
					resolvedTransferSyntax = true;
				}
				else if ((implicitDef == null) && (reverseImplicitDef != null))
				{
					useBigEndian = true;
					resolvedTransferSyntax = true;
				}
				else if ((implicitDef != null) && (reverseImplicitDef != null))
				{
					// This is the case where the read explicit representation matches one of the
					// two possibilities. Just use it.
					if(useExplicitVR)
					{
						Int32 TagLittle = implicitDef.DICOMRepresentation;
						Int32 TagBig =  reverseImplicitDef.DICOMRepresentation;
						if(TagLittle != TagBig)
						{
							if(TagLittle == valueRepresentation)
							{
								useBigEndian = false;
								resolvedTransferSyntax = true;
							}
							if(TagBig == valueRepresentation)
							{
								useBigEndian = true;
								resolvedTransferSyntax = true;
							}
						}
					}
				}
			}
			
			if (!resolvedTransferSyntax)
			{
				if (useExplicitVR)
				{
					switch (valueRepresentation)
					{
						case (Int32)DorlelioValueRepresentation.vrOtherByteString:
						case (Int32)DorlelioValueRepresentation.vrOtherWordString:
						case (Int32)DorlelioValueRepresentation.vrSequence:
						case (Int32)DorlelioValueRepresentation.vrUnknown:
						case (Int32)DorlelioValueRepresentation.vrUnlimitedText:
						case (Int32)DorlelioValueRepresentation.vrOtherFloatString:
							{
								// The length is read as little endian, so a small big endian
								// length lands in the high bytes: 00 00 00 1A reads as 0x1A000000
								// and means big endian. A zero length proves nothing.
								Int32 ref32Len = ReadInt();

								if (ref32Len != 0)
								{
									useBigEndian = ((ref32Len & 0xFFFF0000) != 0x00000000);
									resolvedTransferSyntax = true;
								}

								break;
							}
						default:
							{
								Int32 ref16Len = ReadUnsignedShort();

								if (ref16Len != 0)
								{
									// Same test for a 2-byte length: 00 1A reads as 0x1A00, giving
									// big endian.
									useBigEndian = ((ref16Len & 0x0000FF00) != 0x00000000);
									resolvedTransferSyntax = true;
								}

								break;
							}
					}
				}
				else
				{
					Int32 ref32Len = ReadInt();

					if (ref32Len != 0)
					{
						useBigEndian = ((ref32Len & 0xFFFF0000) != 0x00000000);
						resolvedTransferSyntax = true;
					}
				}
			}

			// Last resort: a group like 0x0008 stored big endian reads as 0x0800, so a non-zero
			// high byte means big endian.
			if (!resolvedTransferSyntax)
			{
				// Last resort: guess from the high byte of the first word.
				useBigEndian = ((first16BitWord & 0xff00) != 0x0000);
			}

			IDICOMTransferSyntax tryTransferSyntax = new DICOMTransferSyntax();
			tryTransferSyntax.Init(useExplicitVR, useBigEndian);
			TransferSyntax = tryTransferSyntax;
			// Rewinds to the mark, so the probe bytes are read again as the first attribute.
			Reset();
		}

		private bool ReadArrayDataObject(IDataObjectModify dataObject)
		{
			// Private creator mappings inside an item start empty, and the outer mapping is
			// restored at the end.
			var saveReallocationGroupTable = reallocationGroupTable;
			reallocationGroupTable = null;

			bool itemRead = false;
			bool dhrDone = false;
			bool atEnd = false;

			Int32 itemLength = -1; 
			// Offset just after the item header; with itemLength it bounds a defined-length item.
			Int32 itemOffset = -1;
            
			while (! inputStream.EndOfStream && (! atEnd && ! dhrDone))
			{
				// Marked before each attribute so a following item tag can be unread for the next
				// object; eight bytes cover tag, VR and a 2-byte length.
				Mark(8);  // enough for shortShortLong = 4+2*2
				
				DICOMDataAttribute attr = ReadDataAttribute();

				if(attr == null)
				{
					atEnd = true;
				}
				else if (attr.IsItemTagAttribute)
				{
					// A second item tag starts the next object: it is unread and this object ends.
					if (itemRead)
					{
						Reset(); // end of this object
						atEnd = true;
					}
					else // consume it.. not a globalEOS
					{
						itemOffset = this.Offset;
						itemLength = attr.DICOMLength;												
						itemRead = true;// inside cur. item
					}
				}
				else if (attr.IsSequenceDelimiterAttribute)
				{
					// A sequence delimiter after content ends only this object and is unread;
					// before any content it ends the whole sequence, which the return value
					// reports.
					if (itemRead)
					{
						Reset(); // end of this object
						atEnd = true;
					}
					else // consume it..
					{
						dhrDone = true; // done with this SEQUENCE						
					}					
				}
				else if (attr.IsDelimiterAttribute)
				{ 
					// An item delimiter closes an undefined-length item.
					atEnd = true;
				}				
				else
				{
					itemRead = true;

					bool skipAdd = false;
					// In lenient mode a private creator value that fails to decode is left out of
					// the object.
					if (transferSyntax.AllowIllegalDICOM && IsRecognitionCode(attr.Tag))
					{
						try
						{
							object val = attr.Value; // read the value, and forget it.
						}
						catch (Exception e)
						{
							skipAdd = true;
							if (LogEvent.unknown.isOn)
							{
								string expl = " Error during early decode of private  attr in range reserved for Private Creator Data Elements Skipping the attributeCaught exception: " + e.GetType().FullName;
								Log.LogInfo(LogEvent.unknown, expl, e);
							}
						}
					}

					if (!skipAdd)
					{
						dataObject.AddAttribute(attr);
					}

					// Check if this new attribute contain a Specific Character Set tag and update codec
					if (attr.Tag == PHI_DICOM.TagSpecificCharacterSet)
						UpdateCodecWithNewCharacterSet(attr);

					// Example: item length 100 after a header ending at offset 500 ends the object
					// once Offset reaches 600.
					if (!atEnd && itemLength > -1)
					{
						Int32 curOffset = this.Offset;

						if (curOffset >= (itemLength + itemOffset))
						{
							atEnd = true;
						}
					}
				}
			}

			reallocationGroupTable = saveReallocationGroupTable;

			// True only when the sequence delimiter was consumed, telling ReadDataObjectArray to
			// stop.
			return dhrDone;
		}

		/// <summary>
		/// Read bytestream-stream into an array of data objects.
		/// </summary>
		/// <returns>An array of data objects</returns>
		public virtual IDataObject[] ReadDataObjectArray()
		{
			// -1 reads until the sequence ends or the stream runs out.
			return ReadDataObjectArray(-1);
		}

		public virtual IDataObject[] ReadDataObjectArray(Int32 nrObjectsToRead)
		{
			IDataObject[] retVal = null;

			// Pausing and lazy bulk data are off inside nested items, and both are restored at the
			// end along with the active object.
			bool saveCheckForPause = this.checkForPause;
			this.checkForPause = false;

			bool saveLazyBulkDataEnabled = this.lazyBulkDataEnabled;
			this.lazyBulkDataEnabled = false;

			IDataObject saveActiveObject = this.activeObject;

			bool doTerminate = false;
   			System.Collections.ArrayList itemsRead = new System.Collections.ArrayList();
			Int32 objectNr = 0;
			
			// Stops at end of stream, at the sequence delimiter, or after nrObjectsToRead objects
			// when that is not -1.
			while (!inputStream.EndOfStream && !doTerminate && (nrObjectsToRead == -1 || objectNr < nrObjectsToRead))
			{

				IDICOMTransferSyntax saveTransferSyntax = this.transferSyntax;
			
				IDataObject nestedDataObject = null;
				nestedDataObject = new DICOMDataObject();
				((IPkgDataObject)nestedDataObject).Init(null, this.dataDictionary); 
				((IDICOMDataObject)nestedDataObject).OffsetInStream = bytesRead;
				
				// Each item becomes the active object, so image attributes inside it drive any
				// decompression within it.
				this.activeObject = nestedDataObject;

				doTerminate = ReadArrayDataObject((IDataObjectModify)nestedDataObject);

				// Objects without attributes are dropped, as is the object that ends at the
				// sequence delimiter.
				if (!doTerminate && nestedDataObject.NumberOfAttributes > 0)
				{
					itemsRead.Add(nestedDataObject);
					objectNr++;
				}

				// Restore transfersyntax
				this.transferSyntax = saveTransferSyntax;
				// The syntax is restored after each item, undoing a character set change made
				// inside it.
				this.useBigEndianSwaping = transferSyntax.UseBigEndian;
			}

			Int32 newItemNr = itemsRead.Count;

			retVal = new IDataObject[newItemNr];
			itemsRead.CopyTo(retVal);

			this.checkForPause = saveCheckForPause;
			this.lazyBulkDataEnabled = saveLazyBulkDataEnabled;
			this.activeObject = saveActiveObject;

			return retVal;
		}

		/// <summary>
		/// Fills dataObject from the top-level stream. Reading stops at end of stream, after a lazy
		/// bulk value, when a pause applies, or after the pause tag itself; pausing is then
		/// switched off so a later call reads on.
		/// </summary>
		public virtual void ReadDataObject(IDataObjectModify dataObject)
		{
			this.activeObject = (IDataObject)dataObject;
		    
			((IDICOMDataObject)dataObject).OffsetInStream = this.bytesRead;

			// The syntax is detected only on the first call; later calls reuse it.
			if (this.transferSyntax == null)
				this.DetermineTransferSyntax();

			bool doTerminate = false;
			// A pause tag of -1 disables the per-tag check.
			this.checkForPause = !(this.pauseAfterAttribute == -1);
			this.pauseCheckNowInsideGroup = false;
			this.lazyBulkDataJustRead = false;
			// Each call checks for a DICOM stream afresh.
			this.seemsDICOMStream = false;

			while (!doTerminate && !inputStream.EndOfStream && !this.lazyBulkDataJustRead)
			{
				IDataAttribute attribute = ReadDataAttribute();
				if(attribute == null)
				{
					doTerminate = true;
					this.NoPauseAfter();
				}
				else
				{
					bool skipAdd = false;
					// In lenient mode a private creator value that fails to decode is left out of
					// the object.
					if (transferSyntax.AllowIllegalDICOM && IsRecognitionCode(attribute.Tag))
					{
						try
						{
							object val = attribute.Value; // read the value, and forget it.
						}
						catch (Exception e)
						{
							skipAdd = true;
							if (LogEvent.unknown.isOn)
							{
								string expl = " Error during early decode of private  attr in range reserved for Private Creator Data Elements Skipping the attributeCaught exception: " + e.GetType().FullName;
								Log.LogInfo(LogEvent.unknown, expl, e);
							}
						}
					}

					// Skip the data set trailing padding
					if (attribute.Tag != DataSetTrailingPaddingTag && !skipAdd)
					{
						
						// Attributes are added in stream order; a Specific Character Set then
						// changes decoding for the attributes after it.
						dataObject.AddAttribute(attribute);
					}
	    			
					// Check if this new attribute contain a Specific Character Set tag and update codec
					if (attribute.Tag == PHI_DICOM.TagSpecificCharacterSet)
						UpdateCodecWithNewCharacterSet(attribute);

					// Exact tag match: the pause tag itself is added before stopping.
					if (this.checkForPause && attribute.Tag == this.pauseAfterAttribute)
					{
						doTerminate = true;
						this.NoPauseAfter();
					}
				}
			}

			// Cleared so later nested reads do not see this object.
			this.activeObject = null;
		}

		public virtual bool MakeIllegalCharsAsQuestionMark
		{
			set
			{
				this.illegalCharsAsQMark = value;
			}
		}

		public virtual uint BulkySequenceThreshold
		{
			set
			{
				bulkySequenceThreshold = value;
			}
		}

		/// <summary>
		/// Setting the syntax also refreshes the byte-order flag used by every read.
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
				this.useBigEndianSwaping = transferSyntax.UseBigEndian;
			}
		}

		/// <summary>
		/// The setter changes only the counter, not the stream position.
		/// </summary>
		public virtual int Offset
		{
			get
			{
				return this.bytesRead;
			}
			set
			{
				this.bytesRead = value;
			}
		}

		public virtual bool ImportContext
		{
			get
			{
				return this.importContext;
			}
			set
			{
				this.importContext = value;
			}
		}

		public virtual bool TransferInProgress
		{
			get
			{
				return importContextTransferInProgress;
			}
			set
			{
				importContextTransferInProgress = value;
			}
		}

		public virtual int PauseAfterAttribute
		{
			set
			{
				this.pauseAfterAttribute = value;
			}
			get
			{
				return this.pauseAfterAttribute;
			}
		}

		/// <summary>
		/// Together with MustPauseNow, this stops at the first tag outside group 0002.
		/// </summary>
		public virtual void PauseAfterMetaHeader()
		{
			// Unfortunately, we need to go all the way to the
			// transfer syntax UID now to encompass all its encoding
			// variations.
			this.pauseAfterAttribute = (0x0002 << 16) + 0xFFFF;
		}

		public virtual void NoPauseAfter()
		{
			this.pauseAfterAttribute = -1;
		}

		/// <summary>
		/// Wraps the stream in a mark/reset stream on first use; from then on inputStream is that
		/// wrapper while baseInputStream keeps the original. The current offset is saved for Reset.
		/// </summary>
		private void Mark(int readlimit)
		{
			if (!this.isMarkResetEnabled)
			{
				if (!(inputStream is IMarkReset))
					inputStream = new ByteInputStreamMarkReset(inputStream);
					
				markResetStream = inputStream as IMarkReset;

				this.isMarkResetEnabled = true;
			}
			
			markResetStream.Mark(readlimit);
			this.markedBytesRead = this.bytesRead;
		}

		private void Reset()
		{
			((IMarkReset)inputStream).Reset();
			// Example: marked at 100 and read to 104, a reset adds 4 to bytesReadAgain and sets
			// bytesRead back to 100.
			this.bytesReadAgain += this.bytesRead - this.markedBytesRead;
			this.bytesRead = this.markedBytesRead;
		}

		/// <summary>
		/// Fails when bytes were read again after a reset: a stream that passes every byte it reads on to a
		/// destination has passed those on twice, so its positions (bytesRead) are no longer those of the
		/// destination. The offset between source and destination must be zero where positions read here are
		/// taken as positions in the destination.
		/// </summary>
		protected void CheckSourceDestinationOffsetNeedsToBeZero()
		{
			if (this.bytesReadAgain != 0)
				Failure("source and destination offsets differ: " + this.bytesReadAgain + " bytes were read again after a reset", null);
		}

		private int GetmodifiedDicomVR(uint tag)
		{
			// pixel representation element of the same group
			uint grp5TagCreatorDomain = GetTag((int)Tag.GetGroup(tag), 0x0103);

			// Element 0103 of the same group must already be in activeObject.
			IDataAttributeValue val = activeObject.GetAttributeValue(grp5TagCreatorDomain);
		   	    
			return GetVRFromValue(val);
		}

		/// <summary>
		/// Values 0 and 1 give OW; any other value gives OB.
		/// </summary>
		private int GetVRFromValue(IDataAttributeValue val)
		{
			 int retVal = (Int32)DorlelioValueRepresentation.vrUnknown;
			 int pixRep = ((IUInt16)val).Value;
				switch (pixRep)
				{ 
				    case 0:
				    case 1:
					{
						retVal = (Int32)DorlelioValueRepresentation.vrOtherWordString;
						break;
					}
					default:
					{
						retVal = (Int32)DorlelioValueRepresentation.vrOtherByteString;
						break;
					}
				}
			return retVal;
		}

		/// <summary>
		/// Applies a Specific Character Set. In lenient mode unknown names are first replaced from
		/// the syntax's table, in place. When the codec does not match, a new codec is created and
		/// set on a new syntax object built from the current one, and later attributes use it.
		/// </summary>
		private void UpdateCodecWithNewCharacterSet(IDataAttribute dataAttribute)
		{
			String[] SpecificCharacterSet = ((IDataAttributeReadAccess)dataAttribute).String;
			System.Collections.IDictionary replacements = this.transferSyntax.ReplaceUnknownCharacterSets;
			if (transferSyntax.AllowIllegalDICOM &&
				SpecificCharacterSet != null && replacements != null)
			{
				for (int i = 0; i < SpecificCharacterSet.Length; i++)
				{
					if (replacements.Contains(SpecificCharacterSet[i]))
						SpecificCharacterSet[i] = (string)replacements[SpecificCharacterSet[i]];
				}
			}
			if (SpecificCharacterSet != null && SpecificCharacterSet.Length > 1)
			{
				LogIfMultiByteCharacterSet(SpecificCharacterSet);
			}

			IDICOMUnicodeCodec codec = transferSyntax.DICOMUnicodeCodec;
			String[] preferredCharSet = transferSyntax.PreferredCharacterSets;

			String preferredCharset = null;
			if (preferredCharSet != null && preferredCharSet.Length > 0)
			{
				preferredCharset = preferredCharSet[0];
			}

			// The codec is kept when it already matches the value and the first preferred set.
			if (!codec.SameCharacterSets(SpecificCharacterSet, preferredCharset))
			{
				transferSyntax = new DICOMTransferSyntax(transferSyntax);
				try
				{
					codec = codec.Create(SpecificCharacterSet, preferredCharset);
				}
				catch (FailException)
				{
					// In lenient mode an unknown character set falls back to ISO_IR 100; otherwise
					// the failure propagates.
					if (transferSyntax.AllowIllegalDICOM)
					{
						codec = codec.Create(new String[] { "ISO_IR 100" }, preferredCharset);
					}
					else
					{
						throw;
					}
				}
				transferSyntax.DICOMUnicodeCodec = codec;
			}
			// Applied whether or not the codec changed.
			codec.IllegalCharsAsQuesMark = this.illegalCharsAsQMark;
		}

		/// <summary>
		/// Warns once when a non-empty value follows GB18030 or ISO_IR 192. Example: ["ISO_IR 192",
		/// "ISO 2022 IR 87"] warns; ["", "GB18030"] does not.
		/// </summary>
		private void LogIfMultiByteCharacterSet(String[] SpecificCharacterSet)
		{
			bool gbFound = false;
			for (int i = 0; i < SpecificCharacterSet.Length; i++)
			{
				if ((!gbFound && (string.Compare(SpecificCharacterSet[i], "GB18030", true, CultureInfo.InvariantCulture) == 0)) ||
					(string.Compare(SpecificCharacterSet[i], "ISO_IR 192", true, CultureInfo.InvariantCulture) == 0))
				{
					gbFound = true;
				}
				else if (SpecificCharacterSet[i] != "")
				{
					if (gbFound)
					{
						Log.LogWarning(LogEvent.decoding, "The Data has Multiple Entries in the Specific Character Set attribute though it contains the MultiByte Character Sets. This is illegal according to DICOM, GB18030 and ISO_IR 192 characterSets cannot contain code Extension CharacterSets, but lets be forgiving");
						break;
					}
				}
			}
		}
	}
}
