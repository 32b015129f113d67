/*
 * Decodes the body of a DICOM A-ASSOCIATE-RQ or A-ASSOCIATE-AC PDU into an association descriptor,
 * checking its layout and contents as it goes. HandleAssociateRequest and HandleAssociateAccept
 * each run three passes over the same byte array. StructuralAnalysis splits the body into items
 * and sub-items, DetailAnalysis checks the protocol version, and InterpretRequest or
 * InterpretAccept reads the values into the descriptor. The nested PDUItem class marks one item's
 * byte range, registers itself in the decoder's fields by item type, and gives a bounds-checked
 * big-endian read cursor. Item fields are filled and never cleared, so one instance decodes one
 * PDU.
 */
using System;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	public class AssociatePDUdecoder
	{
		/// <summary>
		/// Chooses the mode: true for an A-ASSOCIATE-AC, false for an A-ASSOCIATE-RQ. Item
		/// registration and the structural checks change their rules on it.
		/// </summary>
		private bool decodingAssociateAccept;
		/// <summary>
		/// Receives the decoded values and the abort or reject reasons. On an accept it also
		/// supplies the values the answer is checked against.
		/// </summary>
		private Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMAssociateDescriptor descriptor;
		/// <summary>
		/// The PDU body being decoded. Every PDUItem holds offsets into this array, not copies of
		/// its bytes.
		/// </summary>
		private byte[] pduBody;
		/// <summary>
		/// Covers the fixed 68 bytes at the start of the body. DetailAnalysis and InterpretRequest
		/// read from it in sequence through one shared cursor.
		/// </summary>
		private PDUItem semiItemPDUFixedPart;
		private PDUItem itemApplicationContext;
		/// <summary>
		/// Presentation context items in the order they occur in the body. The lists
		/// itemAbstractSyntaxes and itemTransferSyntaxesAll are kept parallel to it by index.
		/// </summary>
		private System.Collections.ArrayList itemPresentationContexts = new System.Collections.ArrayList();
		private PDUItem itemUserInfo;
		private PDUItem itemMaxLength;
		private PDUItem itemImplementClass;
		private PDUItem itemAsyncOperations;
		private PDUItem itemImplementVersion;
		/// <summary>
		/// Holds the abstract syntax of the presentation context being scanned. StructuralAnalysis
		/// resets it to null for each context, so the duplicate check in AdministrateItem works
		/// within one context.
		/// </summary>
		private PDUItem itemAbstractSyntax;
		private System.Collections.ArrayList itemScpScuRoles = new System.Collections.ArrayList();
		/// <summary>
		/// One ArrayList of transfer syntax items per presentation context, at the same index as in
		/// itemPresentationContexts.
		/// </summary>
		private System.Collections.ArrayList itemTransferSyntaxesAll = new System.Collections.ArrayList();
		/// <summary>
		/// One abstract syntax item per presentation context. The entry can be null on an accept,
		/// where the item isn't required.
		/// </summary>
		private System.Collections.ArrayList itemAbstractSyntaxes = new System.Collections.ArrayList();
		/// <summary>
		/// Transfer syntax items of the presentation context being scanned. StructuralAnalysis
		/// replaces it with a new list for each context, and that list is then stored in
		/// itemTransferSyntaxesAll.
		/// </summary>
		private System.Collections.ArrayList itemTransferSyntaxes = new System.Collections.ArrayList();
		public AssociatePDUdecoder(Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMAssociateDescriptor theDescriptor)
		{
			descriptor = theDescriptor;
		}
		/// <summary>
		/// Error helpers. Each one sets a different abort reason on the descriptor, logs, and
		/// throws, so code after a call to them never runs on bad input.
		/// </summary>
		private void  Unrecognized(string why)
		{
			descriptor.OutgoingAbortReason = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAbortReasons.reasonPDUUnrecognized;
			Log.LogNonRecoverableError(LogEvent.dulViolation, "Illegal ASSOCIATE-PDU: " + why);
			throw new Zentevik.EvvaVex.Public.Exceptions.DICOMException("Illegal ASSOCIATE-PDU: " + why);
		}
		private void  Unexpected(string why)
		{
			descriptor.OutgoingAbortReason = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAbortReasons.reasonPDUUnexpected;
			Log.LogNonRecoverableError(LogEvent.dulViolation, "Illegal ASSOCIATE-PDU: " + why);
			throw new Zentevik.EvvaVex.Public.Exceptions.DICOMException("Illegal ASSOCIATE-PDU: " + why);
		}
		private void  Illegal(string why)
		{
			descriptor.OutgoingAbortReason = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAbortReasons.reasonPDUIllegal;
			Log.LogNonRecoverableError(LogEvent.dulViolation, "Illegal ASSOCIATE-PDU: " + why);
			throw new Zentevik.EvvaVex.Public.Exceptions.DICOMException("Illegal ASSOCIATE-PDU: " + why);
		}
		/// <summary>
		/// Writes the body to the console as hex, 16 bytes per line, each line prefixed with its
		/// start offset. Bytes are not zero-padded, so 10 prints as "a" and not "0a".
		/// </summary>
		private void  Dump()
		{
			System.Console.Out.WriteLine("***** DUMP OF ASSOC BODY *********");
			int maxIndex = pduBody.Length;
			for (int i = 0; i < maxIndex; )
			{
				System.Console.Out.Write("    [" + i + "]\t");
				for (int c = 0; c < 16 && i < maxIndex; i++, c++)
				{
					System.Console.Out.Write(System.Convert.ToString(pduBody[i] & 0xff, 16) + ' ');
				}
				System.Console.Out.WriteLine(' ');
			}
		}
		
		/// <summary>
		/// Decodes an A-ASSOCIATE-RQ body and fills the descriptor from it, or throws
		/// DICOMException. The five locks are taken in the same order here and in
		/// HandleAssociateAccept, so the two methods cannot deadlock against each other.
		/// </summary>
		public virtual void  HandleAssociateRequest(byte[] usePduBody)
		{
			if (LogEvent.associateDetails.isOn)
				Log.LogInfo(LogEvent.associateDetails, "Start decoding A-ASSOCIATE-RQ PDU");
			decodingAssociateAccept = false;
			pduBody = usePduBody;
			lock (itemPresentationContexts.SyncRoot)
			{
				lock (itemScpScuRoles.SyncRoot)
				{
					lock (itemTransferSyntaxesAll.SyncRoot)
					{
						lock (itemAbstractSyntaxes.SyncRoot)
						{
							lock (itemTransferSyntaxes.SyncRoot)
							{
								// The order matters. StructuralAnalysis creates the items that the
								// later steps read. DetailAnalysis consumes the first 2 bytes of
								// the fixed part, so InterpretRequest's reads start after them.
								StructuralAnalysis();
								DetailAnalysis();
								InterpretRequest();
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Decodes an A-ASSOCIATE-AC body and checks it against what the descriptor requested. It
		/// uses the same three-step order as the request path.
		/// </summary>
		public virtual void  HandleAssociateAccept(byte[] usePduBody)
		{
			if (LogEvent.associateDetails.isOn)
				Log.LogInfo(LogEvent.associateDetails, "Start decoding A-ASSOCIATE-AC PDU");
			decodingAssociateAccept = true;
			pduBody = usePduBody;
			lock (itemPresentationContexts.SyncRoot)
			{
				lock (itemScpScuRoles.SyncRoot)
				{
					lock (itemTransferSyntaxesAll.SyncRoot)
					{
						lock (itemAbstractSyntaxes.SyncRoot)
						{
							lock (itemTransferSyntaxes.SyncRoot)
							{
								StructuralAnalysis();
								DetailAnalysis();
								InterpretAccept();
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Marks one item as an inclusive byte range [fromIndex, toIndex] of pduBody. The data
		/// starts after a 4-byte header: type, one byte that is not read, and a 16-bit big-endian
		/// length. It keeps its own read cursor, and every read fails through Illegal rather than
		/// running past toIndex.
		/// </summary>
		private class PDUItem
		{
			public virtual int ItemLength
			{
				get
				{
					return itemLength;
				}
				
			}
			/// <summary>
			/// Gives the offset of the next sibling item. For example, an item at 68 with length 21
			/// has toIndex 92 and BehindIndex 93.
			/// </summary>
			public virtual int BehindIndex()
			{
				return toIndex + 1;
			}
			public virtual int DataStartIndex()
			{
				return fromIndex + 4;
			}
			public virtual int FromIndex
			{
				get
				{
					return fromIndex;
				}
				
			}
			public virtual int ToIndex
			{
				get
				{
					return toIndex;
				}
				
			}
			private int fromIndex;
			private int toIndex;
			private int itemType;
			private int itemLength;
			
			/// <summary>
			/// Moves the cursor forward without reading. A negative count, or one that would go
			/// past the item's end, is rejected.
			/// </summary>
			public virtual void  Skip(int positions)
			{
				if (positions < 0 || readPosition + positions > toIndex + 1)
				{
					pduDecoder.Illegal("skip positions not available");
				}
				readPosition += positions;
			}
			/// <summary>
			/// Reads 4 bytes as a big-endian int and advances the cursor. For example, the bytes 00
			/// 00 40 00 give 16384.
			/// </summary>
			public virtual int BigEndianInt
			{
				get
				{
					if (readPosition + 4 > toIndex + 1)
					{
						pduDecoder.Illegal("integer value not available");
					}
					int ret = ((pduDecoder.pduBody[readPosition] & 0xff) << 24) + ((pduDecoder.pduBody[readPosition + 1] & 0xff) << 16) + ((pduDecoder.pduBody[readPosition + 2] & 0xff) << 8) + (pduDecoder.pduBody[readPosition + 3] & 0xff);
					readPosition += 4;
					return ret;
				}
				
			}
			/// <summary>
			/// Reads 2 bytes as a big-endian value cast to short, so values above 0x7FFF come out
			/// negative. For example, FF FF gives -1, which GetString later rejects as a length.
			/// </summary>
			public virtual short BigEndianShort
			{
				get
				{
					if (readPosition + 2 > toIndex + 1)
					{
						pduDecoder.Illegal("short value not available");
					}
					short ret = (short) (((pduDecoder.pduBody[readPosition] & 0xff) << 8) + (pduDecoder.pduBody[readPosition + 1] & 0xff));
					readPosition += 2;
					return ret;
				}
				
			}
			public virtual byte Byte
			{
				get
				{
					if (readPosition > toIndex)
					{
						pduDecoder.Illegal("byte not available");
					}
					return pduDecoder.pduBody[readPosition++];
				}
				
			}
			public virtual byte[] GetBytes(int length)
			{
				if (length < 0 || readPosition + length > toIndex + 1)
				{
					pduDecoder.Illegal("bytes not available");
				}
				byte[] ret = new byte[length];
				System.Buffer.BlockCopy(pduDecoder.pduBody, readPosition, ret, 0, length);
				readPosition += length;
				return ret;
			}
			/// <summary>
			/// Reads length bytes as a string through StringResourcesReducer and advances the
			/// cursor. The string is not trimmed; callers trim it.
			/// </summary>
			public virtual string GetString(int length)
			{
				if (length < 0 || readPosition + length > toIndex + 1)
				{
					pduDecoder.Illegal("string not available " + length);
				}
				string ret = Zentevik.EvvaVex.Private.Connectivity.Utilities.StringResourcesReducer.CreateNewString(pduDecoder.pduBody, readPosition, length);
				readPosition += length;
				return ret;
			}
			private int readPosition;
			private AssociatePDUdecoder pduDecoder;
			/// <summary>
			/// Builds the fixed-part pseudo item, which has no header of its own. fromIndex -4 and
			/// length 68 give toIndex 67 and a read start of 0, so it covers bytes 0 to 67, and
			/// BehindIndex 68 is where the first real item begins.
			/// </summary>
			public PDUItem(AssociatePDUdecoder paramPduDecoder, int maxToIndex)
			{
				pduDecoder = paramPduDecoder;
				if (maxToIndex - fromIndex < 3)
				{
					pduDecoder.Illegal("too Small (sub)Item");
				}
				fromIndex = -4;
				itemType = -1;
				itemLength = 68;
				toIndex = fromIndex + 4 + itemLength - 1;
				if (toIndex > maxToIndex)
				{
					pduDecoder.Illegal("too small");
				}
				readPosition = DataStartIndex();
			}
			/// <summary>
			/// Parses a real item header at from and checks that its length fits within maxTo, the
			/// parent's last index. At least 4 bytes must remain for the header. Construction also
			/// registers the item with the decoder.
			/// </summary>
			public PDUItem(AssociatePDUdecoder paramPduDecoder, int from, int maxTo)
			{
				pduDecoder = paramPduDecoder;
				if (maxTo - from < 3)
				{
					pduDecoder.Illegal("too Small (sub)Item");
				}
				fromIndex = from;
				itemType = pduDecoder.pduBody[fromIndex];
				// The length is 16-bit big-endian from bytes 2 and 3, so the bytes 01 02 give 258.
				// Byte 1 is not read.
				itemLength = ((pduDecoder.pduBody[fromIndex + 2] & 0xff) << 8) + (pduDecoder.pduBody[fromIndex + 3] & 0xff);
				toIndex = fromIndex + 4 + itemLength - 1;
				if (toIndex > maxTo)
				{
					pduDecoder.Illegal("too large 'item-length' " + itemLength + " In (sub)Item 0x" + System.Convert.ToString(itemType, 16));
				}
				readPosition = DataStartIndex();
				AdministrateItem();
			}
			/// <summary>
			/// Stores this item in the decoder field for its type. Single-occurrence types are
			/// rejected if they are already set. Presentation context RQ items are refused while
			/// decoding an accept, and AC items while decoding a request. On an accept, a second
			/// transfer syntax within one presentation context is refused.
			/// </summary>
			private void  AdministrateItem()
			{
				switch (itemType)
				{
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_APPLICATION_CONTEXT: 
						if (pduDecoder.itemApplicationContext != null)
						{
							pduDecoder.Unexpected("Multiple item: ITEM_TYPE_APPLICATION_CONTEXT");
						}
						pduDecoder.itemApplicationContext = this;
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_PRESENTATION_CONTEXT_RQ: 
						if (pduDecoder.decodingAssociateAccept)
						{
							pduDecoder.Unexpected("item ITEM_TYPE_PRESENTATION_CONTEXT_RQ");
						}
						pduDecoder.itemPresentationContexts.Add(this);
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_PRESENTATION_CONTEXT_AC: 
						if (!pduDecoder.decodingAssociateAccept)
						{
							pduDecoder.Illegal("item ITEM_TYPE_PRESENTATION_CONTEXT_AC");
						}
						pduDecoder.itemPresentationContexts.Add(this);
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_ABSTRACT_SYNTAX: 
						if (pduDecoder.itemAbstractSyntax != null)
						{
							pduDecoder.Unexpected("Multiple item: ITEM_TYPE_ABSTRACT_SYNTAX");
						}
						pduDecoder.itemAbstractSyntax = this;
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_TRANSFER_SYNTAX: 
						// Checks only the current context's list, because StructuralAnalysis gives
						// each presentation context a fresh list.
						if (pduDecoder.decodingAssociateAccept && pduDecoder.itemTransferSyntaxes.Count > 0)
						{
							pduDecoder.Unexpected("Multiple item: ITEM_TYPE_TRANSFER_SYNTAX");
						}
						pduDecoder.itemTransferSyntaxes.Add(this);
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_USER_INFO: 
						if (pduDecoder.itemUserInfo != null)
						{
							pduDecoder.Illegal("Multiple item: ITEM_TYPE_USER_INFO");
						}
						pduDecoder.itemUserInfo = this;
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_MAX_LENGTH: 
						if (pduDecoder.itemMaxLength != null)
						{
							pduDecoder.Illegal("Multiple item: ITEM_TYPE_MAX_LENGTH");
						}
						pduDecoder.itemMaxLength = this;
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_IMPLEMENT_CLASS_UID: 
						if (pduDecoder.itemImplementClass != null)
						{
							pduDecoder.Illegal("Multiple item: ITEM_TYPE_IMPLEMENT_CLASS_UID");
						}
						pduDecoder.itemImplementClass = this;
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_ASYNC_OPERATIONS: 
						if (pduDecoder.itemAsyncOperations != null)
						{
							pduDecoder.Illegal("Multiple item: ITEM_TYPE_ASYNC_OPERATIONS");
						}
						pduDecoder.itemAsyncOperations = this;
						break;
					
					
					// Role selection items may repeat, so there is no duplicate check.
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_SCP_SCU: 
						pduDecoder.itemScpScuRoles.Add(this);
						break;
					
					
					case Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ITEM_TYPE_IMPLEMENT_VERSION: 
						if (pduDecoder.itemImplementVersion != null)
						{
							pduDecoder.Illegal("Multiple item: ITEM_TYPE_IMPLEMENT_VERSION");
						}
						pduDecoder.itemImplementVersion = this;
						break;
					
					
					case 0x56: // extended negotiation, ignored
						break;
					
					default: 
						pduDecoder.Unrecognized("Unrecognized itemType 0x" + System.Convert.ToString(itemType, 16));
						break;
					
				}
			}
		}
		/// <summary>
		/// Splits the body into items in three walks: the top-level items after the fixed part,
		/// then each presentation context's sub-items, then the user information sub-items. Each
		/// PDUItem constructor registers itself, so this method only advances indices and then
		/// checks that the required items are present.
		/// </summary>
		private void  StructuralAnalysis()
		{
			// 68 bytes of fixed part plus at least one 4-byte item header.
			if (pduBody.Length < 72)
			{
				Illegal("too small");
			}
			semiItemPDUFixedPart = new PDUItem(this, pduBody.Length - 1);
			int nextIndex = semiItemPDUFixedPart.BehindIndex();
			// Each item starts right after the previous one. An item whose length runs past the
			// body end throws inside the constructor.
			while (nextIndex < pduBody.Length)
			{
				PDUItem nextItem = new PDUItem(this, nextIndex, pduBody.Length - 1);
				nextIndex = nextItem.BehindIndex();
			}
			if (itemApplicationContext == null)
			{
				Illegal("missing ITEM_TYPE_APPLICATION_CONTEXT");
			}
			if (itemPresentationContexts.Count < 1)
			{
				Illegal("missing ITEM_TYPE_PRESENTATION_CONTEXT");
			}
			if (itemUserInfo == null)
			{
				Illegal("missing ITEM_TYPE_USER_INFO");
			}
			int numberPCs = itemPresentationContexts.Count;
			for (int pc = 0; pc < numberPCs; pc++)
			{
				PDUItem pcItem = (PDUItem) itemPresentationContexts[pc];
				// Skips the context's own 4 data bytes (the id byte and the following bytes that
				// InterpretAccept reads) to reach its first sub-item.
				nextIndex = pcItem.DataStartIndex() + 4;
				itemAbstractSyntax = null;
				itemTransferSyntaxes = new System.Collections.ArrayList();
				while (nextIndex <= pcItem.ToIndex)
				{
					PDUItem nextItem = new PDUItem(this, nextIndex, pcItem.ToIndex);
					nextIndex = nextItem.BehindIndex();
				}
				// An accept may carry a context without an abstract syntax. Its entry in
				// itemAbstractSyntaxes is then null.
				if (!decodingAssociateAccept && itemAbstractSyntax == null)
				{
					Illegal("missing ITEM_TYPE_ABSTRACT_SYNTAX");
				}
				if (!decodingAssociateAccept && itemTransferSyntaxes.Count < 1)
				{
					Illegal("missing ITEM_TYPE_TRANSFER_SYNTAX");
				}
				itemAbstractSyntaxes.Add(itemAbstractSyntax);
				itemTransferSyntaxesAll.Add(itemTransferSyntaxes);
			}
			nextIndex = itemUserInfo.DataStartIndex();
			while (nextIndex <= itemUserInfo.ToIndex)
			{
				PDUItem nextItem = new PDUItem(this, nextIndex, itemUserInfo.ToIndex);
				nextIndex = nextItem.BehindIndex();
			}
			if (itemMaxLength == null)
			{
				Illegal("missing ITEM_TYPE_MAX_LENGTH");
			}
			// A missing implementation class UID is only a warning on an accept, but fatal on a
			// request, because InterpretRequest reads the item without a null check.
			if (itemImplementClass == null)
			{
				//Implementation Class UID is missing
				if (decodingAssociateAccept) Log.LogWarning(LogEvent.dulViolation, "Illegal ASSOCIATE-AC Message: Missing Implementation Class UID  (but be forgiving)");
				else Illegal("missing ITEM_TYPE_IMPLEMENT_CLASS_UID");
			}
		}
		/// <summary>
		/// Checks the first 2 bytes of the fixed part against the PROTOCOL_VERSION bits. Failure
		/// sets reject reason, result and source, rather than an abort reason, before throwing.
		/// </summary>
		private void  DetailAnalysis()
		{
			short tmp = semiItemPDUFixedPart.BigEndianShort;
			if ((tmp & Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.PROTOCOL_VERSION) == 0)
			{
				string why = "protocolVersion not supported";
				descriptor.OutgoingRejectReason = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateRejectReasons.reasonProcVersionNotImplementedOrSupported;
				descriptor.OutgoingRejectResult = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateRejectResult.reasonNotExecutedTransient;
				descriptor.OutgoingRejectSource = (System.Byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateRejectSource.reasonAssociationServiceProvidersACSERelatedFunction;
				Log.LogNonRecoverableError(LogEvent.dulViolation, "Illegal ASSOCIATE-PDU: " + why);
				throw new Zentevik.EvvaVex.Public.Exceptions.DICOMException("Illegal ASSOCIATE-PDU: " + why);
			}
		}
		/// <summary>
		/// Checks an A-ASSOCIATE-AC against what the descriptor requested and records what the peer
		/// granted. Presentation contexts are matched by id, and role items by abstract syntax. The
		/// descriptor must be a DICOMAssociateDescriptor, because it is cast for the final
		/// AcceptProcessingCompleted call.
		/// </summary>
		private void  InterpretAccept()
		{
			// test application context
			int appContLen = itemApplicationContext.ItemLength;
			string appCont = itemApplicationContext.GetString(appContLen);
			// Both names are trimmed of whitespace before comparing, so padding differences don't
			// cause a mismatch.
			if (appCont.Trim().CompareTo(descriptor.ApplicationContextName.Trim()) != 0)
			{
				Illegal("Mismatch in application context Names (got '" + appCont.Trim() + "', expected '" + descriptor.ApplicationContextName.Trim() + "')");
			}
			// test max data pdu length variable
			int reqPDULen = itemMaxLength.BigEndianInt;
			// The first 4 bytes of the max-length item are stored unchanged.
			descriptor.PeerMaxDataPDULength = reqPDULen;
			// read implementation Class
			string implClassUID = null;
			if (itemImplementClass != null)
			{
				implClassUID = itemImplementClass.GetString(itemImplementClass.ItemLength);
				descriptor.PeerImplementationClassUID = implClassUID;
			}
			// read implementation version
			if (itemImplementVersion != null)
			{
				string implVersionName = itemImplementVersion.GetString(itemImplementVersion.ItemLength);
				descriptor.PeerImplementationVersionName = implVersionName;
			}
			else
			{
				// Cleared explicitly, so a value left from an earlier use of the descriptor is not
				// kept.
				descriptor.PeerImplementationVersionName = null;
			}
			// test and save AsyncOperations declaration
			if (itemAsyncOperations != null)
			{
				short peerInvoked = itemAsyncOperations.BigEndianShort;
				short peerPerformed = itemAsyncOperations.BigEndianShort;
				short reqInvoked = descriptor.MaxOperationsInvoked;
				short reqPerformed = descriptor.MaxOperationsPerformed;
				// A requested value of 0 accepts any peer value. Otherwise the peer must give 1 up
				// to the requested value. For example, requested 5 and peer 3 stores 3, while peer
				// 0 or 7 throws.
				if (reqInvoked != 0)
				{
					if (peerInvoked == 0 || peerInvoked > reqInvoked) // peerInvoke = 0 means unimited
					{
						Illegal("illegal AsyncOperations invoke value");
					}
				}
				if (reqPerformed != 0)
				{
					if (peerPerformed == 0 || peerPerformed > reqPerformed) // peerInvoke = 0 means unimited
					{
						Illegal("illegal AsyncOperations perform value");
					}
				}
				descriptor.MaxOperationsInvoked = peerInvoked;
				descriptor.MaxOperationsPerformed = peerPerformed;
			}
			else
			{
				// Without the item, both limits default to 1.
				descriptor.MaxOperationsPerformed = 1;
				descriptor.MaxOperationsInvoked = 1;
			}
			// test the presentation contexts
			Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IPresentationContext[] pc = descriptor.PresentationContexts;
			int numberPCs = itemPresentationContexts.Count;
			for (int pcix = 0; pcix < numberPCs; pcix++)
			{
				PDUItem pcItem = (PDUItem) itemPresentationContexts[pcix];
				System.Collections.ArrayList tsixArray = (System.Collections.ArrayList) itemTransferSyntaxesAll[pcix];
				// A context's data starts with its id byte. The next byte is skipped, and the one
				// after it holds the result.
				int pcId = pcItem.Byte & 0xff;
				pcItem.Skip(1);
				byte assocResult = pcItem.Byte;
				PresentationContext thePC = null;
				// The first context with a matching id is used. An id the descriptor never
				// proposed throws through Illegal.
				for (int i = 0; i < pc.Length; i++)
				{
					if (pc[i].PresentationCxtId == pcId)
					{
						thePC = (PresentationContext) pc[i];
						break;
					}
				}
				if (thePC == null)
				{
					Illegal("unknown presentation context id " + pcId);
				}
				string tsUID;
				// Only an accepted context must carry exactly one transfer syntax. Any other
				// result passes a null UID to Acceptance.
				if (assocResult == Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAssociateDescriptor.ACCEPTANCE)
				{
					if (tsixArray.Count < 1)
					{
						Illegal("missing ITEM_TYPE_TRANSFER_SYNTAX");
					}
					if (tsixArray.Count > 1)
					{
						Illegal("multiple ITEM_TYPE_TRANSFER_SYNTAX");
					}
					PDUItem tsItem0 = (PDUItem) tsixArray[0];
					tsUID = tsItem0.GetString(tsItem0.ItemLength);
					tsUID = tsUID.Trim();
					// Trims whitespace first, then trailing or leading NUL characters, so a UID
					// padded with a NUL compares like the bare UID.
					tsUID = tsUID.Trim(new Char[]{(char) 0x00});
				}
				else
				{
					tsUID = null;
				}
				thePC.Acceptance(assocResult, tsUID);
			}
			// test the SCP_SCU Role Selection
			if (itemScpScuRoles != null)
			{
				int numberSCs = itemScpScuRoles.Count;
				for (int scix = 0; scix < numberSCs; scix++)
				{
					PDUItem scItem = (PDUItem) itemScpScuRoles[scix];
					int uidLength = scItem.BigEndianShort;
					string sopUID = scItem.GetString(uidLength);
					// The SCU flag comes before the SCP flag in the item, but AcceptSCPSCURoles
					// takes SCP first. Only the value 1 counts as true.
					byte userIsSCU = scItem.Byte;
					byte userIsSCP = scItem.Byte;
					PresentationContext theAbstractSyntax = null;
					for (int i = 0; i < pc.Length; i++)
					{
						if (sopUID.CompareTo(pc[i].AbstractSyntax) == 0)
						{
							theAbstractSyntax = (PresentationContext) pc[i];
							break;
						}
					}
					if (theAbstractSyntax == null)
					{
						Illegal("unknown abstract syntax " + sopUID);
					}
					try
					{
						theAbstractSyntax.AcceptSCPSCURoles((userIsSCP == 1), (userIsSCU == 1), descriptor.AcceptIllegalSCUSCPRoles, descriptor.LogAllIllegalDICOM);
					}
					catch (Zentevik.EvvaVex.Public.Exceptions.DICOMException)
					{
						// A role conflict found by the presentation context is turned into an
						// abort with an unspecified reason before being thrown again.
						descriptor.OutgoingAbortReason = (byte) Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.DICOMAbortReasons.reasonPDUUnspecifiedILLEGAL;
						throw ; // re-throw
					}
				}
			}
			((DICOMAssociateDescriptor) descriptor).AcceptProcessingCompleted();
		}
		/// <summary>
		/// Fills the descriptor from an A-ASSOCIATE-RQ: AE titles, application context, limits,
		/// implementation data, a new PresentationContext array, and the requested roles. It relies
		/// on DetailAnalysis having already consumed the first 2 bytes of the fixed part.
		/// </summary>
		private void  InterpretRequest()
		{
			// With DetailAnalysis's 2 bytes, this puts the cursor at offset 4, where the two
			// 16-byte AE titles begin.
			semiItemPDUFixedPart.Skip(2); // usused, shall be ignored
			// test the called and calling application titles
			int aeBytesLen = 16;
			string calledAeTitle = semiItemPDUFixedPart.GetString(aeBytesLen);
			string callingAeTitle = semiItemPDUFixedPart.GetString(aeBytesLen);
			
			// Trailing and leading NUL and space padding are removed. A title made only of padding
			// becomes empty and is rejected below.
			calledAeTitle = calledAeTitle.Trim(new Char[]{(char) 0x00, ' '});
			callingAeTitle = callingAeTitle.Trim(new Char[]{(char) 0x00, ' '});
			
			if (calledAeTitle.Length <= 0)
			{
				Illegal("Empty Called AE Title string Length (space-only)");
			}
			if (callingAeTitle.Length <= 0)
			{
				Illegal("Empty Calling AE Title string Length (space-only)");
			}
			
			descriptor.CalledAETitle = calledAeTitle;
			descriptor.CallingAETitle = callingAeTitle;
			
			// test application context
			int appContLen = itemApplicationContext.ItemLength;
			string appCont = itemApplicationContext.GetString(appContLen);
			descriptor.ApplicationContextName = appCont.Trim();
			
			// test max data pdu length variable
			int reqPDULen = itemMaxLength.BigEndianInt;
			descriptor.PeerMaxDataPDULength = reqPDULen;
			
			// read implementation Class
			string implClassUID = itemImplementClass.GetString(itemImplementClass.ItemLength);
			descriptor.PeerImplementationClassUID = implClassUID;
			
			// read implementation version
			if (itemImplementVersion != null)
			{
				string implVersionName = itemImplementVersion.GetString(itemImplementVersion.ItemLength);
				descriptor.PeerImplementationVersionName = implVersionName;
			}
			else
			{
				descriptor.PeerImplementationVersionName = null;
			}
			
			// read AsyncOperations if available
			if (itemAsyncOperations != null)
			{
				short reqInvoked = itemAsyncOperations.BigEndianShort;
				short reqPerformed = itemAsyncOperations.BigEndianShort;
				descriptor.MaxOperationsInvoked = reqInvoked;
				descriptor.MaxOperationsPerformed = reqPerformed;
			}
			else
			{
				// Without the item, both limits default to 1, the same as on the accept path.
				descriptor.MaxOperationsPerformed = 1;
				descriptor.MaxOperationsInvoked = 1;
			}
			
			// get the presentation contexts
			PresentationContext[] pc = new PresentationContext[itemPresentationContexts.Count];
			
			int numberOfPestentationContexts = itemPresentationContexts.Count;
			for (int pcix = 0; pcix < numberOfPestentationContexts; pcix++)
			{
				PDUItem pcItem = (PDUItem) itemPresentationContexts[pcix];
				PDUItem asItem = (PDUItem) itemAbstractSyntaxes[pcix];
				string asUID = asItem.GetString(asItem.ItemLength);
				asUID = asUID.Trim();
				// The same whitespace-then-NUL trimming as on the accept path, so role items match
				// on the bare UID.
				asUID = asUID.Trim(new Char[]{(char) 0x00});
				System.Collections.ArrayList tsItemArray = (System.Collections.ArrayList) itemTransferSyntaxesAll[pcix];
				int tsixCount = tsItemArray.Count;
				string[] tsUIDs = new string[tsixCount];
				for (int tix = 0; tix < tsixCount; tix++)
				{
					PDUItem tsItem = (PDUItem) tsItemArray[tix];
					tsUIDs[tix] = tsItem.GetString(tsItem.ItemLength);
					tsUIDs[tix] = tsUIDs[tix].Trim();
					tsUIDs[tix] = tsUIDs[tix].Trim(new Char[]{(char) 0x00});
				}
				// The id is the first data byte of the context item. An even id only logs a
				// warning and is still used.
				int pcId = pcItem.Byte & 0xff;
				if ((pcId & 1) == 0)
				{
					Log.LogWarning(LogEvent.dulViolation, "Illegal ASSOCIATE-PDU: Illegal Value (should be odd) for presentationContext: " + pcId + " (but be forgiving and lets play ball)");
				}
				pc[pcix] = new PresentationContext(asUID, tsUIDs, pcId);
			}
			
			// Set before the role loop. That loop works on the same local array, so the role
			// requests end up on the stored contexts.
			descriptor.PresentationContexts = pc;
			
			// determine the SCP_SCU Role Selection
			if (itemScpScuRoles != null)
			{
				int numberSCs = itemScpScuRoles.Count;
				for (int scix = 0; scix < numberSCs; scix++)
				{
					PDUItem scItem = (PDUItem) itemScpScuRoles[scix];
					int uidLength = scItem.BigEndianShort;
					string sopUID = scItem.GetString(uidLength);
					byte userIsSCU = scItem.Byte;
					// The SCU flag is read before the SCP flag, and they are passed to
					// RequestingSCPSCURoles in SCP, SCU order. A role item naming an abstract
					// syntax not in any context throws.
					byte userIsSCP = scItem.Byte;
					PresentationContext theAbstractSyntax = null;
					for (int i = 0; i < pc.Length; i++)
					{
						if (sopUID.CompareTo(pc[i].AbstractSyntax) == 0)
						{
							theAbstractSyntax = pc[i];
							break;
						}
					}
					if (theAbstractSyntax == null)
					{
						Illegal("unknown abstract syntax " + sopUID);
					}
					theAbstractSyntax.RequestingSCPSCURoles((userIsSCP == 1), (userIsSCU == 1));
				}
			}
		}
	}
}
