#region

using System;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// DICOM Status ReportingHandling manages the recording of responses received from the Peer.
    /// </summary>
    public sealed class DICOMStatusHandling
    {
        #region Defined Constants

        // C-MOVE-RSP USHORT status codes
        private const int DICOM_MOVE_SUCCESS = 0x0000;

        private const int DICOM_MOVE_PENDING = 0xFF00;

        private const int DICOM_MOVE_REFUSED_ERROR_MATCHES = 0xA701;

        private const int DICOM_MOVE_REFUSED_ERROR_SUBOPERATIONS = 0xA702;

        private const int DICOM_MOVE_REFUSED_DESTINATION_UNKNOWN = 0xA801;

        private const int DICOM_MOVE_FAILED_ERROR_MATCH = 0xA900;

        private const int DICOM_MOVE_FAILED_ERROR_PROCESS = 0xC000;

        private const int DICOM_CANCEL = 0xFE00;

        private const int DICOM_MOVE_WARNING = 0xB000;

        // N-GET-RSP USHORT status codes
        private const int DICOM_NGET_SUCCESS = 0x0000;

        private const int DICOM_NGET_WARNING = 0x0001;

        // severity codes
        private const int LS_FATAL = 1;

        private const int LS_NON_RECOVERABLE = 2;

        private const int LS_USER_RECOVERABLE = 3;

        private const int LS_WARNING = 4;

        // result types
        private const int LR_SUCCESS = 1;

        private const int LR_CANCELLED = 2;

        private const int LR_FAILED = 3;

        #endregion

        #region Fields

        private readonly BaseLogEvent LOGEVENT = LogEvent.dicomResponse;
        #endregion

        #region Methods...

        #region Public Implementation

        /// <summary>
        /// Report the peer status returned in C-STORE response to the local user.
        /// </summary>
        /// <param name="client">Client instance if interested in reporting on any of its running processes.</param>
        /// <param name="isCanceling">is client being canceled?.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>true</returns>
        public static bool ReportDICOMStoreStatus(Object client, bool isCanceling, IDataObject response,
            bool suppressSuccess, bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            // foundStatus tells an absent Status element apart from a status of 0x0000. The
            // returned value alone cannot tell these apart.
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);

            if (foundStatus)
            {
                // Get all the data in the dicom response and store in table.
                DICOMStoreSCU storeScu = (DICOMStoreSCU)client;
                // The session id comes from the connection only when it implements ISessionID.
                // Otherwise nothing is recorded for the session, but the status is still logged
                // below.
                var sessionIdCarrier = storeScu.Connection as ISessionID;
                if (sessionIdCarrier != null)
                {
                    // Added to handle failure case - dicomStatus is success, failedSOPInstanceUIDList is not null
                    AddDicomResponsesToList(sessionIdCarrier.SessionID, response, dicomStatus);
                }

                // Masking with 0xFF00 catches the whole 0xA7xx family, so 0xA700, 0xA701 and
                // 0xA7FF all report "Out of resources". Order matters: the 0xA7xx and 0xA9xx tests
                // must stay ahead of the 0xC000 test and the final non-success catch-all.
                if ((dicomStatus & 0xFF00) == 0xA700)
                {
                    // Out of resources
                    var SB = Prefix(client, dicomStatus).Append("Out of resources").Append(ErrorComment(response));
                    LogError(LS_WARNING, SB, false);
                }
                else if ((dicomStatus & 0xFF00) == 0xA900)
                {
                    // Data Set does not match SOP class
                    var SB = Prefix(client, dicomStatus).Append("Data set does not match SOP class").Append(
                        Offending(response));
                    LogError(LS_WARNING, SB, false);
                }
                else if ((dicomStatus & 0xF000) == 0xC000)
                {
                    // Cannot understand
                    var SB = Prefix(client, dicomStatus).Append("Cannot understand").Append(Offending(response));
                    LogError(LS_WARNING, SB, false);
                }
                else if (dicomStatus == 0xB000)
                {
                    // Coercion of Data Elements
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Coercion of Data Elements").Append(
                            Offending(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }
                }
                else if (dicomStatus == 0xB007)
                {
                    // Data Set does not match SOP class
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Data Set does not match SOP class").Append(
                            Offending(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }
                }
                else if (dicomStatus == 0xB006)
                {
                    // Elements discarded
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Elements discarded").Append(Offending(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }
                }
                else if (dicomStatus != DICOM_MOVE_SUCCESS)
                {
                    // Unrecognized status
                    var SB = Prefix(client, dicomStatus).Append("Invalid C-STORE response status value").Append(
                        ErrorComment(response));
                    LogError(LS_WARNING, SB, false);
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete C_STORE response message received.");
                ThrowDICOMException(null, SB);
            }

            // A C-STORE response always returns true when a status is present, so the dispatcher's
            // protocol-error check never fires for store responses.
            return true;
        }

        /// <summary>
        /// Adds all the dicom responses for each instance in cstore to the session table as undercover data
        /// The key for this data is SessionId.
        /// </summary>
        /// <param name="sessionId"> The session id</param>
        /// <param name="dicomResponse">The object which has SOPInstance and UID's as input</param>
        /// <param name="dicomStatus">The status of the returned response</param>
        private static void AddDicomResponsesToList(string sessionId, IDataObject dicomResponse, int dicomStatus)
        {
            string sopInstUid = DAIUtil.GetStringValue(dicomResponse, Tag.AffectedSOPInstanceUID);
            // Nothing is recorded unless both the session id and the affected SOP instance UID are
            // non-empty. Responses without a UID cannot be matched to an image.
            if ((!string.IsNullOrEmpty(sessionId)) && (!string.IsNullOrEmpty(sopInstUid)))
            {
                // Failure case - status of failed image wont be success
                string errorComment = DAIUtil.GetStringValue(dicomResponse, Tag.ErrorComment);

                object dummy = null;
                // The session table is created on first use, so the first response of a session
                // sets up both the table and the response list below.
                var sessionTable = SessionStore.Instance[sessionId];
                if (sessionTable == null)
                {
                    sessionTable = SessionStore.Instance.CreateSessionTable(sessionId);
                }

                sessionTable.TryGetValue(SessionTableEntries.ErrorReportOnly, out dummy);
                // A missing or null ErrorReportOnly entry counts as false.
                bool errorOnly = dummy != null ? (bool)dummy : false;

                // There may be concurrency issues if run for client series-level operation
                // E.g. in case if filtered data is sent from listener.
                // This methods is meant to be invoked after each of the workloads
                // in the sequence has been finished, hence will be called sequentially within
                // one send request.
                DICOMResponse frMem = null;
                sessionTable.TryGetValue(SessionTableEntries.DICOMResponseMemory, out dummy);
                // The list is created lazily and stored back in the session table, so every later
                // response in the same session appends to the same list.
                var frMemory = (System.Collections.ArrayList)dummy;
                if (frMemory == null)
                {
                    frMemory = new System.Collections.ArrayList();
                    sessionTable[SessionTableEntries.DICOMResponseMemory] = frMemory;
                }

                // Adding dicom status, even for successful cstore responses!
                // Dcom status depends on Route definitions, implicitly provided by users during configuration
                if ((dicomStatus != 0) || errorOnly)
                {
                    frMem = new DICOMResponse();
                    frMem.SOPInstanceUID = sopInstUid;
                    frMem.ResponseStatus = dicomStatus;
                    frMem.ErrorComment = errorComment;
                }

                // The lock is taken on the shared list itself. Any other code that reads or writes
                // this list must lock the same object to stay consistent.
                lock (frMemory)
                {
                    frMemory.Add(frMem);
                }
            }
        }

        /// <summary>
        /// Report the peer status returned in C-FIND response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="isCanceling">is client being canceled?.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving matches?</returns>
        private static bool ReportDICOMFindStatus(Object client, bool isCanceling, IDataObject response,
            bool suppressSuccess, bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);

            if (foundStatus)
            {
                // Success is checked first and returns at once. The error tests after it never see
                // 0x0000.
                if (dicomStatus == DICOM_MOVE_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Matching is complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }

                // Exact comparison here, unlike the store handler's mask, so only 0xA700 counts as
                // out of resources. Other 0xA7xx values fall through to the unrecognised branch.
                if (dicomStatus == 0xA700)
                {
                    // Out of resources
                    var SB = new StringBuilder("Out of resources").Append(ErrorComment(response));
                    // The third argument is the exception's ErrorCode, and the status becomes its
                    // SubErrorCode. ThrowDICOMPeerException logs and then always throws, so the
                    // branches that call it never return.
                    ThrowDICOMPeerException(client, LS_USER_RECOVERABLE, SB, 1, dicomStatus);
                }
                else if (dicomStatus == 0xA900)
                {
                    // Identifier does not match SOP class
                    var SB = new StringBuilder("Identifier does not match SOP class").Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 0x1001, dicomStatus);
                }
                else if ((dicomStatus & 0xF000) == 0xC000)
                {
                    // Unable to process
                    var SB = new StringBuilder("Unable to process").Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 1, dicomStatus);
                }
                else if (dicomStatus == DICOM_CANCEL && isCanceling)
                {
                    // Cancelled
                    // Expected
                    if (!suppressCancel || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Matching terminated ").Append(
                            "due to cancel request");
                        LogCompleted(SB, LR_CANCELLED, suppressCancel);
                    }

                    return true;
                }
                else if (dicomStatus == 0xFF00)
                {
                    // Pending
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Matches are continuing, ").Append(
                            "optional keys supported");
                        LogInfo(SB, suppressSuccess);
                    }

                    return true;
                }
                else if (dicomStatus == 0xFF01)
                {
                    // Pending
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Matches are continuing, ").Append(
                            "optional keys not supported");
                        LogInfo(SB, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid C-FIND response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete C-FIND response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in C-MOVE response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="isCanceling">is client being canceled?.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving progress indications?</returns>
        private static bool ReportDICOMMoveStatus(Object client, bool isCanceling, IDataObject response,
            bool suppressSuccess, bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);

            if (foundStatus)
            {
                if (dicomStatus == DICOM_MOVE_REFUSED_ERROR_MATCHES)
                {
                    // Out of resources - unable to calculate number of matches
                    var SB = new StringBuilder("Out of resources - unable to calculate number").Append(" of matches")
                        .Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 0x1005, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_REFUSED_ERROR_SUBOPERATIONS)
                {
                    // Out of resources - unable to perform sub-operations
                    var SB = new StringBuilder("Out of resources -").Append(" unable to perform sub-operations")
                        .Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_USER_RECOVERABLE, SB, 4, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_REFUSED_DESTINATION_UNKNOWN)
                {
                    // Move destination unknown
                    var SB = new StringBuilder("Move destination unknown").Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_USER_RECOVERABLE, SB, 4, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_FAILED_ERROR_MATCH)
                {
                    // Identifier does not match SOP class
                    var SB = new StringBuilder("Identifier does not match SOP class").Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 0x1001, dicomStatus);
                }
                else if ((dicomStatus & 0xF000) == DICOM_MOVE_FAILED_ERROR_PROCESS)
                {
                    // Unable to process
                    var SB = new StringBuilder("Unable to process").Append(Offending(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 1, dicomStatus);
                }
                else if (dicomStatus == DICOM_CANCEL && isCanceling)
                {
                    // Cancel
                    // Expected
                    if (!suppressCancel || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations terminated due to cancel");
                        LogCompleted(SB, LR_CANCELLED, suppressCancel);
                    }

                    // Throw cancelled exception
                    throw new CancelledException("Sub operations terminated due to cancel");
                }
                else if (dicomStatus == DICOM_MOVE_WARNING)
                {
                    // Warning
                    var SB = new StringBuilder("Sub operations complete -").Append("one or more failures");
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 1, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_PENDING)
                {
                    // Pending
                    if (!suppressPending || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations are continuing");
                        LogInfo(SB, suppressPending);
                    }

                    return true;
                }
                else if (dicomStatus == DICOM_MOVE_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid C-MOVE response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete C-MOVE response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in C-GET response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="isCanceling">is client being canceled?.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving progress indications?</returns>
        private static bool ReportDICOMGetStatus(Object client, bool isCanceling, IDataObject response,
            bool suppressSuccess, bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundStatus)
            {
                if (dicomStatus == DICOM_MOVE_REFUSED_ERROR_MATCHES)
                {
                    // Out of resources - unable to calculate number of matches
                    var SB = new StringBuilder("Out of resources - unable to calculate number").Append(" of matches")
                        .Append(ErrorComment(response));
                    // LS_FATAL, whose value is 1, is passed as the ErrorCode here, so C-GET
                    // failures carry error code 1, the same number the other handlers write as a
                    // literal.
                    ThrowDICOMPeerException(client, LS_USER_RECOVERABLE, SB, LS_FATAL, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_REFUSED_ERROR_SUBOPERATIONS)
                {
                    // Out of resources - unable to perform sub-operations
                    var SB = new StringBuilder("Out of resources - ").Append("unable to perform sub-operations");
                    // Unlike the matches-count branch above, this message carries no error comment
                    // from the response.
                    ThrowDICOMPeerException(client, LS_USER_RECOVERABLE, SB, LS_FATAL, dicomStatus);
                }
                else if (dicomStatus == DICOM_MOVE_FAILED_ERROR_MATCH)
                {
                    // Identifier does not match SOP class
                    var SB = new StringBuilder("Identifier does not match SOP class").Append(ErrorComment(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 0x1001, dicomStatus);
                }
                else if ((dicomStatus & 0xF000) == DICOM_MOVE_FAILED_ERROR_PROCESS)
                {
                    // Unable to process
                    var SB = new StringBuilder("Unable to process").Append(Offending(response));
                    ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, LS_FATAL, dicomStatus);
                }
                else if (dicomStatus == DICOM_CANCEL && isCanceling)
                {
                    // Cancelled
                    // Expected
                    if (!suppressCancel || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations terminated due to").Append(
                            " cancel indication");
                        LogCompleted(SB, LR_CANCELLED, suppressCancel);
                    }

                    return true;
                }
                else if (dicomStatus == DICOM_MOVE_WARNING)
                {
                    // Warning
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete - ").Append(
                            "one or more failures");
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }
                else if (dicomStatus == DICOM_MOVE_PENDING)
                {
                    // Pending
                    if (!suppressPending || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations are continuing");
                        LogInfo(SB, suppressPending);
                    }

                    return true;
                }
                else if (dicomStatus == DICOM_MOVE_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid C-GET response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete C-GET response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in N-GET response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving more N-GET responses?</returns>
        private static bool ReportDICOMNGetStatus(Object client, IDataObject response, bool suppressSuccess,
            bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundStatus)
            {
                // Warning 0x0001 is checked before success 0x0000. Both return true, so either
                // lets the caller go on.
                if (dicomStatus == DICOM_NGET_WARNING)
                {
                    // Warning
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Requested optional attributes ").Append(
                            "are not supported");
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == DICOM_NGET_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid N-GET response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete N-GET response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in N-SET response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving more N-SET responses?</returns>
        private static bool ReportDICOMNSetStatus(Object client, IDataObject response, bool suppressSuccess,
            bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundStatus)
            {
                // N-SET accepts only 0x0000. Every other status, including warnings, is logged as
                // non-recoverable and returns false, which makes the dispatcher throw.
                if (dicomStatus == DICOM_NGET_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete.");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid N-SET response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                var SB = new StringBuilder("Incomplete N-SET response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in N-CREATE response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving more N-CREATE responses?</returns>
        private static bool ReportDICOMNCreateStatus(Object client, IDataObject response, bool suppressSuccess,
            bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundStatus)
            {
                if (dicomStatus == DICOM_NGET_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }
                else
                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid N-CREATE response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                var SB = new StringBuilder("Incomplete N-CREATE response message received.");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// Report the peer status returned in N-ACTION response to the local user.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <returns>continue receiving more N-ACTION responses?</returns>
        private static bool ReportDICOMNActionStatus(Object client, IDataObject response, bool suppressSuccess,
            bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);

            if (foundStatus)
            {
                // The 0xCFA5 to 0xCFAF codes are logged as warnings and return true, so the
                // dispatcher does not treat these cancelled print requests as protocol errors.
                if (dicomStatus == 0xCFA5)
                {
                    // Service Request contains invalid data
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Service Request contains invalid data").Append(
                            ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFA6)
                {
                    // Database not reachable, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Database not reachable").Append(
                            ", Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFA7)
                {
                    // Database full, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Database full, Service Request cancelled").Append(
                            ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFA8)
                {
                    // Referenced image not found, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Referenced image not found, ").Append(
                            "Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFA9)
                {
                    // Printer not found, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Printer not found, ").Append(
                            "Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFAA)
                {
                    // Not supported film type, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Not supported film type").Append(
                            ", Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFAB)
                {
                    // Not supported Print protocol, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Not supported Print protocol").Append(
                            ", Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFAC)
                {
                    // Requested destination not found, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Requested destination not found").Append(
                            ", Service Request cancelled").Append(ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFAD)
                {
                    // Service Request has invalid Service Sub Type, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Service Request has ").Append(
                            "invalid Service Sub Type").Append(", Service Request cancelled").Append(
                                ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == 0xCFAF)
                {
                    // Unknown error, Service Request cancelled
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Unknown error, Service Request cancelled").Append(
                            ErrorComment(response));
                        LogError(LS_WARNING, SB, suppressWarning);
                    }

                    return true;
                }

                if (dicomStatus == DICOM_NGET_SUCCESS)
                {
                    // Success
                    if (!suppressSuccess || LogEvent.dicomResponse.isOn)
                    {
                        var SB = Prefix(client, dicomStatus).Append("Sub operations complete");
                        LogCompleted(SB, LR_SUCCESS, suppressSuccess);
                    }

                    return true;
                }

                // This throws only when the message would be logged, that is when warnings are not
                // suppressed or the dicomResponse event is on. With suppression set and the event
                // off, it returns true and the status is silently accepted.
                if (dicomStatus == 0x0118)
                {
                    // No such SOP class
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = new StringBuilder("No Such SOP class").Append(ErrorComment(response));
                        ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, 0x1001, dicomStatus);
                    }

                    return true;
                }

                // As with 0x0118, the exception depends on the logging condition. When suppressed
                // with the event off, 0xC601 and 0xC602 return true.
                if (dicomStatus == 0xC602 || dicomStatus == 0xC601)
                {
                    // Insufficient memory. Since the printer is very intelligent, it can handle retries of the request on its own,
                    // but in case it fails after the max number of retries, we turn this into a print-specific exception.
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        // NotEnoughResourcesException is thrown directly, without going through
                        // ThrowDICOMPeerException, so no peer status is logged or attached as a
                        // sub error code.
                        throw new NotEnoughResourcesException("Printer has insufficient memory.");
                    }

                    return true;
                }

                if (dicomStatus == 0x0211)
                {
                    // Unrecognized operation
                    if (!suppressWarning || LogEvent.dicomResponse.isOn)
                    {
                        var SB = new StringBuilder("Unrecognized operation").Append(ErrorComment(response));
                        ThrowDICOMPeerException(client, LS_NON_RECOVERABLE, SB, LS_FATAL, dicomStatus);
                    }

                    return true;
                }

                {
                    // Unrecognized status value
                    var SB = Prefix(client, dicomStatus).Append("Invalid N-ACTION response status value").Append(
                        ErrorComment(response));
                    LogError(LS_NON_RECOVERABLE, SB, false);
                    return false;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete N-ACTION response message received");
                ThrowDICOMException(null, SB);
            }

            return false;
        }

        /// <summary>
        /// DICOM generic report of peer status returned via response.
        /// </summary>
        /// <param name="client">Client instance, if interested in reporting on any of its running processes.</param>
        /// <param name="isCanceling">is client being canceled?.</param>
        /// <param name="response">Container for the DICOM response.</param>
        /// <param name="suppressSuccess">Don't log sucess status.</param>
        /// <param name="suppressPending">Don't log pending status.</param>
        /// <param name="suppressCancel">Don't log cancel status.</param>
        /// <param name="suppressWarning">Don't log warning status.</param>
        /// <exception cref="FailException"> InternalException</exception>
        public static void DicomReportStatus(Object client, bool isCanceling, IDataObject response, bool suppressSuccess,
            bool suppressPending, bool suppressCancel, bool suppressWarning)
        {
            bool foundResponse = false;
            UInt16 commandField = DAIUtil.GetUInt16Value(response, Tag.CommandField, ref foundResponse);
            if (foundResponse)
            {
                var isMoreReponse = false;
                switch (commandField)
                {
                    case CommandFields.ReceivedCStoreResponse:
                        // The same suppressWarning flag is passed in the pending position, so for
                        // every response type pending messages follow the caller's warning
                        // suppression.
                        isMoreReponse = ReportDICOMStoreStatus(client, isCanceling, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedCFindResponse:
                        isMoreReponse = ReportDICOMFindStatus(client, isCanceling, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedCMoveResponse:
                        isMoreReponse = ReportDICOMMoveStatus(client, isCanceling, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedCGetResponse:
                        isMoreReponse = ReportDICOMGetStatus(client, isCanceling, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedNGetResponse:
                        isMoreReponse = ReportDICOMNGetStatus(client, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedNSetResponse:
                        isMoreReponse = ReportDICOMNSetStatus(client, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedNCreateResponse:
                        isMoreReponse = ReportDICOMNCreateStatus(client, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    case CommandFields.ReceivedNActionResponse:
                        isMoreReponse = ReportDICOMNActionStatus(client, response, suppressSuccess, suppressWarning, suppressCancel, suppressWarning);
                        break;

                    default:
                        {
                            var SB = Prefix(client, commandField).Append("No reporting implemented ").Append(
                                "for response type");
                            LogError(LS_WARNING, SB, false);
                        }

                        break;
                }

                // Each per-command handler returns false only for status values it does not
                // recognise, or when the command field has no handler at all. This block turns
                // that false into an error and a thrown exception.
                if (!isMoreReponse)
                {
                    var hasStatus = false;

                    UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref hasStatus);
                    // A missing status is treated like a non-success status here. Either one ends
                    // in a FailException, so a handler that returns false is never silently
                    // accepted unless the status is exactly 0x0000.
                    if (hasStatus == false || dicomStatus != DICOM_MOVE_SUCCESS)
                    {
                        var SB = Prefix(client, dicomStatus).Append("DICOM protocol error");

                        // This message indicates that the peer sent a response with a status that is not defined by
                        // the NEMA DICOM Standard.  The peer may be incorrectly configured or their software may be faulty.
                        LogError(LS_NON_RECOVERABLE, SB, false);
                        var failException = new FailException(SB.ToString());
                        failException.ErrorCode = 0x1001;
                        // Only the low 16 bits of the status go into the sub error code. For
                        // example, a peer status of 0xA701 gives SubErrorCode 0xA701, and
                        // ErrorCode 0x1001 marks it as a protocol failure.
                        failException.SubErrorCode = (dicomStatus & 0x0000FFFF);
                        throw failException;
                    }
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }
        }

        /// <summary>
        /// Determine if the response status code is pending
        /// 
        /// The logging is suppressed or not, separately managed by the caller.
        /// </summary>
        /// <returns>true if pending</returns>
        public static bool DicomStatusClassIsPending(IDataObject response)
        {
            // Default for suppressLog is false, to clearify the call
            return DicomStatusClassIsPending(response, null);
        }

        /// <summary>
        /// Determine if the response status code is pending
        /// 
        /// The logging is suppressed or not, separately managed by the caller.
        /// </summary>
        /// <returns>true if pending</returns>
        public static bool DicomStatusClassIsPending(IDataObject response, IStatusLogging statusLogging)
        {
            bool r = false;
            bool foundResponse = false, foundStatus = false;
            UInt16 commandField = DAIUtil.GetUInt16Value(response, Tag.CommandField, ref foundResponse);
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundResponse && foundStatus)
            {
                // statusLogging is to handle custom pending logging carried by the caller.
                // - Default logging will be suppressed to help the caller (ie babylonian status streams ...)
                if (statusLogging != null)
                {
                    // The caller's status logger sees every response with both fields present,
                    // before classification, including the command types the switch below does not
                    // handle.
                    statusLogging.LogStatusOnce(dicomStatus);
                }

                switch (commandField)
                {
                    case CommandFields.ReceivedCStoreResponse:
                        // A C-STORE response is never reported as pending.
                        r = false;
                        break;

                    case CommandFields.ReceivedCFindResponse:
                        r = dicomStatus == 0xFF00 || dicomStatus == 0xFF01;
                        break;

                    case CommandFields.ReceivedCMoveResponse:
                        r = dicomStatus == DICOM_MOVE_PENDING;
                        break;

                    case CommandFields.ReceivedCGetResponse:
                        r = dicomStatus == DICOM_MOVE_PENDING;
                        break;

                    // Command types other than the four C-services are logged as a warning and
                    // reported as not pending, instead of throwing.
                    default:
                        {
                            // Do not supress
                            var SB = Prefix(null, commandField).Append(
                                "No pending status implemented for response type");
                            LogError(LS_WARNING, SB, false);
                        }

                        break;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }

            return r;
        }

        /// <summary>
        /// Determine if the response status code is cacncelled
        /// </summary>
        /// <returns>true if cancelled</returns>
        public static bool DicomStatusClassIsCancelled(IDataObject response)
        {
            bool r = false;
            // Unlike the other classifiers, this reads the attribute directly and casts it to
            // IUInt16. A Status element holding another value type raises an InvalidCastException
            // instead of going through DAIUtil.
            IDataAttributeValue a = response.GetAttributeValue(Tag.Status);
            if (a != null)
            {
                UInt16 dicomStatus = ((IUInt16)a).Value;
                // 0xFE00 counts as cancelled for every command type. The command field is not
                // consulted.
                r = dicomStatus == DICOM_CANCEL;
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }

            return r;
        }

        /// <summary>
        /// Determine if the response status code is success
        /// </summary>
        /// <returns>true if success</returns>
        public static bool DicomStatusClassIsSuccess(IDataObject response)
        {
            bool r = false;
            bool foundStatus = false;
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundStatus)
            {
                // Success means exactly 0x0000 for every command type, so warnings such as 0xB000
                // or 0x0001 return false.
                r = dicomStatus == DICOM_MOVE_SUCCESS;
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }

            return r;
        }

        /// <summary>
        /// Determine if the response status code is warning
        /// </summary>
        /// <returns>true if warning</returns>
        public static bool DicomStatusClassIsWarning(IDataObject response)
        {
            bool r = false;
            bool foundResponse = false, foundStatus = false;
            UInt16 commandField = DAIUtil.GetUInt16Value(response, Tag.CommandField, ref foundResponse);
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundResponse && foundStatus)
            {
                switch (commandField)
                {
                    case CommandFields.ReceivedCStoreResponse:
                        // The C-STORE warnings match exactly the three codes the store reporter
                        // logs as warnings: 0xB000, 0xB007 and 0xB006.
                        r = dicomStatus == 0xB000 || dicomStatus == 0xB007 || dicomStatus == 0xB006;
                        break;

                    case CommandFields.ReceivedCFindResponse:
                        r = false;
                        break;

                    case CommandFields.ReceivedCMoveResponse:
                        r = dicomStatus == DICOM_MOVE_WARNING;
                        break;

                    case CommandFields.ReceivedCGetResponse:
                        r = dicomStatus == DICOM_MOVE_WARNING;
                        break;

                    case CommandFields.ReceivedNGetResponse:
                        r = dicomStatus == DICOM_NGET_WARNING;
                        break;

                    default:
                        {
                            // Do not suppress
                            var SB = Prefix(null, commandField).Append("No warning status implemented ").Append(
                                "for response type");
                            LogError(LS_WARNING, SB, false);
                        }

                        break;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }

            return r;
        }

        /// <summary>
        /// Determine if the response status code is failure
        /// </summary>
        /// <returns>true if failure</returns>
        public static bool DicomStatusClassIsFailure(IDataObject response)
        {
            bool r = false;
            bool foundResponse = false, foundStatus = false;
            UInt16 commandField = DAIUtil.GetUInt16Value(response, Tag.CommandField, ref foundResponse);
            UInt16 dicomStatus = DAIUtil.GetUInt16Value(response, Tag.Status, ref foundStatus);
            if (foundResponse && foundStatus)
            {
                switch (commandField)
                {
                    case CommandFields.ReceivedCStoreResponse:
                        // This mirrors the store reporter's masks for 0xA7xx, 0xA9xx and 0xCxxx,
                        // and adds the exact value 0x0900.
                        r = (dicomStatus & 0xFF00) == 0xA700 || (dicomStatus & 0xFF00) == 0xA900 || (dicomStatus & 0xF000) == 0xC000 || dicomStatus == 0x0900;
                        break;

                    case CommandFields.ReceivedCFindResponse:
                        // The C-FIND values mirror the find reporter: exact 0xA700 and 0xA900,
                        // plus the whole 0xCxxx range.
                        r = dicomStatus == 0xA700 ||
                            dicomStatus == 0xA900 ||
                            (dicomStatus & 0xF000) == 0xC000;
                        break;

                    case CommandFields.ReceivedCMoveResponse:
                        r = dicomStatus == DICOM_MOVE_REFUSED_ERROR_MATCHES ||
                            dicomStatus == DICOM_MOVE_REFUSED_ERROR_SUBOPERATIONS ||
                            dicomStatus == DICOM_MOVE_REFUSED_DESTINATION_UNKNOWN ||
                            dicomStatus == DICOM_MOVE_FAILED_ERROR_MATCH ||
                            (dicomStatus & 0xF000) == DICOM_MOVE_FAILED_ERROR_PROCESS;
                        break;

                    case CommandFields.ReceivedCGetResponse:
                        // C-GET has no 0xA801 case, which matches the get reporter, where an
                        // unknown destination is not a recognised status.
                        r = dicomStatus == DICOM_MOVE_REFUSED_ERROR_MATCHES ||
                            dicomStatus == DICOM_MOVE_REFUSED_ERROR_SUBOPERATIONS ||
                            dicomStatus == DICOM_MOVE_FAILED_ERROR_MATCH ||
                            (dicomStatus & 0xF000) == DICOM_MOVE_FAILED_ERROR_PROCESS;
                        break;

                    // For N-type and unknown command fields, the method logs a warning and returns
                    // false, so "not failure" does not prove success.
                    default:
                        {
                            // Do not suppress
                            var SB = Prefix(null, commandField).Append("No warning status implemented ").Append(
                                "for response type");
                            LogError(LS_WARNING, SB, false);
                        }

                        break;
                }
            }
            else
            {
                // No status in response message
                var SB = new StringBuilder("Incomplete response message received.");
                ThrowDICOMException(null, SB);
            }

            return r;
        }

        #endregion

        #region Implementation (Private)

        /// <summary>
        /// Provides a formatted string listing the tags in the argument.
        /// </summary>
        /// <param name="tagList">Dicom tags of interest.</param>
        /// <returns>string list</returns>
        private static String TagListToString(UInt32[] tagList)
        {
            var SB = new StringBuilder();
            // The length is read once into index. The tags are concatenated with no separator
            // between them.
            for (int index = tagList.Length, i = 0; i < index; i++)
            {
                UInt32 tag = tagList[i];

                SB.Append(Tag.ToString(tag));
            }

            return SB.ToString();
        }

        /// <summary>
        /// Provides a formatted string listing the tags in the argument.
        /// </summary>
        /// <param name="response">Container for the DICOM response.</param>
        /// <returns> offending string </returns>
        private static StringBuilder Offending(IDataObject response)
        {
            string tags = null;

            // Get attribute tags to be provided in Offending Element tag
            UInt32[] tagList = DAIUtil.GetUInt32ArrayValue(response, Tag.OffendingElement);
            // A response without an OffendingElement gives just the error comment, with no
            // "Offending elements" section.
            if (tagList != null)
            {
                tags = TagListToString(tagList);
            }

            var SB = new StringBuilder();
            SB.Append(ErrorComment(response));

            if (tags != null)
            {
                SB.Append("Offending elements");
                SB.Append(" [");
                SB.Append(tags);
                SB.Append("]");
            }

            return SB;
        }

        private static StringBuilder ErrorComment(IDataObject response)
        {
            string comment = DAIUtil.GetStringValue(response, Tag.ErrorComment);
            var SB = new StringBuilder();
            // A null comment adds nothing. An empty comment still adds the bracket pair " [] ".
            if (comment != null)
            {
                SB.Append(" [");
                SB.Append(comment);
                SB.Append("] ");
            }

            return SB;
        }

        private static StringBuilder Prefix(Object client, UInt16 status)
        {
            var SB = new StringBuilder();
            if (client != null)
            {
                string responseName = client.ToString();

                //remove the Scu suffix and add the string Response.
                responseName = responseName.Substring(0, responseName.Length - 3);
                responseName += "Response";
                SB.Append(responseName);
            }

            SB.Append("Status = ");
            // The status is written as four hex digits. For example, 0xA701 prints with exactly
            // four digits, and 0x0001 keeps its leading zeros.
            SB.Append(Zentevik.EvvaVex.Private.Base.Utilities.Convert.ToHexString((status & 0xFFFF), 4, true));
            SB.Append(": ");
            return SB;
        }

        private static void LogError(int severity, StringBuilder sb, bool suppress)
        {
            string s = sb.ToString();
            // Suppression lowers the message to debug level instead of dropping it, so suppressed
            // statuses still appear when debug logging is on.
            if (!suppress)
            {
                // Severity values outside 1 to 4 are neither logged nor reported as an error.
                if (severity == LS_FATAL)
                {
                    Log.LogFatalError(LogEvent.dicomResponse, s);
                }
                else if (severity == LS_NON_RECOVERABLE)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, s);
                }
                else if (severity == LS_USER_RECOVERABLE)
                {
                    Log.LogUserRecoverableError(LogEvent.dicomResponse, s);
                }
                else if (severity == LS_WARNING)
                {
                    Log.LogWarning(LogEvent.dicomResponse, s);
                }
            }
            else
            {
                Log.LogDebug(LogEvent.dicomResponse, s);
            }
        }

        private static void LogCompleted(StringBuilder sb, int resultType, bool suppress)
        {
            string s = sb.ToString();
            // Result types other than LR_SUCCESS, LR_CANCELLED and LR_FAILED are not logged unless
            // suppressed.
            if (!suppress)
            {
                if (resultType == LR_SUCCESS)
                {
                    Log.LogSuccess(LogEvent.dicomResponse, s);
                }
                else if (resultType == LR_CANCELLED)
                {
                    Log.LogCancelled(LogEvent.dicomResponse, s);
                }
                else if (resultType == LR_FAILED)
                {
                    Log.LogFailed(LogEvent.dicomResponse, s);
                }
            }
            else
            {
                Log.LogDebug(LogEvent.dicomResponse, s);
            }
        }

        private static void LogInfo(StringBuilder sb, bool suppress)
        {
            string s = sb.ToString();
            if (!suppress)
            {
                Log.LogInfo(LogEvent.dicomResponse, s);
            }
            else
            {
                Log.LogDebug(LogEvent.dicomResponse, s);
            }
        }

        private static void ThrowDICOMPeerException(Object client, int severity, StringBuilder msg, int errorCode,
            UInt16 statusCode)
        {
            // The log line gets the client and status prefix, but the exception message carries
            // only msg, without the prefix.
            StringBuilder SB = Prefix(client, statusCode).Append(msg);
            LogError(severity, SB, false);
            // ErrorCode and SubErrorCode are set after construction. Callers read the peer status
            // from SubErrorCode.
            var peerException = new DICOMPeerException(msg.ToString());
            peerException.ErrorCode = errorCode;
            peerException.SubErrorCode = (statusCode & 0x0000FFFF);
            throw peerException;
        }

        private static void ThrowDICOMException(Exception e, StringBuilder message)
        {
            var SB = new StringBuilder();
            if (e != null)
            {
                SB.Append("Exception : " + e.GetType().FullName
                          + " ");
            }

            SB.Append(message);

            // The stack trace is logged even when e is null. Every call in this class passes null.
            Log.LogStackTrace(LogEvent.dicomResponse, e);
            LogError(LS_NON_RECOVERABLE, SB, false);

            // Every incomplete or unreadable response ends here with ErrorCode 0x1001 and
            // SubErrorCode 2. This distinguishes it from protocol errors, whose SubErrorCode holds
            // the peer status.
            var failException = new FailException("DICOMStatusHandling", e);
            failException.ErrorCode = 0x1001;
            failException.SubErrorCode = 2;
            throw failException;
        }
        #endregion

        #endregion
    }
}
