/*
 * Runs one DICOM upper-layer association over a byte connection and exposes its data stream as
 * plain byte reads and writes. An association state decides which PDUs may be sent or received.
 * NextPDU reads one PDU header and hands it to a handler that changes the state. The public
 * Associate, WaitForAssociate, FinishAssociate, Release and Abort calls loop over NextPDU until
 * the state they await changes. Reads unwrap the PDV fragments of incoming data PDUs, helped by a
 * read-ahead thread that fetches the next PDV header, and each write sends one PDU. A timer thread
 * compares lastActivityTime with the configured timeouts.
 */
#region

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Tls;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
	/// <summary>
	/// Keeps the reader position (pduReaderState, pduBytesLeft, pdvBytesLeft) and the association
	/// state in fields shared by user threads, the read-ahead thread and the timer thread; the lock
	/// fields below decide who may touch them. Associate and WaitForAssociate only require the idle
	/// state, so the same object can associate again once an association has ended in idle.
	/// </summary>
	public class DICOMNetworkStreamConnection : IDICOMNetworkInputStreamCtl, IDICOMNetworkOutputStreamCtl,
		IDICOMAssociate, IByteInputStream, IByteOutputStream, ISessionID, IThrottleConnection
	{
		/// <summary>
		/// Reader states: readWaitPdu means the next byte is a PDU type; readSpecial means the body
		/// of a non-data PDU is pending and its handler in NextPDU reads it; readData means the
		/// reader is inside a data PDU whose body is a run of PDV items.
		/// </summary>
		private const byte readWaitPdu = 0;
		private const byte readSpecial = 1;
		private const byte readData = 2;
		/// <summary>
		/// Created on the first TLS authentication failure that SendAuditRecord reports while
		/// auditing is on, then reused.
		/// </summary>
		private IAuditTrail auditTrailComponent;

		#region --------------------- Association State Machine -------------------

		// m-states
		private const int mStateIdle = 0;
		/// <summary>
		/// The values are not in lifecycle order. Every transition passes them to
		/// associateDescriptor.SetAssociationState, and they appear in the unexpected-PDU violation
		/// text, so renumbering changes what both of those receive.
		/// </summary>
		private const int mStateAssociating = 2;
		private const int mStateAssociated = 1;
		private const int mStateWaitAssociate = 4;
		private const int mStateBusyAccepting = 5;
		private const int mStateReleasing = 3;
		private const int mStateWaitDisconnect = 6;
		private const int mStateRecovering = 7;

		// mStateIdle
		private const int mSubStateIdle = 0;
		/// <summary>
		/// Sub-states record why a state was entered. Several transitions pass literal numbers such
		/// as 5, 7, 8 and 10 instead of a named constant, and WaitForDisconnect keeps whatever
		/// sub-state is current when it returns to idle.
		/// </summary>
		private const int mSubStateIdleNomessage = 1;
		private const int mSubStateIdleDisconnected = 2;
		private const int mSubStateIdleArtimTimeout = 9;
		private const int mSubStateIdleTcpConnLost = 14;

		// mStateBusyAccepting
		private const int mSubStateBusyAcceptingAssociateAccept = 0;

		// mStateReleasing
		private const int mSubStateReleasing = 0;

		// mStateWaitDisconnect
		private const int mSubStateWaitDisconnectSystemAbort = 4;

		// mStateAssociating
		private const int mSubStateAssociating = 11;
		private const int mSubStateAssociatingTransportConnected = 12;

		// mStateRecovering
		private const int mSubStateRecovering = 13;

		#endregion

		#region ---------------------- Private Instance Variables ------------------

		/// <summary>
		/// Holds one of readWaitPdu, readSpecial or readData. ReadPDUHeader sets it from the PDU
		/// type, and every path that brings pduBytesLeft to zero sets it back to readWaitPdu.
		/// </summary>
		private int pduReaderState;
		private byte pduType;
		/// <summary>
		/// Body bytes of the current PDU not yet consumed, counting PDV headers as well as data; a
		/// user read of n data bytes lowers this and pdvBytesLeft by n together.
		/// </summary>
		private int pduBytesLeft;
		/// <summary>
		/// Data bytes of the current PDV still unread. ReadPDVHeader ensures it never exceeds
		/// pduBytesLeft, and zero means the next user read must first fetch another PDV header.
		/// </summary>
		private int pdvBytesLeft;
		/// <summary>
		/// The incoming id comes from the last PDV header read (0 to 255). The outgoing id is
		/// written by the PresentationContextId setter, and its low byte is copied into every PDV
		/// header sent.
		/// </summary>
		private int incomingPresConId;
		private int outgoingPresConId;
		/// <summary>
		/// Command and last-fragment bits of the last received PDV header (isIncoming*) and of the
		/// next PDV to send (isOutgoing*); the getter and setter of CmdFlag and LastFragmentFlag
		/// work on different members of each pair.
		/// </summary>
		private bool isIncomingCmd;
		private bool isOutgoingCmd;
		private bool isIncomingLastFragment;
		private bool isOutgoingLastFragment;
		/// <summary>
		/// The read-ahead thread sets this, and clears isIncomingLastFragment with it, when the
		/// user has used up the last fragment of a message and the thread moves on to the next PDV.
		/// IsAtEndOfUserData treats it as end of message, and WaitForNextObject clears it to start
		/// the next message.
		/// </summary>
		private bool userAtEndOfLastFragment;
		/// <summary>
		/// UTC tick stamps used only by the timing log: the incoming start is set at the first PDV
		/// of a message, and the outgoing end is set when WriteFinalBytes finishes.
		/// </summary>
		private long startTimeIncoming;
		private long endTimeIncoming;
		private long startTimeOutgoing;
		private long endTimeOutgoing;
		/// <summary>
		/// Once connected, both fields refer to the same connection object; Associate,
		/// WaitForAssociate and TransparentlyReassociate assign them together, and Disconnect
		/// closes the connection through inputStream only.
		/// </summary>
		private IByteOutputStream outputStream;
		private IByteInputStream inputStream;
		/// <summary>
		/// Null until Associate or WaitForAssociate assigns it. SetAssociationState dereferences
		/// it, so no state change may happen before then. FinishAssociate replaces it with the
		/// caller's descriptor.
		/// </summary>
		private IDICOMAssociateDescriptor associateDescriptor;
		private int associationState;
		private int associationSubState;

		/// <summary>
		/// Limits the "Skipping pending input" warning in NextPDU to once per run of skipped data;
		/// reading the header of any non-data PDU re-arms it.
		/// </summary>
		private bool logPDUError = true;
		/// <summary>
		/// True while no incoming message is being timed. ReadIntoPDVData clears it at a message's
		/// first PDV and TimingCheckEndOfIncomingMessage sets it at the end, so each message logs
		/// one start line and one end line.
		/// </summary>
		private bool newMessageIncoming = true;
		/// <summary>
		/// Same for outgoing messages: WriteBytes clears it at the first fragment and
		/// WriteFinalBytes sets it after the last one, both only while timing logging is on.
		/// </summary>
		private bool newMessageOutgoing = true;

		protected string sessionStoreID;

		// Throttling related variables
		protected bool throttlingEnabled;
		/// <summary>
		/// Throttle stores these so TransparentlyReassociate can apply the same throttling to a new
		/// connection; int.MinValue and None remain until Throttle is first called.
		/// </summary>
		protected int throttlingRateInKbps = int.MinValue;
		protected ThrottleType throttleType = ThrottleType.None;

		/// <summary>
		/// Serializes whole PDU writes, header and body together, so PDUs written by user threads,
		/// abort paths and the timer never interleave on the wire.
		/// </summary>
		private readonly object writeSynchronize = new object();
		/// <summary>
		/// Held by the association control calls and by the read-ahead thread's EvaluateActive, so
		/// the read-ahead sees a settled state. Monitor locks are re-entrant, which lets these
		/// calls run NextPDU and WaitForDisconnect while holding it.
		/// </summary>
		private readonly object controlSynchronize = new object();
		/// <summary>
		/// Serializes raw reads from inputStream. The loops that call NextPDU hold it for their
		/// whole run, so a read-ahead or user read waits until the handshake or release in progress
		/// has finished.
		/// </summary>
		private readonly object readPDUSynchronize = new object();
		/// <summary>
		/// Held by every user read and by the read-ahead thread's whole loop, except while that
		/// thread sits in Monitor.Wait, so user reads proceed only while it waits. It is also the
		/// monitor that UserReadEnds pulses.
		/// </summary>
		private readonly object pdvReadAheadSynchronize = new object();
		/// <summary>
		/// ReleaseAssociationOnInactivity and TransparentlyReassociate both take this before
		/// controlSynchronize; keeping that order keeps the two from deadlocking each other.
		/// </summary>
		private readonly object associationSynchronize = new object();
		/// <summary>
		/// Makes userAtEndOfLastFragment and isIncomingLastFragment change, and be read, as a pair,
		/// so IsAtEndOfUserData never sees one flag moved without the other.
		/// </summary>
		private readonly object lastFragmentCheckSynchronize = new object();

		/// <summary>
		/// Exists only while associated: SetAssociationState creates it on entering the associated
		/// state and asks it to finish on leaving.
		/// </summary>
		private PdvReadAheadThread pdvReadAheadThread;

		/// <summary>
		/// Writes the per-association PDU log. Init runs once per association: for the requester in
		/// SendAssociateRequest, and for the acceptor in NextPDU after an A-ASSOCIATE-RQ is
		/// handled.
		/// </summary>
		private DICOMNetworkLogger dicomLogger;

		/// <summary>
		/// Created by the first StartAssociationTimer that is not disabled for the role, then
		/// reused for every later association of this object.
		/// </summary>
		private AssociationTimerThread associationTimerThread;

		/// <summary>
		/// Set through the internal AssociationReadActive and AssociationWriteActive setters. While
		/// either flag is true, the timer applies SpecificReplyTimeout instead of the association
		/// idle timeout.
		/// </summary>
		private bool isAssociationReadActive;

		private bool isAssociationWriteActive;

		// Time (UTC ticks) of the last read or write activity on the connection
		private long lastActivityTime = DateTime.UtcNow.Ticks;

		#endregion

		#region ---------------------- Configuration ------------------

		/// <summary>
		/// Shared by all instances. Each timer takes the next number the first time it starts and
		/// keeps that name for all its later threads.
		/// </summary>
		private static int associationTimerThreadNr = 1;
		private static Wall wall = Wall.RootGetWall("DICOMNetworkStreamConnection");
		/// <summary>
		/// Configured in seconds and stored in milliseconds; the default of 10 gives a timeout
		/// check every 10000 ms.
		/// </summary>
		private static readonly int associationTimerCheckDelay = Wall.GetInt(wall, "AssociationTimerCheckDelay", 10) * 1000;
		/// <summary>
		/// Optional delays in milliseconds, injected before handling an A-ASSOCIATE-RQ or an
		/// A-RELEASE-RQ, before sending an A-ASSOCIATE-RQ, or before disconnecting after a reject,
		/// abort or release reply; 0, the default, skips them.
		/// </summary>
		private static readonly int associateRequestDelay = Wall.GetInt(wall, "AssociateRequestDelay", 0) * 1000;
		private static readonly int releaseRequestDelay = Wall.GetInt(wall, "ReleaseRequestDelay", 0) * 1000;
		private static readonly int waitForAssociateDelay = Wall.GetInt(wall, "WaitForAssociateDelay", 0) * 1000;
		private static readonly int waitForDisconnectDelay = Wall.GetInt(wall, "WaitForDisconnectDelay", 0) * 1000;
		/// <summary>
		/// When set, no timer is created for that role, so this class then applies no reply, idle
		/// or ARTIM timeout.
		/// </summary>
		private static readonly bool disableAssociationTimerOnSCU = Wall.GetBoolean(wall, "DisableAssociationTimerOnSCU", false);
		private static readonly bool disableAssociationTimerOnSCP = Wall.GetBoolean(wall, "DisableAssociationTimerOnSCP", false);

		#endregion

		/// <summary>
		/// Sets the state fields directly rather than through SetAssociationState, which would
		/// dereference associateDescriptor while it is still null.
		/// </summary>
		public DICOMNetworkStreamConnection()
		{
			associationState = mStateIdle;
			associationSubState = mSubStateIdleNomessage;
			DefinedStateOnAssociate();
			dicomLogger = new DICOMNetworkLogger();
			if (LogEvent.state.isOn)
			{
				Log.LogInfo(LogEvent.state, "Idle (new instantiation)");
			}
		}

		#region --- Helper methods --------------------

		/// <summary>
		/// Brings the reader and fragment flags to their start-of-association values. With
		/// isIncomingLastFragment true and pdvBytesLeft 0, IsAtEndOfUserData is true, so
		/// EndOfStream reports an ended message until WaitForNextObject clears the flag and reads
		/// the first PDV.
		/// </summary>
		private void DefinedStateOnAssociate()
		{
			ResetReaderState();
			incomingPresConId = -1;
			outgoingPresConId = -1;
			isIncomingCmd = true;
			isOutgoingCmd = false;
			isIncomingLastFragment = true;
			isOutgoingLastFragment = false;
			userAtEndOfLastFragment = false;
		}

		/// <summary>
		/// Logs and throws. Callers that must tell the peer call SystemAbort before this, because
		/// nothing after the throw runs.
		/// </summary>
		private void Violation(string why)
		{
			string text = "DICOM violation: " + why;
			Log.LogNonRecoverableError(LogEvent.dulViolation, text);
			throw new DICOMException(text);
		}

		/// <summary>
		/// Logs a warning and throws DICOMException without touching the state, so callers change
		/// the state or disconnect first where needed.
		/// </summary>
		private void Abnormal(string why)
		{
			Log.LogWarning(LogEvent.abnormal, why);
			throw new DICOMException(why);
		}

		/// <summary>
		/// Stores the new state, mirrors it into the descriptor and logs it. Entering the
		/// associated state from another state resets the reader and starts a new read-ahead thread
		/// only after the state is stored, because that thread stops as soon as EvaluateActive sees
		/// any other state. Leaving the associated state finishes the old thread. Setting
		/// associated while already associated does neither. Each entry into associated also
		/// records the association summary in the session table.
		/// </summary>
		private void SetAssociationState(int newState, int newSubState)
		{
			var resetReaderState = false;
			if (newState == mStateAssociated && associationState != newState)
			{
				ResetReaderState();
				resetReaderState = true;
			}
			else
			{
				if (associationState == mStateAssociated && associationState != newState)
				{
					// Finish only clears the thread's active flag; the thread leaves its loop the
					// next time it wakes, by a pulse or after its 10-second wait.
					pdvReadAheadThread.Finish();
					pdvReadAheadThread = null;
				}
			}

			associationState = newState;
			associationSubState = newSubState;
			associateDescriptor.SetAssociationState(newState, newSubState);
			if (resetReaderState)
			{
				pdvReadAheadThread = new PdvReadAheadThread(this);
			}
			if (newState == mStateAssociated)
			{
				SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, LogEvent.associationSummary, new[] { associateDescriptor.AssociationSummary }, (string[])null, 104);
			}

			if (LogEvent.state.isOn)
			{
				Log.LogInfo(LogEvent.state, associateDescriptor.AssociationStateString);
			}

			if (LogEvent.stateDetails.isOn)
			{
				Log.LogInfo(LogEvent.stateDetails, associateDescriptor.ToString());
			}
		}

		/// <summary>
		/// Puts the reader at a PDU boundary with nothing pending. It runs on entering the
		/// associated state, so leftovers of the handshake are not counted as data.
		/// </summary>
		private void ResetReaderState()
		{
			pduReaderState = readWaitPdu;
			pduBytesLeft = 0;
			pdvBytesLeft = 0;
		}

		/// <summary>
		/// Upper bound for one body read: a 40000-byte PDU body is read as 16384, 16384 and 7232
		/// bytes.
		/// </summary>
		private const int pduReadChunkSize = 16 * 1024;

		// Reads the PDU body in chunks, so memory grows only with the bytes actually received
		private byte[] ReadPDUBody(int length)
		{
			using (var collected = new MemoryStream(length < pduReadChunkSize ? length : pduReadChunkSize))
			{
				CopyPDUBody(length, collected);
				return collected.ToArray();
			}
		}

		/// <summary>
		/// Reads exactly length bytes from inputStream in chunks of at most 16 KiB and writes them
		/// to destination. With a null destination the bytes are discarded, which NextPDU uses to
		/// skip an unread PDU remainder. A read that returns 0 or less means the peer closed the
		/// stream and ends the copy with NoConnectionException.
		/// </summary>
		private void CopyPDUBody(int length, Stream destination)
		{
			var chunk = new byte[length < pduReadChunkSize ? length : pduReadChunkSize];
			var remaining = length;
			while (remaining > 0)
			{
				var toRead = remaining < chunk.Length ? remaining : chunk.Length;
				var read = inputStream.ReadBytesExact(toRead, 0, chunk);
				if (read <= 0)
				{
					throw new NoConnectionException("InputStream Closed (end-of-stream)");
				}
				if (destination != null)
				{
					destination.Write(chunk, 0, read);
				}
				remaining -= read;
			}
		}

		/// <summary>
		/// Builds the 12-byte header of a data PDU carrying one PDV: type 0x04, a reserved byte,
		/// the 4-byte big-endian PDU length, the 4-byte PDV length, the presentation context id and
		/// the flags byte. The PDU length counts the PDV length field, id and flags plus data (data
		/// + 6); the PDV length counts id and flags plus data (data + 2). For 1000 data bytes: PDU
		/// length 1006 (00 00 03 EE), PDV length 1002 (00 00 03 EA).
		/// </summary>
		private byte[] GetPDUPDVHeader(int dataLength)
		{
			var pduLength = dataLength + 6;
			var pdvLength = dataLength + 2;
			// The flags take the outgoing fields as they are at this moment. WriteBytes clears
			// isOutgoingLastFragment only after this header is built, so a last-fragment mark
			// applies to exactly this PDU.
			byte flags = 0;
			if (isOutgoingCmd)
			{
				flags |= 0x01; // bit 0
			}
			if (isOutgoingLastFragment)
			{
				flags |= 0x02; // bit 1
			}
			var result = new[]
								  {(byte) 0x04, (byte) 0x00, (byte) (pduLength >> 24 & 0xff), (byte) (pduLength >> 16 & 0xff), (byte) (pduLength >> 8 & 0xff), (byte) (pduLength & 0xff), (byte) (pdvLength >> 24 & 0xff), (byte) (pdvLength >> 16 & 0xff), (byte) (pdvLength >> 8 & 0xff), (byte) (pdvLength & 0xff), (byte) (outgoingPresConId & 0xff), flags};
			return result;
		}

		/// <summary>
		/// Encodes the descriptor into an A-ASSOCIATE-RQ and sends it. The state is already
		/// associating, so the Associating loop handles the reply. The requester side initialises
		/// the PDU log here, before anything is logged.
		/// </summary>
		private void SendAssociateRequest()
		{
			if (waitForAssociateDelay != 0)
			{
				IntroduceTestDelay("Wait for Associate", waitForAssociateDelay);
			}
			var encoder = new AssociatePDUencoder(associateDescriptor);
			var buffer = encoder.AssociateRequest;
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-ASSOCIATE-RQ PDU");
			}
			if (dicomLogger != null)
			{
				dicomLogger.Init(associateDescriptor, false);

				if (dicomLogger.DICOMLogEnabled)
				{
					dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-RQ", associateDescriptor.ToString(),
								202);
				}
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Encodes the A-ASSOCIATE-AC from the descriptor that FinishAssociate has just adopted;
		/// the log was initialised when the request arrived.
		/// </summary>
		private void SendAssociateAccept()
		{
			var encoder = new AssociatePDUencoder(associateDescriptor);
			var buffer = encoder.AssociateAccept;
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-ASSOCIATE-AC PDU");
			}

			if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
			{
				dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-AC", associateDescriptor.ToString(),
						202);
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Sends a 10-byte A-ASSOCIATE-RJ: type 0x03, a reserved byte, length 4, then a reserved
		/// byte and the three caller values. The values are also stored on the descriptor for later
		/// reporting.
		/// </summary>
		private void SendAssociateReject(byte result, byte source, byte reason)
		{
			var buffer = new[]
								  {(byte) 0x03, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x04, (byte) 0x00, result, source, reason};
			associateDescriptor.OutgoingRejectResult = result;
			associateDescriptor.OutgoingRejectSource = source;
			associateDescriptor.OutgoingRejectReason = reason;
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-ASSOCIATE-RJ PDU");
			}

			if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
			{
				dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-RJ", associateDescriptor.ToString(),
								202);
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Sends the fixed A-RELEASE-RQ: type 0x05, length 4, four reserved zero bytes.
		/// </summary>
		private void SendReleaseRequest()
		{
			var buffer = new[]
								  {(byte) 0x05, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x04, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00};
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-RELEASE-RQ PDU");
			}

			if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
			{
				dicomLogger.CreateDICOMPDULog("A-RELEASE-RQ", null,
								202);
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Sends the fixed A-RELEASE-RP, laid out like the release request but with type 0x06.
		/// </summary>
		private void SendReleaseReply()
		{
			var buffer = new[]
								  {(byte) 0x06, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x04, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00};
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-RELEASE-RP PDU");
			}

			if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
			{
				dicomLogger.CreateDICOMPDULog("A-RELEASE-RP", null,
								202);
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Sends an A-ABORT (type 0x07, length 4): two reserved bytes, then source and reason,
		/// which are also stored on the descriptor. SystemAbort passes source 0x02 and Abort passes
		/// 0x00.
		/// </summary>
		private void SendAbortRequest(byte source, byte reason)
		{
			var buffer = new[]
								  {(byte) 0x07, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x00, (byte) 0x04, (byte) 0x00, (byte) 0x00, source, reason};
			associateDescriptor.OutgoingAbortSource = source;
			associateDescriptor.OutgoingAbortReason = reason;
			if (LogEvent.dicomMessageTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomMessageTracking, "Sending A-ABORT PDU");
			}

			if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
			{
				dicomLogger.CreateDICOMPDULog("A-ABORT", null,
								202);
			}
			WriteByteArrayFlush(buffer);
		}

		/// <summary>
		/// Sends a PDU that the caller has already fully encoded. It calls the connection's own
		/// WriteFinalBytes, not this class's, so no data PDU header is added. Without a connection
		/// nothing is sent and no error is raised. On an IOException the connection is closed and
		/// the timer stopped before the exception is rethrown.
		/// </summary>
		private void WriteByteArrayFlush(byte[] byteArray)
		{
			if (outputStream != null)
			{
				try
				{
					lock (writeSynchronize)
					{
						lastActivityTime = DateTime.UtcNow.Ticks;

						outputStream.WriteFinalBytes(byteArray.Length, 0, byteArray);
						lastActivityTime = DateTime.UtcNow.Ticks;
					}
				}
				catch (IOException)
				{
					Disconnect();
					throw;
				}
			}
		}

		//
		//	Input Stream Handlers
		//
		private int ReadBigEndianInteger()
		{
			// Reads four bytes as a big-endian signed int: 00 00 01 00 gives 256, and a first byte
			// of 0x80 or more gives a negative value, which ReadPDUHeader refuses. Any byte read
			// as negative means end of stream and raises NoConnectionException.
			lastActivityTime = DateTime.UtcNow.Ticks;

			lock (readPDUSynchronize)
			{
				var byte0 = inputStream.ReadByte();

				var byte1 = inputStream.ReadByte();
				var byte2 = inputStream.ReadByte();
				var byte3 = inputStream.ReadByte();

				lastActivityTime = DateTime.UtcNow.Ticks;

				if ((byte0 < 0) || (byte1 < 0) || (byte2 < 0) || (byte3 < 0))
				{
					throw new NoConnectionException("InputStream Closed (end-of-stream)");
				}

				return ((byte0 & 0xff) << 24) | ((byte1 & 0xff) << 16) | ((byte2 & 0xff) << 8) | (byte3 & 0xff);
			}
		}

		/// <summary>
		/// Reads one framing byte. A negative result from the connection means end of stream and
		/// becomes NoConnectionException, so callers always get a real byte.
		/// </summary>
		private byte ReadInputStreamByte()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;

			lock (readPDUSynchronize)
			{
				var rawByte = inputStream.ReadByte();
				lastActivityTime = DateTime.UtcNow.Ticks;
				if (rawByte < 0)
				{
					throw new NoConnectionException("InputStream Closed (end-of-stream)");
				}

				return (byte)(rawByte & 0xff);
			}
		}

		//
		//	DICOM Network Readers
		//
		private void ReadPDUHeader()
		{
			// Must be called only at a PDU boundary. Reads the type, a reserved byte and the
			// 4-byte length. Non-data types go to readSpecial for their handler, 0x04 goes to
			// readData, and an unknown type aborts with reason 0x01 before the violation is
			// thrown.
			if (pduReaderState != readWaitPdu)
			{
				Assertion.Assert(pduReaderState == readWaitPdu, "Illegal pduReaderState");
			}
			pduType = ReadInputStreamByte();
			switch (pduType)
			{
				case 0x01:
				case 0x02:
				case 0x03:
				case 0x05:
				case 0x06:
				case 0x07:
					pduReaderState = readSpecial;
					logPDUError = true;
					break;

				case 0x04:
					pduReaderState = readData;
					break;
				default:
					SystemAbort((byte)0x01);
					Violation("Receiving unrecognized pduType 0x" + pduType.ToString("X"));
					break;
			}
			ReadInputStreamByte(); // reserved, ignored
			pduBytesLeft = ReadBigEndianInteger();
			pdvBytesLeft = 0;
			// A length of 2^31 or more arrives as a negative int and is refused. A zero length is
			// a legal empty PDU, so the reader goes straight back to waiting for the next header.
			if (pduBytesLeft < 0)
			{
				Violation("can't handle this large PDU sizes");
			}
			else if (pduBytesLeft == 0)
			{ // empty PDUs are allowed
				pduReaderState = readWaitPdu;
			}
		}

		/// <summary>
		/// Reads one 6-byte PDV header from the current data PDU: the 4-byte PDV length, the
		/// presentation context id and the flags byte. The PDV length includes the id and flags, so
		/// 2 is taken from it and 6 from the PDU count. Example: a 1006-byte PDU with one 1002-byte
		/// PDV leaves pduBytesLeft at 1000 and pdvBytesLeft at 1000. A PDV with no data that ends
		/// the PDU returns the reader to waiting for a header.
		/// </summary>
		private void ReadPDVHeader()
		{
			if (pduReaderState != readData)
			{
				Assertion.Assert(pduReaderState == readData, "Illegal pduReaderState");
			}
			if (pdvBytesLeft != 0)
			{
				Assertion.Assert(pdvBytesLeft == 0, "Illegal call: pdvBytesLeft != 0");
			}
			if (pduBytesLeft < 6)
			{
				Violation("DICOM protocol error: incomplete PDV in PDU");
			}
			pdvBytesLeft = ReadBigEndianInteger();
			incomingPresConId = 255 & ReadInputStreamByte();
			var flags = ReadInputStreamByte();
			if (pdvBytesLeft < 2)
			{
				Violation("DICOM protocol error: PDV size < 2");
			}
			pduBytesLeft -= 6;
			pdvBytesLeft -= 2;
			if (pduBytesLeft == 0)
			{
				pduReaderState = readWaitPdu;
			}
			// The data may not run past the PDU: with 1000 PDU bytes left, a PDV claiming 1200
			// data bytes is a violation.
			if (pdvBytesLeft > pduBytesLeft)
			{
				Violation("DICOM protocol error: PDV size exceeds PDU size");
			}
			isIncomingCmd = (flags & 0x01) != 0x00; // bit 0
			isIncomingLastFragment = (flags & 0x02) != 0x00; // bit 1
		}

		/// <summary>
		/// Makes sure the current PDV has data or the message has ended, reading further PDV
		/// headers and, when a PDU is used up, further PDUs. NextPDU handles any non-data PDU met
		/// on the way and may end the association, in which case this throws. A zero-length PDV
		/// that is not the last fragment is stepped over, while a zero-length last fragment ends
		/// the loop with nothing to read. User callers pass false so that an IOException stored by
		/// the read-ahead thread is raised on their thread first.
		/// </summary>
		private void ReadIntoPDVData(bool fromReadAhead)
		{
			if (!fromReadAhead)
			{
				pdvReadAheadThread.ThrowExceptionWhenPending();
			}

			// The stream of the association this read is for: a read-ahead that waited here while
			// its association was released reads nothing of the next association.
			IByteInputStream associationStream = inputStream;
			while (pdvBytesLeft == 0 && !isIncomingLastFragment)
			{
				if (pduBytesLeft == 0)
				{
					lock (readPDUSynchronize)
					{
						// Handles PDUs through NextPDU until the first non-empty data PDU header
						// is read, or until the association or stream changes underneath it.
						while (associationState == mStateAssociated && inputStream == associationStream && pduReaderState != readData)
						{
							NextPDU();
						}
					}
					if (associationState != mStateAssociated || inputStream != associationStream)
					{
						// if not associated, throw an exception and discard pending input data
						throw new DICOMException("No longer associated");
					}
				}
				ReadPDVHeader();
				// The start-of-message timing line is logged only at the first PDV read after the
				// previous message's end was logged.
				if (newMessageIncoming && LogEvent.timing.isOn)
				{
					var messageKind = isIncomingCmd ? "Cmd-message" : "Data-message";
					startTimeIncoming = DateTime.UtcNow.Ticks;
					Log.LogInfo(LogEvent.timing, "DUL-read:  start DICOM " + messageKind + " (" +
						(startTimeIncoming - endTimeOutgoing) + " msec since write)");
					newMessageIncoming = false;
				}
			}
		}

		//
		//	PDU Handlers
		//
		private void HandleAssociateRequest()
		{
			// Reads and decodes an A-ASSOCIATE-RQ body. A body of 4 bytes or less is refused with
			// abort reason 0x06. The reader is put back at a PDU boundary before decoding, so a
			// decode failure leaves the stream aligned on the next PDU. On success the state
			// becomes busy-accepting, and the caller decides with FinishAssociate or
			// RejectAssociate.
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (associateRequestDelay != 0)
			{
				IntroduceTestDelay("Associate Request", associateRequestDelay);
			}
			if (pduBytesLeft <= 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming AssociateRequest");
			}
			try
			{
				var buffer = ReadPDUBody(pduBytesLeft);
				pduBytesLeft = 0;
				pduReaderState = readWaitPdu;
				var decoder = new AssociatePDUdecoder(associateDescriptor);
				decoder.HandleAssociateRequest(buffer);
				SetAssociationState(mStateBusyAccepting, mSubStateBusyAcceptingAssociateAccept);
				lastActivityTime = DateTime.UtcNow.Ticks;
			}
			catch (DICOMException)
			{
				// The decoder marks a rejectable request by setting OutgoingRejectReason to
				// anything but 0xff. The state then becomes busy-accepting so the caller can still
				// send a reject; otherwise the association is aborted with the decoder's abort
				// reason.
				if (associateDescriptor.OutgoingRejectReason != 0xff)
				{
					SetAssociationState(mStateBusyAccepting, mSubStateBusyAcceptingAssociateAccept);
					throw;
				}
				SystemAbort(associateDescriptor.OutgoingAbortReason);
				throw;
			}
		}

		/// <summary>
		/// Handles an A-ASSOCIATE-AC on the requester side. The decoder fills the descriptor with
		/// the peer's answer, and entering the associated state starts the read-ahead thread. A
		/// decode failure aborts with the abort reason the decoder left on the descriptor.
		/// </summary>
		private void HandleAssociateAccept()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (pduBytesLeft <= 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming AssociateAccept");
			}
			try
			{
				var buffer = ReadPDUBody(pduBytesLeft);
				pduBytesLeft = 0;
				pduReaderState = readWaitPdu;
				var decoder = new AssociatePDUdecoder(associateDescriptor);
				decoder.HandleAssociateAccept(buffer);
				SetAssociationState(mStateAssociated, 0);
				lastActivityTime = DateTime.UtcNow.Ticks;
			}
			catch (DICOMException)
			{
				SystemAbort(associateDescriptor.OutgoingAbortReason);
				throw;
			}
		}

		/// <summary>
		/// Handles an A-ASSOCIATE-RJ, whose 4-byte body holds a reserved byte, result, source and
		/// reason. It closes the connection and goes idle without throwing, so Associate simply
		/// returns false and the reasons stay on the descriptor for the caller.
		/// </summary>
		private void HandleAssociateReject()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (pduBytesLeft != 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming AssociateReject");
			}
			var buffer = new byte[pduBytesLeft];
			inputStream.ReadBytesExact(pduBytesLeft, 0, buffer);
			pduBytesLeft = 0;
			pduReaderState = readWaitPdu;
			var result = buffer[1];
			var source = buffer[2];
			var reason = buffer[3];
			if (waitForDisconnectDelay != 0)
			{
				IntroduceTestDelay("Wait for Disconnect", waitForDisconnectDelay);
			}
			Disconnect();
			SetAssociationState(mStateIdle, 8);
			associateDescriptor.IncomingRejectResult = result;
			associateDescriptor.IncomingRejectSource = source;
			associateDescriptor.IncomingRejectReason = reason;
			Log.LogUserRecoverableError(LogEvent.peer, "Association rejected by Peer (" +
					associateDescriptor.IncomingRejectResultString + ", " +
					associateDescriptor.IncomingRejectSourceString + ", " +
					associateDescriptor.IncomingRejectReasonString + ")");
		}

		/// <summary>
		/// Handles an A-ABORT, reading source and reason after two reserved bytes, then goes idle,
		/// records them and closes the connection. Nothing is thrown here: the loop that called
		/// NextPDU ends because the state changed, and ReadIntoPDVData turns that into "No longer
		/// associated".
		/// </summary>
		private void HandleAbort()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (waitForDisconnectDelay != 0)
			{
				IntroduceTestDelay("Wait for Disconnect", waitForDisconnectDelay);
			}
			if (pduBytesLeft != 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming Abort");
			}
			var buffer = new byte[pduBytesLeft];
			lastActivityTime = DateTime.UtcNow.Ticks;
			inputStream.ReadBytesExact(pduBytesLeft, 0, buffer);
			lastActivityTime = DateTime.UtcNow.Ticks;
			pduBytesLeft = 0;
			pduReaderState = readWaitPdu;
			var source = buffer[2];
			var reason = buffer[3];
			SetAssociationState(mStateIdle, 5);
			associateDescriptor.IncomingAbortSource = source;
			associateDescriptor.IncomingAbortReason = reason;
			Disconnect();
			Log.LogWarning(LogEvent.peer, "Association ABORTED by Peer (" + associateDescriptor.IncomingAbortSourceString +
					", " + associateDescriptor.IncomingAbortReasonString + ")");
		}

		/// <summary>
		/// Handles an A-RELEASE-RQ by answering with an A-RELEASE-RP, then keeps reading until the
		/// peer closes, after which the state is idle and the connection closed. WaitForDisconnect
		/// runs inside this call, so the caller's loop only continues once the association is over.
		/// </summary>
		private void HandleReleaseRequest()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (releaseRequestDelay != 0)
			{
				IntroduceTestDelay("Release Request", releaseRequestDelay);
			}
			if (pduBytesLeft != 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming ReleaseRequest");
			}
			var buffer = new byte[pduBytesLeft];
			lastActivityTime = DateTime.UtcNow.Ticks;
			inputStream.ReadBytesExact(pduBytesLeft, 0, buffer);
			lastActivityTime = DateTime.UtcNow.Ticks;
			pduBytesLeft = 0;
			pduReaderState = readWaitPdu;
			SendReleaseReply();
			WaitForDisconnect(3);
		}

		/// <summary>
		/// Handles an A-RELEASE-RP by going idle with sub-state 7 and closing the connection, which
		/// ends the Releasing loop; Releasing then overwrites the sub-state.
		/// </summary>
		private void HandleReleaseReply()
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (pduBytesLeft != 4)
			{
				SystemAbort((byte)0x06);
				Violation("Illegal formatted incoming ReleaseReply");
			}
			var buffer = new byte[pduBytesLeft];
			lastActivityTime = DateTime.UtcNow.Ticks;
			inputStream.ReadBytesExact(pduBytesLeft, 0, buffer);
			lastActivityTime = DateTime.UtcNow.Ticks;
			pduBytesLeft = 0;
			pduReaderState = readWaitPdu;
			SetAssociationState(mStateIdle, 7);
			if (waitForDisconnectDelay != 0)
			{
				IntroduceTestDelay("Wait for Disconnect", waitForDisconnectDelay);
			}
			Disconnect();
		}

		// PDU handler loop
		private void NextPDU()
		{
			// First discards any body of the current PDU still unread, for example data the user
			// stopped reading, so the next header is read at a PDU boundary. Then it reads one
			// header and accepts each PDU type only in the states listed in its case; any other
			// combination aborts with reason 0x02 and throws. Every caller holds
			// readPDUSynchronize while calling this.
			if (pduBytesLeft > 0)
			{
				if (logPDUError)
				{
					Log.LogWarning(LogEvent.unknown, "Skipping pending input P-DATA-TF data");
					logPDUError = false;
				}

				// skip the not yet consumed remainder of the current PDU
				lastActivityTime = DateTime.UtcNow.Ticks;
				CopyPDUBody(pduBytesLeft, null);
				lastActivityTime = DateTime.UtcNow.Ticks;
				pduBytesLeft = 0;
				pduReaderState = readWaitPdu;
			}

			var unexpectedPDU = false;
			ReadPDUHeader();
			if (LogEvent.dicomPduTracking.isOn)
			{
				Log.LogInfo(LogEvent.dicomPduTracking, "Reading PDU: " + pduBytesLeft + " Bytes");
			}

			switch (pduType)
			{
				case 0x01:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-ASSOCIATE-RQ PDU");
					}
					if (associationState == mStateWaitAssociate)
					{
						HandleAssociateRequest();
						if (dicomLogger != null)
						{
							dicomLogger.Init(associateDescriptor, true);

							if (dicomLogger.DICOMLogEnabled)
							{
								dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-RQ", associateDescriptor.ToString(),
												201);
							}
						}
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				case 0x02:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-ASSOCIATE-AC PDU");
					}
					if (associationState == mStateAssociating)
					{
						HandleAssociateAccept();
						if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
						{
							dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-AC", associateDescriptor.ToString(), 201);
						}
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				case 0x03:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-ASSOCIATE-RJ PDU");
					}
					if (associationState == mStateAssociating)
					{
						HandleAssociateReject();
						if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
						{
							dicomLogger.CreateDICOMPDULog("A-ASSOCIATE-RJ", associateDescriptor.ToString(), 201);
						}
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				case 0x05:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-RELEASE-RQ PDU");
					}
					if (associationState == mStateAssociated
					    || associationState == mStateReleasing
					    || associationState == mStateWaitDisconnect)
					{
						// The release request is logged before it is handled, because
						// HandleReleaseRequest does not return until the peer has disconnected.
						if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
						{
							dicomLogger.CreateDICOMPDULog("A-RELEASE-RQ", null, 201);
						}
						HandleReleaseRequest();
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				case 0x06:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-RELEASE-RP PDU");
					}
					if (associationState == mStateReleasing
					    || associationState == mStateWaitDisconnect)
					{
						HandleReleaseReply();
						if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
						{
							dicomLogger.CreateDICOMPDULog("A-RELEASE-RP", null, 201);
						}
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				case 0x07:
					if (LogEvent.dicomMessageTracking.isOn)
					{
						Log.LogInfo(LogEvent.dicomMessageTracking, "Receiving A-ABORT PDU");
					}
					// An abort is accepted in every state except waiting for an association
					// request and recovering.
					if (associationState == mStateAssociated
					    || associationState == mStateAssociating
					    || associationState == mStateReleasing
					    || associationState == mStateWaitDisconnect
					    || associationState == mStateBusyAccepting
					    || associationState == mStateIdle)
					{
						HandleAbort();
						if (dicomLogger != null && dicomLogger.DICOMLogEnabled)
						{
							dicomLogger.CreateDICOMPDULog("A-ABORT", null, 201);
						}
					}
					else
					{
						unexpectedPDU = true;
					}
					break;

				// For a data PDU only the header is consumed here, and the state stays readData
				// with the body pending. Idle, releasing and wait-disconnect accept it too, and
				// the next NextPDU call skips its body.
				case 0x04:
					if ((associationState != mStateAssociated) &&
						(associationState != mStateReleasing) &&
						(associationState != mStateWaitDisconnect) &&
						(associationState != mStateIdle))
					{
						unexpectedPDU = true;
					}
					break;

				default:
					SystemAbort((byte)0x01);
					Violation("Receiving unrecognized pduType 0x" + pduType.ToString("X"));
					break;
			}

			if (unexpectedPDU)
			{
				SystemAbort(0x02);
				Violation("Receiving unexpected pduType 0x" + pduType.ToString("X") + " when in state " +
						associationState);
			}
		}

		//
		//	Complex Delegates
		//
		private void SystemAbort(byte abortReason)
		{
			// Sends an abort with source 0x02 and then, unless no association exists yet (idle or
			// waiting for a request), reads until the peer closes. If the abort cannot be sent,
			// the state becomes idle with sub-state 6 and no wait happens.
			try
			{
				SendAbortRequest(0x02, abortReason);
				if ((associationState != mStateIdle) && (associationState != mStateWaitAssociate))
				{
					WaitForDisconnect(6);
				}
			}
			catch (IOException)
			{
				SetAssociationState(mStateIdle, 6);
			}
		}

		/// <summary>
		/// Closes the connection and stops the timer but leaves the association state alone, so
		/// callers set the state themselves. IOExceptions from closing are ignored.
		/// </summary>
		private void Disconnect()
		{
			try
			{
				StopAssociationTimer();
				if (inputStream != null)
				{
					((IIOControl)inputStream).Close();
				}
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// Enters wait-disconnect with the given sub-state, then waits for the peer to close.
		/// </summary>
		private void WaitForDisconnect(int subState)
		{
			SetAssociationState(mStateWaitDisconnect, subState);
			WaitForDisconnect();
		}

		/// <summary>
		/// Reads PDUs until a handler leaves the wait-disconnect state or reading fails. The peer
		/// closing the connection is the normal way out, so every exception is ignored. Either way,
		/// the state ends idle with the current sub-state, and the connection is closed.
		/// </summary>
		private void WaitForDisconnect()
		{
			try
			{
				lastActivityTime = DateTime.UtcNow.Ticks;
				lock (readPDUSynchronize)
				{
					while (associationState == mStateWaitDisconnect)
					{
						NextPDU();
					}
				}
				lastActivityTime = DateTime.UtcNow.Ticks;
			}
			catch (Exception)
			{
			}
			SetAssociationState(mStateIdle, associationSubState);
			Disconnect();
		}

		/// <summary>
		/// On the acceptor side, reads PDUs until an A-ASSOCIATE-RQ moves the state to
		/// busy-accepting. A socket timeout inside the IOException counts as the ARTIM timer
		/// expiring; other I/O failures go idle and rethrow. If the loop ends in any other state,
		/// for example after an abort, the caller gets a DICOMException.
		/// </summary>
		private void WaitForAssociate()
		{
			Exception readPduException = null;
			try
			{
				lock (readPDUSynchronize)
				{
					while (associationState == mStateWaitAssociate)
					{
						NextPDU();
					}
				}
			}
			catch (DICOMException)
			{
				// assuming PDU completed reading...
				throw;
			}
			catch (IOException e)
			{
				readPduException = e.InnerException as SocketException;
				if (readPduException != null && (readPduException as SocketException).ErrorCode == (int)SocketError.TimedOut)
				{
					SetAssociationState(mStateIdle, mSubStateIdleArtimTimeout);
					Disconnect();
					Abnormal("ARTIM-timeout receiving AssociateRQ");
				}
				else
				{
					SetAssociationState(mStateIdle, 10);
					Disconnect();
					throw;
				}
			}
			if (associationState != mStateBusyAccepting)
			{
				Abnormal("Did not receive expected AssociateRQ");
			}
		}

		/// <summary>
		/// On the requester side, reads PDUs until the peer's accept, reject or abort moves the
		/// state out of associating. DICOMExceptions pass through unchanged because their handlers
		/// already set the state; I/O failures go idle, close the connection and rethrow.
		/// </summary>
		private void Associating()
		{
			try
			{
				lock (readPDUSynchronize)
				{
					while (associationState == mStateAssociating)
					{
						NextPDU();
					}
				}
			}
			catch (DICOMException)
			{
				// assuming PDU completed reading...
				throw;
			}
			catch (IOException)
			{
				SetAssociationState(mStateIdle, 10);
				Disconnect();
				throw;
			}
		}

		/// <summary>
		/// Reads PDUs until the release reply arrives. The finally block always ends in idle with
		/// sub-state mSubStateIdleDisconnected and the connection closed. This holds even after
		/// success, when HandleReleaseReply has already done both, and even when no release request
		/// was sent.
		/// </summary>
		private void Releasing()
		{
			try
			{
				lock (readPDUSynchronize)
				{
					while (associationState == mStateReleasing)
					{
						NextPDU();
					}
				}
				if (associationState != mStateIdle)
				{
					Abnormal("Did not receive expected ReleaseRP");
				}
			}
			catch (IOException e)
			{
				Log.LogWarning(LogEvent.abnormal, "Received exception instead of expected ReleaseRP", e);
				throw;
			}
			finally
			{
				SetAssociationState(mStateIdle, mSubStateIdleDisconnected);
				Disconnect();
			}
		}
		#endregion

		#region --- Internal Usage ----------------------

		/// <summary>
		/// True once the user has consumed the whole last fragment of the current message: either
		/// that fragment's data is used up, or the read-ahead thread has already moved the fact
		/// into userAtEndOfLastFragment.
		/// </summary>
		private bool IsAtEndOfUserData
		{
			get
			{
				bool temp;
				lock (lastFragmentCheckSynchronize)
				{
					temp = userAtEndOfLastFragment || (isIncomingLastFragment && pdvBytesLeft == 0);
				}
				return temp;
			}
		}
		#endregion

		#region === IDicomNetworkConnection Interface ==========================

		#region --- Connect and Release Methods -----------------------

		/// <summary>
		/// Requester entry point: requires idle and connects unless a connection is passed in. The
		/// A-ASSOCIATE-RQ is sent under controlSynchronize, but the reply is awaited outside that
		/// lock so an Abort from another thread can still take it. Returns true when accepted and
		/// false after a reject or abort from the peer; connection and I/O failures leave the state
		/// idle and throw IOException. A passed-in connection must be a TCPIPNetworkConnection,
		/// because the throttle delay is set through that cast.
		/// </summary>
		public virtual bool Associate(IDICOMAssociateDescriptor dicomDesc, ITCPIPNetworkConnection connection)
		{
			lock (controlSynchronize)
			{
				if (associationState != mStateIdle)
				{
					Abnormal("Already Associated (or some other non-IDLE state)");
				}
				associateDescriptor = dicomDesc;
				// The descriptor must be assigned first, because SetAssociationState writes the
				// state into it.
				SetAssociationState(mStateAssociating, mSubStateAssociating);
				DefinedStateOnAssociate();
				if (connection == null)
				{
					try
					{
						connection = SetupTCPIPConnection(dicomDesc);
					}
					catch (SocketException e)
					{
						SetAssociationState(mStateIdle, 10);
						throw new IOException("Invalid Host / Unknown host: " + e.Message, e);
					}
					catch (IOException e)
					{
						// A TLS authentication failure is also written to the audit trail when
						// auditing is on.
						if (e is TLSAuthException)
						{
							SendAuditRecord(e.Message);
						}
						SetAssociationState(mStateIdle, 10);
						throw;
					}
				}
				((TCPIPNetworkConnection)connection).MaxThrottleDelay = MaxThrottleDelay;
				inputStream = (IByteInputStream)connection;
				outputStream = (IByteOutputStream)connection;
				SetAssociationState(mStateAssociating, mSubStateAssociatingTransportConnected);
				// The timer starts before the request is sent, so the reply timeout also covers a
				// peer that never answers.
				StartAssociationTimer();
				try
				{
					SendAssociateRequest();
				}
				catch (IOException)
				{
					SetAssociationState(mStateIdle, 10);
					throw;
				}
			}
			Associating();
			return associationState == mStateAssociated;
		}

		/// <summary>
		/// Opens its own connection from the descriptor's address and TLS settings.
		/// </summary>
		public virtual bool Associate(IDICOMAssociateDescriptor dicomDesc)
		{
			return Associate(dicomDesc, null);
		}

		/// <summary>
		/// Only the requester sends a release; on an acceptor, Release is turned into an A-ABORT.
		/// The request is sent under controlSynchronize and the reply is awaited in the finally
		/// block outside it, so the state ends idle with the connection closed even if sending
		/// failed or the state was not associated.
		/// </summary>
		public virtual void Release()
		{
			if (associateDescriptor.IsAssociationAcceptor)
			{
				if (LogEvent.state.isOn)
				{
					Log.LogInfo(LogEvent.state, "Converting Release() into Abort() because we are association Acceptor (SCP)");
				}
				Abort();
			}
			else
			{
				try
				{
					lock (controlSynchronize)
					{
						if (associationState != mStateAssociated)
						{
							Abnormal("Not Associated");
						}
						SetAssociationState(mStateReleasing, mSubStateReleasing);
						SendReleaseRequest();
					}
				}
				catch (IOException)
				{
					throw;
				}
				finally
				{
					Releasing();
				}
			}
		}

		public virtual IDICOMAssociateDescriptor AssociateDescriptor
		{
			get { return associateDescriptor; }
		}

		/// <summary>
		/// Aborts with reason 0 and source 0x00.
		/// </summary>
		public virtual void Abort()
		{
			Abort(0);
		}

		/// <summary>
		/// In any state with a live association, the state moves to wait-disconnect, an A-ABORT
		/// with source 0x00 is sent, and the wait for the peer to close runs outside
		/// controlSynchronize. In the remaining states there is nothing to abort: the connection is
		/// closed, the state is forced to idle where it is not already, and a DICOMException is
		/// thrown.
		/// </summary>
		public virtual void Abort(byte abortReason)
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			var waitForAbortDisconnect = false;
			lock (controlSynchronize)
			{
				switch (associationState)
				{
					case mStateAssociated:
					case mStateAssociating:
					case mStateReleasing:
					case mStateBusyAccepting:
					case mStateRecovering:
						SetAssociationState(mStateWaitDisconnect, mSubStateWaitDisconnectSystemAbort);
						waitForAbortDisconnect = true;
						SendAbortRequest(0x00, abortReason);
						break;
					case mStateWaitAssociate:
						SetAssociationState(mStateIdle, mSubStateWaitDisconnectSystemAbort);
						Disconnect();
						Abnormal("Unexpected state for Abort()");
						break;
					case mStateWaitDisconnect:
						SetAssociationState(mStateIdle, associationSubState);
						Disconnect();
						Abnormal("Unexpected state for Abort()");
						break;
					case mStateIdle:
					default:
						if (inputStream != null)
						{
							Disconnect();
						}
						Abnormal("Unexpected state for Abort()");
						break;
				}
			}
			if (waitForAbortDisconnect)
			{
				WaitForDisconnect();
			}
		}

		/// <summary>
		/// Acceptor entry point: takes an accepted connection and creates a fresh descriptor
		/// carrying the ARTIM timeout. It records the peer address and reverse-DNS host name and,
		/// for TLS sockets, the peer certificate and TLS settings. It then starts the timer and
		/// reads until an A-ASSOCIATE-RQ has been handled. The returned descriptor describes the
		/// request, and the caller must follow with FinishAssociate or RejectAssociate.
		/// </summary>
		public virtual IDICOMAssociateDescriptor WaitForAssociate(ITCPIPNetworkConnection connection, uint ARTIMTimeoutSeconds)
		{
			lock (controlSynchronize)
			{
				if (associationState != mStateIdle)
				{
					Abnormal("Already Associated (or some other non-IDLE state)");
				}
				DefinedStateOnAssociate();
				inputStream = (IByteInputStream)connection;
				outputStream = (IByteOutputStream)connection;
				associateDescriptor = new DICOMAssociateDescriptor();
				associateDescriptor.ARTIMValue = (int)ARTIMTimeoutSeconds;
				associateDescriptor.IsAssociationAcceptor = true;
				// Peer lookup is best effort: any failure, such as a reverse DNS error, leaves the
				// remaining fields unset and the association goes on.
				try
				{
					var socket= connection.Socket;
					if (socket != null)
					{
						string ipAddress = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
						associateDescriptor.TCPIPAddressURL = ipAddress;
						var hostName = Dns.GetHostEntry(ipAddress).HostName;
						associateDescriptor.PeerHostName = hostName;
					}
					else
					{
						var tlsSocket = (TLSSocket)connection.TLSSocket;
						string ipAddress = tlsSocket.PeerAddress;
						associateDescriptor.TCPIPAddressURL = ipAddress;
						var hostName = Dns.GetHostEntry(ipAddress).HostName;
						associateDescriptor.PeerHostName = hostName;

						associateDescriptor.TLSSecure = true;
						associateDescriptor.PeerTLSCertificateName = tlsSocket.PeerCertName;
						associateDescriptor.TLSCertificate = tlsSocket.GetCertificate();
						associateDescriptor.TLSEncryption=(tlsSocket.GetMode() == 0 || tlsSocket.GetMode() == 2) 
														&& tlsSocket.GetCipherAlgorithm() != 5;
						associateDescriptor.TLSAuthentication = tlsSocket.GetMode() == 0 ||
																tlsSocket.GetMode() == 1;
					}
				}
				catch (Exception)
				{
				}
				SetAssociationState(mStateWaitAssociate, mSubStateIdle);
				// From here the timer's ARTIM check covers the wait for the request.
				StartAssociationTimer();
			}
			WaitForAssociate();
			return associateDescriptor;
		}

		/// <summary>
		/// Accepts or refuses the request read by WaitForAssociate. A null descriptor sends a fixed
		/// reject through RejectAssociate and returns false. Otherwise the caller's descriptor,
		/// which must be a DICOMAssociateDescriptor, is combined with the received one through
		/// IntersectWith and adopted. The state then becomes associated, which starts the
		/// read-ahead, and an A-ASSOCIATE-AC is sent. Returns true when associated.
		/// </summary>
		public virtual bool FinishAssociate(IDICOMAssociateDescriptor dicomDesc) 
		{
			lock (controlSynchronize)
			{
				if (associationState != mStateBusyAccepting)
				{
					Abnormal("Illegal (not busy accepting)");
				}
				if (dicomDesc == null)
				{
					RejectAssociate(0x01, 0x01, 0x01);
				}
				else
				{
					if (LogEvent.stateDetails.isOn)
					{
						Log.LogInfo(LogEvent.stateDetails, dicomDesc.ToString());
					}
					((DICOMAssociateDescriptor)dicomDesc).IntersectWith(associateDescriptor);
					// Adopted before the state change so that SetAssociationState logs the
					// combined descriptor and the accept is encoded from it.
					associateDescriptor = dicomDesc;
					SetAssociationState(mStateAssociated, 0);
					lastActivityTime = DateTime.UtcNow.Ticks;
					try
					{
						SendAssociateAccept();
					}
					catch (DICOMException)
					{
						SystemAbort(0x00);
						throw;
					}
				}
			}
			return associationState == mStateAssociated;
		}

		/// <summary>
		/// Requires busy-accepting. Sends an A-ASSOCIATE-RJ with the caller's values, then waits
		/// outside controlSynchronize for the peer to close; the state ends idle.
		/// </summary>
		public virtual void RejectAssociate(byte rejectResult, byte rejectSource, byte rejectReason)
		{
			lock (controlSynchronize)
			{
				if (associationState != mStateBusyAccepting)
				{
					Abnormal("Illegal (not busy accepting)");
				}
				SetAssociationState(mStateWaitDisconnect, 7);
				SendAssociateReject(rejectResult, rejectSource, rejectReason);
			}
			WaitForDisconnect();
		}

		#endregion

		#region --- Object Transfer Methods For DICOM Network -------------

		/// <summary>
		/// The getter reports the command bit of the last incoming PDV; the setter marks the
		/// following outgoing PDVs as command or data. The two sides do not affect each other.
		/// </summary>
		public virtual bool CmdFlag
		{
			get { return isIncomingCmd; }
			set { isOutgoingCmd = value; }
		}

		/// <summary>
		/// The getter reports whether the current incoming message is fully read. The setter marks
		/// the next PDV written: WriteBytes builds its header with the mark and then clears it, and
		/// WriteFinalBytes sets it itself.
		/// </summary>
		public virtual bool LastFragmentFlag
		{
			get { return IsAtEndOfUserData; } 
			set { isOutgoingLastFragment = value; }
		}

		/// <summary>
		/// The getter returns the id of the last received PDV; the setter sets the id written into
		/// the following outgoing PDV headers.
		/// </summary>
		public virtual int PresentationContextId
		{
			get { return incomingPresConId; }
			set { outgoingPresConId = value; }
		}

		/// <summary>
		/// Starts reading the next incoming message; throws NoConnectionException when not
		/// associated. Any unread data of the current message is first read and thrown away in 16
		/// KiB steps. Then the end marker is consumed: userAtEndOfLastFragment if the read-ahead
		/// has set it, otherwise isIncomingLastFragment, which lets ReadIntoPDVData fetch the first
		/// PDV of the next message.
		/// </summary>
		public virtual void WaitForNextObject() 
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			lock (pdvReadAheadSynchronize)
			{
				if (associationState != mStateAssociated)
				{
					throw new NoConnectionException("Not Associated");
				}
				var isEOS = EndOfStream;
				if (!isEOS)
				{
					if (LogEvent.unknown.isOn)
					{
						Log.LogWarning(LogEvent.unknown, "Still pending user input data when calling waitForNextObject(), start skipping...");
					}
					const int cacheBuferSize = 16 * 1024;
					var buffer = ByteArrayCacheLargeEnough.Cache.Alloc(cacheBuferSize);
					// switch to skipping mode
					while (!IsAtEndOfUserData)
					{
						ReadBytesAvailable(buffer.Length, 0, buffer);
					}
					ByteArrayCacheLargeEnough.Cache.Free(ref buffer);
				}
				lock (lastFragmentCheckSynchronize)
				{
					// consume the user-at-end-of-last-fragment flag
					if (userAtEndOfLastFragment)
					{
						userAtEndOfLastFragment = false;
					}
					else
					{
						isIncomingLastFragment = false;
					}
				}
				try
				{
					ReadIntoPDVData(false);
				}
				finally
				{
					// Wakes the read-ahead thread if the new PDV is already empty; the thread may
					// be gone if the association ended during the read.
					if (pdvReadAheadThread != null)
					{
						pdvReadAheadThread.UserReadEnds();
					}
				}
			}
		}

		/// <summary>
		/// Fills up to nMax bytes, crossing PDV and PDU boundaries within the current message, and
		/// returns fewer only when the message ends; 0 means the message has ended. Example: with
		/// nMax 100 and 30 bytes left in the PDV, it reads those 30, then ReadIntoPDVData loads the
		/// next fragment and 70 more are read from it.
		/// </summary>
		public virtual int ReadBytesExact(int nMax, int offset, byte[] buffer)
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			lock (pdvReadAheadSynchronize) 
			{
				if ((associationState == mStateAssociated) && IsAtEndOfUserData)
				{
					return 0;
				}
				if (associationState != mStateAssociated)
				{
					throw new DICOMException("Not Associated");
				}
				if (IsAtEndOfUserData)
				{
					return 0;
				}
				// The PDV is empty, so the next one is loaded first. An IOException from that
				// load, possibly one stored by the read-ahead, still wakes the read-ahead before
				// it propagates.
				if (pdvBytesLeft == 0)
				{
					try
					{
						ReadIntoPDVData(false);
					}
					catch (IOException)
					{
						if (pdvReadAheadThread != null)
						{
							pdvReadAheadThread.UserReadEnds();
						}
						throw;
					}
				}
				// The current PDV covers the whole request, so one read is enough.
				if (pdvBytesLeft >= nMax)
				{
					lastActivityTime = DateTime.UtcNow.Ticks;
					lock (readPDUSynchronize)
					{
						var ret = inputStream.ReadBytesExact(nMax, offset, buffer);
						lastActivityTime = DateTime.UtcNow.Ticks;
						pduBytesLeft -= ret;
						pdvBytesLeft -= ret;
						if (pduBytesLeft == 0)
						{
							pduReaderState = readWaitPdu;
							if (LogEvent.timing.isOn)
							{
								TimingCheckEndOfIncomingMessage();
							}
						}
						pdvReadAheadThread.UserReadEnds();
						return ret;
					}
				}
				// The request is larger than what remains in the PDV.
				if (pdvBytesLeft > 0)
				{
					lastActivityTime = DateTime.UtcNow.Ticks;
					lock (readPDUSynchronize)
					{
						var rcvd = inputStream.ReadBytesExact(pdvBytesLeft, offset, buffer);
						lastActivityTime = DateTime.UtcNow.Ticks;
						pduBytesLeft -= rcvd;
						pdvBytesLeft -= rcvd;
						if (pduBytesLeft == 0)
						{
							pduReaderState = readWaitPdu;
							if (LogEvent.timing.isOn)
							{
								TimingCheckEndOfIncomingMessage();
							}
						}
						while (rcvd < nMax && !EndOfStream)
						{
							try
							{
								ReadIntoPDVData(false);
							}
							catch (IOException)
							{
								if (pdvReadAheadThread != null)
								{
									pdvReadAheadThread.UserReadEnds();
								}
								throw;
							}
							if (!EndOfStream)
							{
								// Each later piece is capped at what the newly loaded PDV holds.
								var chunk = nMax - rcvd;
								if (chunk > pdvBytesLeft)
								{
									chunk = pdvBytesLeft;
								}
								lastActivityTime = DateTime.UtcNow.Ticks;
								var ret = inputStream.ReadBytesExact(chunk, offset + rcvd, buffer);
								lastActivityTime = DateTime.UtcNow.Ticks;
								rcvd += ret;
								pduBytesLeft -= ret;
								pdvBytesLeft -= ret;
								if (pduBytesLeft == 0)
								{
									pduReaderState = readWaitPdu;
									if (LogEvent.timing.isOn)
									{
										TimingCheckEndOfIncomingMessage();
									}
								}
							}
						}
						lastActivityTime = DateTime.UtcNow.Ticks;
						pdvReadAheadThread.UserReadEnds();
						return rcvd;
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// Returns at most min(nMax, pdvBytesLeft) bytes, or fewer if the connection has fewer at
		/// hand, and never crosses a PDV boundary; it returns 0 at the end of the message.
		/// WaitForNextObject uses it to skip unread data.
		/// </summary>
		public virtual int ReadBytesAvailable(int nMax, int offset, byte[] buffer)
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			lock (pdvReadAheadSynchronize)
			{
				if ((associationState == mStateAssociated) && IsAtEndOfUserData)
				{
					return 0;
				}
				if (associationState != mStateAssociated)
				{
					throw new DICOMException("Not Associated");
				}
				if (IsAtEndOfUserData)
				{
					return 0;
				}
				if (pdvBytesLeft == 0)
				{
					try
					{
						ReadIntoPDVData(false);
					}
					catch (IOException)
					{
						if (pdvReadAheadThread != null)
						{
							pdvReadAheadThread.UserReadEnds();
						}
						throw;
					}
				}
				if (pdvBytesLeft > 0)
				{
					var maxRead = (nMax <= pdvBytesLeft ? nMax : pdvBytesLeft);
					var ret = 0;
					lastActivityTime = DateTime.UtcNow.Ticks;
					lock (readPDUSynchronize)
					{
						ret = inputStream.ReadBytesAvailable(maxRead, offset, buffer);
						lastActivityTime = DateTime.UtcNow.Ticks;
						pduBytesLeft -= ret;
						pdvBytesLeft -= ret;
						if (pduBytesLeft == 0)
						{
							pduReaderState = readWaitPdu;
							if (LogEvent.timing.isOn)
							{
								TimingCheckEndOfIncomingMessage();
							}
						}
						lastActivityTime = DateTime.UtcNow.Ticks;
						pdvReadAheadThread.UserReadEnds();
						return ret;
					}
				}
				lastActivityTime = DateTime.UtcNow.Ticks;
				pdvReadAheadThread.UserReadEnds();
				return 0;
			}
		}

		/// <summary>
		/// Returns one data byte as 0 to 255, or -1 at the end of the message. With data left in
		/// the PDV it reads directly and wakes the read-ahead when that empties the PDV; otherwise
		/// it calls ReadBytesExact with a length of 1, which loads the next PDV.
		/// </summary>
		public virtual int ReadByte()
		{
			lock (pdvReadAheadSynchronize)
			{
				if (associationState != mStateAssociated)
				{
					throw new DICOMException("Not Associated");
				}
				if (pdvBytesLeft > 0)
				{
					pduBytesLeft--;
					pdvBytesLeft--;
					int ret;
					lastActivityTime = DateTime.UtcNow.Ticks;
					lock (readPDUSynchronize)
					{
						ret = inputStream.ReadByte();
						lastActivityTime = DateTime.UtcNow.Ticks;
						if (pduBytesLeft == 0)
						{
							pduReaderState = readWaitPdu;
							if (LogEvent.timing.isOn)
							{
								TimingCheckEndOfIncomingMessage();
							}
						}
						if (pdvBytesLeft == 0)
						{
							pdvReadAheadThread.UserReadEnds();
						}
						lastActivityTime = DateTime.UtcNow.Ticks;
					}
					return ret;
				}
				else
				{
					var r = new byte[1];
					int rcvd;
					lock (readPDUSynchronize)
					{
						rcvd = ReadBytesExact(1, 0, r);
					}
					if (rcvd == 1)
					{
						var retVal = 0xff & r[0];
						return retVal;
					}
					return -1;
				}
			}
		}

		/// <summary>The read buffer size of the connection the PDUs arrive on.</summary>
		public virtual int ReadBufferSize
		{
			get
			{
				return inputStream.ReadBufferSize;
			}
		}

		/// <summary>
		/// True when not associated or when the current message is fully read. When the PDV is
		/// empty and the last fragment has not been seen, the answer depends on the next PDV
		/// header, so this property blocks while reading it from the network.
		/// </summary>
		public virtual bool EndOfStream
		{
			get
			{
				if (associationState != mStateAssociated)
				{
					return true;
				}
				bool exceedsLastFragment;
				lock (lastFragmentCheckSynchronize)
				{
					exceedsLastFragment = !userAtEndOfLastFragment && !isIncomingLastFragment && pdvBytesLeft == 0;
				}
				if (exceedsLastFragment)
				{
					lock (pdvReadAheadSynchronize)
					{
						if (associationState != mStateAssociated)
						{
							throw new DICOMException("Not Associated");
						}
						try
						{
							ReadIntoPDVData(false);
						}
						finally
						{
							if (pdvReadAheadThread != null)
							{
								pdvReadAheadThread.UserReadEnds();
							}
						}
					}
				}
				if (LogEvent.timing.isOn)
				{
					TimingCheckEndOfIncomingMessage();
				}
				return IsAtEndOfUserData;
			}
		}

		/// <summary>
		/// Logs the end of an incoming message once; newMessageIncoming being false shows that a
		/// start line was logged.
		/// </summary>
		private void TimingCheckEndOfIncomingMessage()
		{
			if (LogEvent.timing.isOn && !newMessageIncoming && IsAtEndOfUserData)
			{
				var messageKind = isIncomingCmd ? "Cmd-message" : "Data-message";
				endTimeIncoming = DateTime.UtcNow.Ticks;
				Log.LogInfo(LogEvent.timing, "DUL-read:    end DICOM " + messageKind + " (" +
					(endTimeIncoming - startTimeIncoming) + " msec)");
				newMessageIncoming = true;
			}
		}

		/// <summary>
		/// Each one-byte write sends a whole data PDU: 13 bytes on the wire, 12 of them header.
		/// </summary>
		public virtual void WriteByte(byte b)
		{
			var oneByte = new[] { b };
			WriteBytes(1, 0, oneByte);
		}

		public virtual void WriteFinalByte(byte b)
		{
			var oneByte = new[] { b };
			WriteFinalBytes(1, 0, oneByte);
		}

		/// <summary>
		/// Sends count bytes from buffer as one data PDU holding one PDV, using the current
		/// command, last-fragment and presentation context values. Requires the associated state
		/// and count + offset within the buffer; a null buffer with count 0 sends a PDV with no
		/// data. Header and data are written under writeSynchronize so no other PDU lands between
		/// them. On an IOException the connection is closed and the exception rethrown.
		/// </summary>
		public virtual void WriteBytes(int count, int offset, byte[] buffer)
		{
			lastActivityTime = DateTime.UtcNow.Ticks;
			if (associationState != mStateAssociated)
			{
				throw new DICOMException("Not Associated");
			}
			var bufferLength = (buffer == null) ? 0 : buffer.Length;
			if ((count + offset) > bufferLength)
			{
				throw new ArgumentException("wrong sizes");
			}
			if (count % 1 != 0)
			{
				throw new FailException("odd Fragment length : " + count);
			}
			var header = GetPDUPDVHeader(count);
			if (newMessageOutgoing && LogEvent.timing.isOn)
			{
				startTimeOutgoing = DateTime.UtcNow.Ticks;
				Log.LogInfo(LogEvent.timing, 
							"DUL-write: start DICOM " + (isOutgoingCmd ? "Cmd-message" : "Data-message"));
				newMessageOutgoing = false;
			}
			// Cleared after the header is built, so a last-fragment mark set before this call
			// applies to this PDU only.
			isOutgoingLastFragment = false;
			try
			{
				if (outputStream != null)
				{
					lock (writeSynchronize)
					{
						lastActivityTime = DateTime.UtcNow.Ticks;
						outputStream.WriteBytes(header.Length, 0, header);
						lastActivityTime = DateTime.UtcNow.Ticks;
						if (bufferLength > 0)
						{
							if (LogEvent.dicomPduTracking.isOn)
							{
								Log.LogInfo(LogEvent.dicomPduTracking, "Writing PDU: " + (count + header.Length) + " Bytes");
							}
							outputStream.WriteBytes(count, offset, buffer);
						}
						lastActivityTime = DateTime.UtcNow.Ticks;
					}
				}
			}
			catch (IOException)
			{
				Disconnect();
				throw;
			}
		}

		/// <summary>
		/// Sends the final fragment of a message and flushes the connection. Without a connection
		/// it returns without sending or raising anything, whatever the state.
		/// </summary>
		public virtual void WriteFinalBytes(int count, int offset, byte[] buffer)
		{
			if (outputStream != null)
			{
				lastActivityTime = DateTime.UtcNow.Ticks;
				isOutgoingLastFragment = true;
				WriteBytes(count, offset, buffer);
				if (outputStream is IIOControl)
				{
					lock (writeSynchronize)
					{
						((IIOControl) outputStream).Flush();
						lastActivityTime = DateTime.UtcNow.Ticks;
					}
				}
				if (LogEvent.timing.isOn)
				{
					endTimeOutgoing = DateTime.UtcNow.Ticks;
					Log.LogInfo(LogEvent.timing, "DUL-write:   end DICOM " + (isOutgoingCmd ? "Cmd-message" : "Data-message") + " (" +
						(endTimeOutgoing - startTimeOutgoing) + " msec)");
					newMessageOutgoing = true;
				}
				lastActivityTime = DateTime.UtcNow.Ticks;
			}
		}

		/// <summary>
		/// Forwarded to the connection and ignored while none exists; the connection must be an
		/// ITCPIPNetworkConnection.
		/// </summary>
		public virtual int TimeoutSeconds
		{
			set
			{
				if (inputStream != null)
				{
					((ITCPIPNetworkConnection)inputStream).TimeoutSeconds = value;
				}
			}
		}

		#endregion

		#region --- Utility Functions -------------------

		internal virtual bool EnsureIsAssociated()
		{
			return EnsureIsAssociated(forceReassociate: false, waitBeforeAssociatingForRetry: 0);
		}


		/// <summary>
		/// Returns true when already associated. In idle or recovering, or when forced, it tries
		/// TransparentlyReassociate, which only a requester can do; any other state returns false.
		/// Exceptions are caught and reported as false.
		/// </summary>
		internal bool EnsureIsAssociated(bool forceReassociate, int waitBeforeAssociatingForRetry)
		{
			var success = true;
			try
			{
				if (forceReassociate || associationState == mStateIdle ||
				    associationState == mStateRecovering)
				{
					success = TransparentlyReassociate(forceReassociate, waitBeforeAssociatingForRetry);
				}
				else if (associationState != mStateAssociated)
				{
					success = false;
				}
			}
			catch (Exception)
			{
				success = false;
			}
			return success;
		}

		internal virtual bool AssociationReadActive
		{
			set { isAssociationReadActive = value; }
		}

		internal virtual bool AssociationWriteActive
		{
			set { isAssociationWriteActive = value; }
		}


		#endregion

		#endregion

		#region --- readAhead-related internal classes -------------------------------

		/// <summary>
		/// Background reader that keeps one PDV ahead of the user. Once the user has used up the
		/// current PDV, it reads the next PDV header and any PDUs before it, so end of message is
		/// known without another user read. It runs while the association stays associated and
		/// hands I/O failures to the next user read through ThrowExceptionWhenPending.
		/// </summary>
		public class PdvReadAheadThread
		{
			private DICOMNetworkStreamConnection streamConnection;
			private Thread pdvReadAheadThread;
			private bool active;
			/// <summary>
			/// Holds an exception the thread met until a user read on another thread rethrows it.
			/// </summary>
			private Exception readAheadException;
			/// <summary>
			/// UserReadEnds sets this just before pulsing, so the waiting loop can tell a pulse
			/// from a timeout.
			/// </summary>
			private bool pulsed;

			/// <summary>
			/// Used once, to block the constructor until Run has set active to true; closed
			/// afterwards.
			/// </summary>
			private ManualResetEvent threadSyncObj = new ManualResetEvent(false);

			/// <summary>
			/// Returns only after Run has set active, so a Finish that follows at once cannot be
			/// undone by Run's own active = true.
			/// </summary>
			public PdvReadAheadThread(DICOMNetworkStreamConnection networkStrConn)
			{
				streamConnection = networkStrConn;
				pdvReadAheadThread = ThreadUtil.CreateThread(Run);
				pdvReadAheadThread.IsBackground = true;
				pdvReadAheadThread.Name = "PdvReadAheadThread";
				pdvReadAheadThread.Start();
				try
				{
					threadSyncObj.WaitOne();
				}
				catch (Exception)
				{
					// nop
				}
				threadSyncObj.Close();
				threadSyncObj = null;
			}

			/// <summary>
			/// Throws the stored exception once and clears it. Exceptions that are neither system
			/// nor application exceptions are wrapped in FailException.
			/// </summary>
			public void ThrowExceptionWhenPending()
			{
				if (readAheadException != null)
				{
					var e = readAheadException;
					readAheadException = null;
					if (e is IOException)
					{
						throw (IOException) e;
					}
					else if (e is SystemException)
					{
						throw (SystemException) e;
					}
					else if (e is ApplicationException)
					{
						throw (ApplicationException) e;
					}
					else
					{
						throw new FailException("Unexpected Exception", e);
					}
				}
			}

			public void Finish()
			{
				active = false;
			}

			/// <summary>
			/// User reads call this with pdvReadAheadSynchronize held, which Monitor.Pulse
			/// requires. It wakes the thread only when the current PDV is used up.
			/// </summary>
			public void UserReadEnds()
			{
				if (streamConnection.pdvBytesLeft == 0)
				{
					pulsed = true;
					Monitor.Pulse(streamConnection.pdvReadAheadSynchronize);
				}
			}


			/// <summary>
			/// Stops the loop once the association has left the associated state, checking under
			/// controlSynchronize.
			/// </summary>
			private void EvaluateActive()
			{
				lock (streamConnection.controlSynchronize)
				{
					if (streamConnection.associationState != mStateAssociated)
					{
						active = false;
					}
				}
			}

			/// <summary>
			/// Holds pdvReadAheadSynchronize for the whole loop and gives it up only inside
			/// Monitor.Wait.
			/// </summary>
			public void Run()
			{
				try
				{
					try
					{
						active = true;
						if (LogEvent.associateDetails.isOn)
						{
							Log.LogInfo(LogEvent.associateDetails, "PdvReadAheadThread now active");
						}
						threadSyncObj.Set();
					}
					catch (Exception)
					{
						// nop
					}
					lock (streamConnection.pdvReadAheadSynchronize)
					{
						while (active)
						{
							try 
							{
								// Work is done only when the PDV is used up, no end marker is
								// pending, and no earlier exception is waiting to be picked up.
								if (streamConnection.pdvBytesLeft == 0 && !streamConnection.userAtEndOfLastFragment && readAheadException == null)
								{
									// A fully read last fragment is turned into
									// userAtEndOfLastFragment, so the user still sees end of
									// message while ReadIntoPDVData goes on to the next message's
									// first PDV.
									if (streamConnection.isIncomingLastFragment)
									{
										lock (streamConnection.lastFragmentCheckSynchronize)
										{
											streamConnection.userAtEndOfLastFragment = true;
											streamConnection.isIncomingLastFragment = false;
										}
									}
									streamConnection.ReadIntoPDVData(true);
								}
							}
							catch (IOException e)
							{
								// The exception is stored for the next user read instead of ending
								// the thread; no further read-ahead happens until a user read has
								// taken it.
								readAheadException = e;
								if (LogEvent.associateDetails.isOn)
								{
									Log.LogInfo(LogEvent.associateDetails, "PdvReadAheadThread gets " + e, e);
								}
							}
							EvaluateActive();
							pulsed = false;
							// Waits for a pulse from a user read. A 10-second timeout only repeats
							// the wait, so the loop goes on until pulsed or until Finish clears
							// active.
							while (active && !pulsed)
							{
								try
								{
									if (Monitor.Wait(streamConnection.pdvReadAheadSynchronize, 10000))
									{
										break;
									}
								}
								catch (ThreadInterruptedException)
								{
									break;
								}
							}
							EvaluateActive();
						}
					}
				}
				catch (SystemException e)
				{
					// hook them up in readAheadException...
					readAheadException = e;
					// Any other system or application failure ends the thread and is kept for the
					// next user read.
					active = false;
				}
				catch (ApplicationException e)
				{
					// hook them up in readAheadException...
					readAheadException = e;
					active = false;
				}
				if (LogEvent.associateDetails.isOn)
				{
					Log.LogInfo(LogEvent.associateDetails, "PdvReadAheadThread now terminates");
				}
			}
		}

		#endregion

		public virtual string SessionID
		{
			get { return sessionStoreID; }
			set { sessionStoreID = value; }
		}

		public DICOMNetworkLogger DICOMLogger
		{
			get { return dicomLogger; }
		}

		#region IThrottleConnection Members

		/// <summary>
		/// Applies the rate to the input side, the output side or both, according to the flags, and
		/// remembers the settings so a reassociation can reapply them. Each stream must implement
		/// IThrottleConnection.
		/// </summary>
		public virtual void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
		{
			throttlingRateInKbps = theThrottleRateInKbps;
			throttleType = theThrottleType;
			if (((throttleType & ThrottleType.Input) == ThrottleType.Input) && (inputStream != null))
			{
				((IThrottleConnection) inputStream).Throttle(throttleType, throttlingRateInKbps);
			}
			if (((throttleType & ThrottleType.Output) == ThrottleType.Output) && (outputStream != null))
			{
				((IThrottleConnection) outputStream).Throttle(throttleType, throttlingRateInKbps);
			}
			throttlingEnabled = true;
		}

		/// <summary>
		/// Removes throttling from both streams and stops TransparentlyReassociate from applying
		/// the remembered settings.
		/// </summary>
		public virtual void Unthrottle()
		{
			throttlingEnabled = false;
			if (inputStream != null)
			{
				((IThrottleConnection) inputStream).Unthrottle();
			}
			if (outputStream != null)
			{
				((IThrottleConnection) outputStream).Unthrottle();
			}
		}

		/// <summary>
		/// Upper limit in milliseconds for throttling delays. An acceptor uses
		/// AssociationTimeoutSCP if positive. A requester uses the ARTIM value, lowered to any
		/// smaller positive SCU association, reply or specific reply timeout. Otherwise the limit
		/// is 10 s. Example: ARTIM 30, SCU 0, reply 20 and specific 60 give 20 s, so 20000 ms. With
		/// ARTIM 0 nothing is lowered, and the result is 10000 ms.
		/// </summary>
		private int MaxThrottleDelay
		{
			get
			{
				var timeoutSeconds = 10;
				if (associateDescriptor != null)
				{
					if (associateDescriptor.IsAssociationAcceptor)
					{
						if (associateDescriptor.AssociationTimeoutSCP > 0)
						{
							timeoutSeconds = associateDescriptor.AssociationTimeoutSCP;
						}
					}
					else
					{
						//AssociationRequestReplyTimeout
						var associationRequestReplyTimeoutShortSeconds = associateDescriptor.ARTIMValue;
						// check if this time out is less than AssociationTimeoutSCU
						if (associateDescriptor.AssociationTimeoutSCU > 0)
						{
							if (associationRequestReplyTimeoutShortSeconds > associateDescriptor.AssociationTimeoutSCU)
							{
								associationRequestReplyTimeoutShortSeconds = associateDescriptor.AssociationTimeoutSCU;
							}
						}

						// check if this time out is less than ReplyTimeout
						if (associateDescriptor.ReplyTimeout > 0)
						{
							if (associationRequestReplyTimeoutShortSeconds > associateDescriptor.ReplyTimeout)
							{
								associationRequestReplyTimeoutShortSeconds = associateDescriptor.ReplyTimeout;
							}
						}

						// check if this time out is less than SpecificReplyTimeout
						if (associateDescriptor.SpecificReplyTimeout > 0)
						{
							if (associationRequestReplyTimeoutShortSeconds >
								associateDescriptor.SpecificReplyTimeout)
							{
								associationRequestReplyTimeoutShortSeconds = associateDescriptor.SpecificReplyTimeout;
							}
						}
						if (associationRequestReplyTimeoutShortSeconds > 0)
						{
							timeoutSeconds = associationRequestReplyTimeoutShortSeconds;
						}
					}
				}

				return timeoutSeconds * 1000;
			}
		}

		#endregion

		#region - -- AssociationTimerThread Class --------------- 

		/// <summary>
		/// Wakes every associationTimerCheckDelay milliseconds and calls
		/// HandleAssociationTimerEvent; there is one instance per connection, and each start gets a
		/// new Thread.
		/// </summary>
		private class AssociationTimerThread
		{
			private DICOMNetworkStreamConnection streamConnection;
			private string associationTimerThreadName;
			private Thread timerThread;
			private bool running;

			public AssociationTimerThread(DICOMNetworkStreamConnection networkStrConn)
			{
				streamConnection = networkStrConn;
			}

			/// <summary>
			/// A Thread object cannot be started twice. A start creates a new thread whenever the
			/// timer is not running; a stopped thread (a new association right after a release)
			/// ends on its own, whether it has ended yet or not.
			/// </summary>
			public virtual void StartTimerThread()
			{
				if (timerThread == null || !running)
				{
					if (associationTimerThreadName == null)
					{
						associationTimerThreadName = "AssociationTimerThread" + associationTimerThreadNr++;
					}
					timerThread = ThreadUtil.CreateThread(Run);
					timerThread.Name = associationTimerThreadName;
					timerThread.IsBackground = true;
				}

				if (!running)
				{
					// running is checked again under the lock, so concurrent starts start the
					// thread only once.
					lock(this)
					{
						if (!running)
						{
							running = true;
							timerThread.Start();
						}
					}
				}
			}

			/// <summary>
			/// PulseAll wakes Run from its wait so it can see that running is false; Run still
			/// calls the handler once on the way out.
			/// </summary>
			internal virtual void StopTimerThread()
			{
				if (running)
				{
					lock(this)
					{
						if (running)
						{
							running = false;
							Monitor.PulseAll(this);
						}
					}
				}
			}

			/// <summary>
			/// Loops only while it is the current timerThread, so a thread left over from an
			/// earlier start ends at its next loop check instead of running beside the new one.
			/// </summary>
			public virtual void Run()
			{
				while (running && timerThread == Thread.CurrentThread)
				{
					lock (this)
					{
						if (running)
						{
							try
							{
								Monitor.Wait(this, associationTimerCheckDelay);
							}
							catch (ThreadInterruptedException)
							{
							}
						}
					}
					streamConnection.HandleAssociationTimerEvent();
				}
				// Clears timerThread only if it still refers to this thread, so a thread started
				// meanwhile is kept.
				Interlocked.CompareExchange(ref timerThread, null, Thread.CurrentThread);
			}
		}

		#endregion

		#region association related

		/// <summary>
		/// Creates the timer unless it is disabled for this object's role. Once a timer exists it
		/// is reused, whatever the role of later associations.
		/// </summary>
		private void CreateAssociationTimer()
		{
			if ((associateDescriptor.IsAssociationAcceptor && !disableAssociationTimerOnSCP) ||
				(!associateDescriptor.IsAssociationAcceptor && !disableAssociationTimerOnSCU))
			{
				associationTimerThread = new AssociationTimerThread(this);
			}
		}

		private void StartAssociationTimer()
		{
			if (associationTimerThread == null)
			{
				CreateAssociationTimer();
			}
			if (associationTimerThread != null)
			{
				associationTimerThread.StartTimerThread();
			}
		}

		private void StopAssociationTimer()
		{
			if (associationTimerThread != null)
			{
				associationTimerThread.StopTimerThread();
			}
		}

		/// <summary>
		/// Checks the time since the last read or write activity against the reply, association
		/// and ARTIM timeouts that apply to the current association state, and disconnects,
		/// releases or aborts the association when a timeout has expired.
		/// </summary>
		private void HandleAssociationTimerEvent()
		{
			// Ticks are 100 ns, so dividing the difference by 10000 gives milliseconds: 35 s of
			// silence is 350,000,000 ticks, or 35000 ms. A timeout of 0 disables the check in
			// every section.
			var currentTime = DateTime.UtcNow.Ticks;

			// milliseconds
			var timeDiffInMSecs = (currentTime - lastActivityTime) / 10000;

			if (associationState == mStateAssociated)
			{
				// Section 1 : Association is active and some one is still using network bandwidth
				if (isAssociationReadActive || isAssociationWriteActive)
				{
					// Reply timeout = SpecificReplyTimeout
					var timeout = associateDescriptor.SpecificReplyTimeout * 1000;
					if (timeout > 0)
					{
						if (LogEvent.associationManagementDetails.isOn)
						{
							Log.LogInfo(LogEvent.associationManagementDetails,
										"Associated+Active: currentTime - lastActivityTime = " + timeDiffInMSecs +
										"--- Reply timeout = " + timeout);
						}
						if (timeDiffInMSecs >= timeout)
						{
							DisconnectConnection();
						}
					}
				}
				else // Section 2 : Association is active but not using the network bandwidth
				{
					var timeout = 0;
					if (associateDescriptor.IsAssociationAcceptor)
					{
						// AssociationTimeoutSCP
						timeout = associateDescriptor.AssociationTimeoutSCP;
					}
					else
					{
						//AssociationTimeoutSCU
						timeout = associateDescriptor.AssociationTimeoutSCU;
					}
					if (timeout != 0)
					{
						// Convert to milliseconds
						if (timeout > 0)
						{
							// Positive values are in seconds. A negative value is kept as is, so
							// any idle time reaches it and the release happens at the first check.
							timeout = timeout*1000;
						}
						if (LogEvent.associationManagementDetails.isOn)
						{
							Log.LogInfo(LogEvent.associationManagementDetails,
										"Associated+Inactive: currentTime - lastActivityTime = " + timeDiffInMSecs +
										"--- Association timeout = " + timeout);
						}
						if (timeDiffInMSecs >= timeout)
						{
							try
							{
								lastActivityTime = DateTime.UtcNow.Ticks;
								if (LogEvent.state.isOn)
								{
									Log.LogInfo(LogEvent.state, "Association timed-out");
								}
								ReleaseAssociationOnInactivity();
							}
							catch (Exception e)
							{
								Log.LogNonRecoverableError(LogEvent.abnormal,
								      "Received exception while trying to release association on timeout : " +
								      e.GetType().FullName, e);
							}
						}
					}
				}
			}
			else if (associationState == mStateAssociating || associationState == mStateReleasing)
			{
				// Section 3 : Associating (association request has gone to the peer, but reply is
				//			   not yet received) or release request has been posted
				var timeout = associateDescriptor.SpecificReplyTimeout * 1000;
				if (timeout > 0)
				{
					if (LogEvent.associationManagementDetails.isOn)
					{
						Log.LogInfo(LogEvent.associationManagementDetails,
										"Associating/Releasing: currentTime - lastActivityTime = " + timeDiffInMSecs +
										"--- Reply timeout = " + timeout);
					}
					if (timeDiffInMSecs >= timeout)
					{
						DisconnectConnection();
					}
				}
			}
			else if (associationState == mStateWaitAssociate || associationState == mStateWaitDisconnect)
			{
				// Section 4 : Attempting to receive association request or wait for disconnect msg
				//			   after reject, abort or release message
				var artimExpireSeconds = associateDescriptor.ARTIMValue*1000;
				// The ARTIM value is in seconds, and this variable holds milliseconds.
				if (artimExpireSeconds > 0)
				{
					if (LogEvent.associationManagementDetails.isOn)
					{
						Log.LogInfo(LogEvent.associationManagementDetails,
									"ARTIM: currentTime - lastActivityTime = " + timeDiffInMSecs + "--- ARTIM timeout: " +
									artimExpireSeconds);
					}
					if (timeDiffInMSecs >= artimExpireSeconds)
					{	
						try
						{
							Disconnect();
						}
						catch (IOException)
						{}
						finally
						{
							Log.LogNonRecoverableError(LogEvent.state, "ARTIM Timeout. Association disconnected");
							SetAssociationState(mStateIdle, mSubStateIdleArtimTimeout);
						}
					}
				}
			}
		}

		/// <summary>
		/// Ends an idle association from the timer thread. The state is checked again under the
		/// locks, because a user call may have changed it since the timer looked. An acceptor
		/// aborts and waits for the peer to close. A requester sends a release and, once the reply
		/// is handled, marks the state recovering so the next EnsureIsAssociated reconnects. The
		/// connection is closed either way.
		/// </summary>
		private void ReleaseAssociationOnInactivity()
		{
			lock (associationSynchronize)
			{
				lock (controlSynchronize)
				{
					if (associationState == mStateAssociated)
					{
						if (associateDescriptor.IsAssociationAcceptor)
						{
							// For the acceptor, the state ends idle after WaitForDisconnect,
							// keeping sub-state mSubStateRecovering.
							SetAssociationState(mStateWaitDisconnect, mSubStateRecovering);
							Log.LogInfo(LogEvent.state, "Association timed-out, sending Abort request");
							SendAbortRequest(0x00, 0x00);
							try
							{
								WaitForDisconnect();
							}
							catch (IOException)
							{}
							finally
							{
								Disconnect();
							}
						}
						else
						{
							try
							{
								SetAssociationState(mStateReleasing, mSubStateRecovering);
								Log.LogInfo(LogEvent.state, "Association timed-out, sending Release request");
								SendReleaseRequest();
								lock (readPDUSynchronize)
								{
									while (associationState == mStateReleasing)
									{
										NextPDU();
									}
								}
								SetAssociationState(mStateRecovering, mSubStateRecovering);
							}
							catch (IOException)
							{
								// no-op
							}
							finally
							{
								Disconnect();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Used when a reply timeout expires: closes the connection, logs, and goes idle with the
		/// lost-connection sub-state, whatever closing did.
		/// </summary>
		private void DisconnectConnection()
		{
			try
			{
				Disconnect();
			}
			catch (Exception)
			{
				// no-op
			}
			finally
			{
				Log.LogNonRecoverableError(LogEvent.state, "No network response. Association disconnected");
				SetAssociationState(mStateIdle, mSubStateIdleTcpConnLost);
			}
		}

		/// <summary>
		/// Reconnects a requester with the stored descriptor; an acceptor returns false at once.
		/// With forceReassociate and a wait other than -1, an A-ABORT is first sent on the old
		/// connection and the thread sleeps that many seconds. A failure there is recorded as idle,
		/// and the new attempt still goes ahead. Unlike Associate, the whole handshake, including
		/// the wait for the reply, runs under controlSynchronize. Returns true only when the peer
		/// accepts.
		/// </summary>
		private bool TransparentlyReassociate(bool forceReassociate, int waitBeforeAssociatingForRetry)
		{
			//If SCU try to re-associate
			if (!associateDescriptor.IsAssociationAcceptor)
			{
				lock (associationSynchronize)
				{
					ITCPIPNetworkConnection connection = null; 
					lock (controlSynchronize)
					{
						// Leaving the associated state here also asks the old read-ahead thread to
						// finish.
						SetAssociationState(mStateAssociating, mSubStateAssociating);
						DefinedStateOnAssociate();

						if (forceReassociate && waitBeforeAssociatingForRetry != -1)
						{
							// Give peer chance to cleanly drop the socket before we re-associate
							try
							{
								SendAbortRequest(0x00, 0x00);
								IntroduceTestDelay("Wait for Peer to drop the socket", waitBeforeAssociatingForRetry * 1000);
							}
							catch (IOException)
							{
								SetAssociationState(mStateIdle, 10);
							}
						}

						try
						{
							connection = SetupTCPIPConnection(associateDescriptor);
						}
						catch (SocketException e)
						{
							SetAssociationState(mStateIdle, 10);
							throw new IOException(e.Message, e);
						}
						catch (IOException e)
						{
							if (e is TLSAuthException)
							{
								SendAuditRecord(e.Message);
							}
							SetAssociationState(mStateIdle, 10);
							throw;
						}
						((TCPIPNetworkConnection)connection).MaxThrottleDelay = MaxThrottleDelay;
						inputStream = (IByteInputStream)connection;
						outputStream = (IByteOutputStream)connection;
						// Throttling set on the previous connection is applied again to the new
						// one.
						if (throttlingEnabled)
						{
							if ((throttleType & ThrottleType.Input) == ThrottleType.Input)
							{
								((IThrottleConnection)inputStream).Throttle(throttleType, throttlingRateInKbps);
							}
							if ((throttleType & ThrottleType.Output) == ThrottleType.Output)
							{
								((IThrottleConnection)outputStream).Throttle(throttleType, throttlingRateInKbps);
							}
						}
						SetAssociationState(mStateAssociating, mSubStateAssociatingTransportConnected);
						StartAssociationTimer();
						SendAssociateRequest();
						Associating();
						if (LogEvent.state.isOn)
						{
							Log.LogInfo(LogEvent.state, "Association re-established");
						}
					}
					return associationState == mStateAssociated;
				}
			}
			return false;
		}

		/// <summary>
		/// Opens a plain or TLS connection to the descriptor's address, passing the session id to
		/// the factory. If no peer host name is set yet, it is looked up by reverse DNS; for TLS,
		/// the peer certificate name is always recorded. Lookup failures leave those fields as they
		/// were and do not stop the connection.
		/// </summary>
		private ITCPIPNetworkConnection SetupTCPIPConnection(IDICOMAssociateDescriptor dicomDesc)
		{
			var ipAddress = dicomDesc.TCPIPAddressURL;
			var tlsCertificate = dicomDesc.TLSCertificate;
			TCPIPNetwork connFactory;
			if (!dicomDesc.TLSSecure)
			{
				connFactory = new TCPIPNetwork();
			}
			else
			{
				connFactory = new TCPIPNetwork(tlsCertificate, dicomDesc.TLSSecure, dicomDesc.TLSEncryption, dicomDesc.TLSAuthentication);
			}

			if (connFactory != null && sessionStoreID != null)
			{
				((ISessionID)connFactory).SessionID = sessionStoreID;
			}

			var connection = connFactory.OpenSocket(ipAddress);
			try
			{
				var socket = connection.Socket;
				if (socket != null)
				{
					if (dicomDesc.PeerHostName == null)
					{
						var originatingStr = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
						var hostName = Dns.GetHostEntry(originatingStr).HostName;
						dicomDesc.PeerHostName = hostName;
					}
				}
				else
				{
					var tlsSocket = (TLSSocket)connection.TLSSocket;
					string originatingStr;
					string hostName;
					if (dicomDesc.PeerHostName == null)
					{
						originatingStr = tlsSocket.PeerAddress;
						hostName = Dns.GetHostEntry(originatingStr).HostName;
						dicomDesc.PeerHostName = hostName;
					}
					var remoteCertificateName = tlsSocket.PeerCertName;
					dicomDesc.PeerTLSCertificateName = remoteCertificateName;
				}
			}
			catch (Exception)
			{
				// just don't specify HostName
			}
			return connection;
		}

		/// <summary>
		/// Sleeps the calling thread; an interrupt ends the sleep early without error. It also
		/// provides the wait before a forced reassociation.
		/// </summary>
		private void IntroduceTestDelay(string delayReason, int delayMillis)
		{
			try
			{
				if (LogEvent.associationManagementDetails.isOn)
				{
					Log.LogInfo(LogEvent.associationManagementDetails, delayReason + " delay of " + delayMillis + " ms introduced");
				}
				Thread.Sleep(delayMillis);
			}
			catch (ThreadInterruptedException)
			{
			}
		}

		/// <summary>
		/// Returns false without doing anything when auditing is off; otherwise sends one record
		/// built by CreateAuditRecord.
		/// </summary>
		private bool SendAuditRecord(string description)
		{
			if (!AuditTrailUtil.IsAuditEnabled)
			{
				// audit is disabled 
				return false;
			}

			// Create if this is first request
			if (auditTrailComponent == null)
			{
				auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();
			}

			var auditInfo = CreateAuditRecord(auditTrailComponent, description);
			AuditTrailUtil.Audit(auditTrailComponent, auditInfo);

			return true;
		}

		/// <summary>
		/// Builds a nested record: a security alert object with a fixed event name and the given
		/// description, with a user object attached, all wrapped in a source object that names the
		/// local host. The numeric keys are passed as they are.
		/// </summary>
		private IDataObject CreateAuditRecord(IAuditTrail auditTrailComponent, string description)
		{
			var dataObj = AuditTrailUtil.CreateAuditDataObject("SecurityAlertObject");
			DataItemsFactoryUtil.SetIString(dataObj, 805396520u, "NodeAuthenticationFailure");
			DataItemsFactoryUtil.SetIString(dataObj, 805396518u, description);

			var userObj = AuditTrailUtil.CreateAuditDataObject("UserType");
			DataItemsFactoryUtil.SetIString(userObj, 805396498u, "NetworkImportDaemon");
			DataItemsFactoryUtil.SetIDataObject(dataObj, 805396497u, userObj);

			var sourceObj = AuditTrailUtil.CreateAuditDataObject("IHEYr4");
			DataItemsFactoryUtil.SetIString(sourceObj, 805396536u, AuditTrailUtil.LocalNodeHostName);
			DataItemsFactoryUtil.SetIDataObject(sourceObj, 805396566u, dataObj);

			return sourceObj;
		}

		#endregion
	}
}
