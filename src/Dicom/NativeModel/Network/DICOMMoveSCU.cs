/*
 * Runs a DICOM C-MOVE as the requesting side of an already negotiated association, asking the peer
 * to send the objects named by a ROID to a destination AE title. Move resets per-move state,
 * builds and writes one C-MOVE request (command, then identifier data set), then reads C-MOVE
 * responses until one is no longer pending, validating each and turning pending ones into
 * progress. The connection object serves as the lock shared by sending, cancelling and Reset, so
 * CancelMove can run from another thread and send a C-CANCEL carrying the message ID of the
 * request already written. MoveObjects repeats Move per ROID and collects failures.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Text;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Per-move state lives in instance fields that Reset clears, so one instance carries out one
    /// move at a time; the progress listener is the only field that Reset leaves alone.
    /// </summary>
    public class DICOMMoveSCU : DICOMNativeBase,
        IDICOMMove,
        ICancelDICOMMove,
        ISetProgressListener
    {
        /// <summary>
        /// Set under the connection lock by CancelMove; it keeps SendRequest from writing once a
        /// cancel has happened, keeps a second C-CANCEL from being sent, and is handed to status
        /// reporting when the final response arrives.
        /// </summary>
        private bool                cancelActive;
        /// <summary>
        /// Stays null until SendRequest has built a request, so a CancelMove arriving earlier sends
        /// nothing; its message ID is what the C-CANCEL refers to.
        /// </summary>
        private IDataObject         lastRequestCommand;
        /// <summary>
        /// Chosen once per ROID by DetermineRootSOPClassUID when the command is first built; Reset
        /// sets it back to null.
        /// </summary>
        private string              rootSOPClassUID;
        /// <summary>
        /// Optional; when null, pending responses are still validated but produce no progress
        /// calls.
        /// </summary>
        private IProgressListener   progressListener;
        private string              scpAETitle;
        private string              roidToMove;
        /// <summary>
        /// True only when the study-root model was selected, which makes CreateRequestData require
        /// a Study Instance UID and strip patient attributes.
        /// </summary>
        private bool                studyRootModel;

        public DICOMMoveSCU()
        {
            // Reset may run here before a connection exists, which is why Reset has a branch that
            // does not lock.
            callerLogEvent = LogEvent.move;
            Reset();
        }

        #region IDICOMMove Members

        /// <summary>
        /// Returns false when sending fails or reading fails with an exception not listed below;
        /// cancellation, peer errors and IOException are rethrown to the caller instead of turning
        /// into false.
        /// </summary>
        public bool Move(string movableROID, IString destinationAETitle)
        {
            // Clears fields left by the previous ROID, including a set cancel flag, before this
            // move uses them.
            Reset();

            if (destinationAETitle == null)
                ThrowFailException(null, "Destination: store SCP AE Tile not defined.");

            scpAETitle = destinationAETitle.Value;

            if (movableROID == null)
                ThrowFailException(null, "ROID: roid not defined.");

            roidToMove = movableROID;

            // A failure while building or writing the request, such as a NotPresentException from
            // CreateRequestData, is logged and reported as false without reading any response.
            try
            {
                SendRequest();
            }
            catch (Exception ex)
            {
                LogError(ex, "move failed in sendRequest", roidToMove);
                return false;
            }

            try
            {
                ReceiveRequest();
            }
            catch (CancelledException)
            {
                throw;
            }
            catch (DICOMPeerException ex)
            {
                // Peer errors are first recorded in the session table under sessionStoreID with
                // the sub error code, then propagated unchanged.
                ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCU((ushort)ex.SubErrorCode, sessionStoreID, 101);
                throw;
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any remaining exception type is logged with the ROID and turned into false.
                LogError(ex, "move failed in receiveRequest", roidToMove);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when every ROID moved, otherwise the failed ROIDs in input order. With
        /// ["a","b","c"]: if Move("b") returns false the result is ["b"]; if Move("b") throws, the
        /// result is ["b","c"], because "c" is never attempted.
        /// </summary>
        public IList MoveObjects(string[] movableROIDs, IString destinationAETitle)
        {
            IOrderedCollection failed = null;

            for (int i = 0, len = movableROIDs.Length; i < len; i++)
            {
                try
                {
                    string movableROID = movableROIDs[i];

                    if (!Move(movableROID, destinationAETitle))
                    {
                        if (failed == null)
                            failed = Factory.CreateIOrderedCollection();

                        failed.Add(movableROID);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, "moveObjects failed", null);

                    if (failed == null)
                        failed = Factory.CreateIOrderedCollection();

                    // An exception from Move ends the whole batch, so the current ROID and every
                    // later one are recorded as failed without being tried.
                    for (int j = i; j < len; j++)
                    {

                        string movableROID = movableROIDs[j];

                        failed.Add(movableROID);
                    }

                    break;
                }
            }

            // Clears per-move state once the batch is done; the progress listener survives for
            // later moves.
            Reset();

            return failed;
        }

        /// <summary>
        /// Holds the same lock as SendRequest, so a cancel happens entirely before the request is
        /// written (SendRequest then writes nothing and no C-CANCEL goes out) or entirely after it
        /// (the C-CANCEL follows the request on the connection).
        /// </summary>
        public void CancelMove()
        {
            lock (connection)
            {
                // Later calls do nothing until Reset clears the flag; the flag stays set even if
                // writing the C-CANCEL fails.
                if (!cancelActive)
                {
                    cancelActive = true;

                    if (lastRequestCommand != null)
                    {
                        try
                        {
                            IDataObject cancelRequest = CreateCancelRequest(lastRequestCommand);

                            // Write command
                            WriteDataObject(cancelRequest, CANCEL_REQUEST);
                        }
                        catch (IOException ex)
                        {
                            // Every failure while building or writing the cancel is rethrown
                            // through ThrowFailException with the original exception attached.
                            ThrowFailException(ex, "cancelMove failed");
                        }
                        catch (NotPresentException ex)
                        {
                            ThrowFailException(ex, "cancelMove failed");
                        }
                        catch (Exception ex)
                        {
                            ThrowFailException(ex, "cancelMove failed");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Behaves exactly like CancelMove: only a C-CANCEL is sent.
        /// </summary>
        public void AbortMove()
        {
            CancelMove();
        }

        #endregion

        #region ISetProgressListener Members

        public IProgressListener ProgressListener
        {
            set { progressListener = value; }
        }

        #endregion

        /// <summary>
        /// Builds the command and data set under the connection lock and writes the command before
        /// the data set; if a cancel already happened, nothing is built or written.
        /// </summary>
        private void SendRequest()
        {
            lock (connection)
            {
                if (!cancelActive)
                {
                    // Request command
                    CreateRequestCommand(scpAETitle);

                    // Request data
                    CreateRequestData(roidToMove);

                    // Recorded before the writes, so a later cancel refers to this command's
                    // message ID even when a write then fails.
                    lastRequestCommand = (IDataObject)requestCommand;

                    // Write command
                    WriteDataObject((IDataObject)requestCommand, REQUEST_COMMAND);

                    // Write data
                    WriteDataObject((IDataObject)requestData, REQUEST_DATA);
                }
            }
        }

        /// <summary>
        /// Loops over C-MOVE responses until the status class is no longer pending; each response
        /// is validated before its data set is read, so an invalid response ends the move before
        /// any data is consumed.
        /// </summary>
        private void ReceiveRequest()
        {
            bool responsePending = true;

            while (responsePending)
            {
                // Receive response
                responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

                // A fresh object is read each pass, so responseCommand always holds the latest
                // response.
                ReadDataObject((IDataObjectModify)responseCommand, RESPONSE_COMMAND);

                IsValidMoveResponse();

                // Data is only read if the response command announces a data set.
                ushort dataSetType = DAIUtil.GetUInt16Value(responseCommand, DICOMTags.DICOM_COMMAND_DATA_SET_TYPE);

                // The data set is read whenever one is announced, even for pending responses, so
                // the stream stays aligned for the next command.
                if (dataSetType != DICOMStatusCodes.DICOM_COMMAND_DATA_SET_NOT_PRESENT)
                    ReceiveResponseData();

                responsePending = DICOMStatusHandling.DicomStatusClassIsPending(responseCommand);

                if (responsePending)
                {
                    if (progressListener != null)
                        ReportProgress(responseCommand);
                }
                else
                {
                    if (cancelActive)
                    {
                        // PulseAll wakes threads waiting on this instance's monitor; it must be
                        // called while holding that monitor, hence the lock.
                        lock (this)
                        {
                            Monitor.PulseAll(this);
                        }
                    }

                    // The final status goes to the shared status handling together with the cancel
                    // flag, so a final response after a cancel can be reported differently from a
                    // normal one.
                    DICOMStatusHandling.DicomReportStatus(this, cancelActive
                                            , responseCommand
                                            , true
                                            , true
                                            , true
                                            , false);
                }
            }
        }

        /// <summary>
        /// Both branches clear the same fields; with a connection present the lock keeps a
        /// concurrent CancelMove from seeing a partly cleared state.
        /// </summary>
        protected override void Reset()
        {
            if (connection != null)
            {
                lock (connection)
                {
                    base.Reset();

                    lastRequestCommand = null;
                    cancelActive = false;
                    scpAETitle = null;
                    roidToMove = null;
                    requestCommand = null;
                    rootSOPClassUID = null;
                    studyRootModel = false;
                }
            }
            else
            {
                // If connection is null, we don't need locking
                base.Reset();

                requestCommand = null;
                rootSOPClassUID = null;
                studyRootModel = false;

                lastRequestCommand = null;
                cancelActive = false;
                scpAETitle = null;
                roidToMove = null;
            }
        }

        /// <summary>
        /// Reads the announced data set and examines the failed SOP instance list in it.
        /// </summary>
        private void ReceiveResponseData()
        {
            responseData = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

            ReadDataObject((IDataObjectModify)responseData, RESPONSE_DATA);

            // Failed SOP Instance UID List
            if (responseData.HasAttribute(524376))
            {
                string[] values = DAIUtil.GetStringArrayValue(responseData, 524376);                 

                // The list is rejected with a pending or success status as soon as it reads as
                // non-null, even when it is empty.
                if (DICOMStatusHandling.DicomStatusClassIsPending(responseCommand) || DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
                    if (values != null)
                        ThrowIOException(null, "Has invalid attribute: DICOM_FAILED_SOP_INSTANCE_UID_LIST");

                // For other statuses a non-empty list is only logged; with ["1.2","1.3"] the
                // warning ends in "1.2, 1.3, " including the trailing separator.
                if ((values != null) && (values.Length > 0))
                {
                    StringBuilder sb = new StringBuilder(0x400);
                    foreach (string str in values)
                    {
                        sb.Append(str + ", ");
                    }
                    Log.LogWarning(LogEvent.move, "Move Failed for the Following SOP Instance UIDs: " + sb.ToString());
                }
            }
        }

        #region request

        /// <summary>
        /// Scans the abstract syntaxes of the negotiated presentation contexts for the three move
        /// models and picks one, setting studyRootModel as a side effect. Example: patient-root and
        /// study-root both negotiated and the ROID contains "&lt;PATIENT&gt;&lt;STUDY&gt;" gives
        /// study root with studyRootModel true; without that substring patient root wins.
        /// </summary>
        private string DetermineRootSOPClassUID()
        {
            IDICOMAssociateDescriptor associateDescriptor = ((IDICOMAssociate)connection).AssociateDescriptor;
            IPresentationContext[] contexts = associateDescriptor.PresentationContexts;

            bool patientModelSupported = false;
            bool studyModelSupported = false;
            bool compositeModelSupported = false;

            string rootSOPClassUID = null;

            for (int i = 0; i < contexts.Length; i++)
            {
                PresentationContext context = (PresentationContext)contexts[i];
                string abstractSyntax = context.AbstractSyntax;
             
                if (abstractSyntax.Equals(DICOMSOPClassUIDs.PATIENT_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE))
                    patientModelSupported = true;
                else if (abstractSyntax.Equals(DICOMSOPClassUIDs.STUDY_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE))
                    studyModelSupported = true;
                else if (abstractSyntax.Equals(DICOMSOPClassUIDs.PATIENT_STUDY_ONLY_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE))
                    compositeModelSupported = true;
            }

            // A plain substring test on the ROID text; it is the only ROID input to the choice
            // below.
            bool studyPresent = roidToMove.IndexOf("<PATIENT><STUDY>") != -1;

            // Patient root and the patient/study-only model are chosen only when the substring is
            // absent; study root is taken regardless of it.
            if (patientModelSupported && (!studyPresent))
                rootSOPClassUID = DICOMSOPClassUIDs.PATIENT_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE;
            else if (studyModelSupported)
            {
                rootSOPClassUID = DICOMSOPClassUIDs.STUDY_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE;
                studyRootModel = true;
            }
            else if (compositeModelSupported && (!studyPresent))
                rootSOPClassUID = DICOMSOPClassUIDs.PATIENT_STUDY_ONLY_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE;
            else
            {
                // The warning text depends on whether a patient-based model was negotiated but
                // ruled out by the substring.
                Log.LogWarning(LogEvent.move, (patientModelSupported || compositeModelSupported) ? "PatientID empty and no study-root model defined" : "No root move model defined");
                rootSOPClassUID = null;
            }

            return rootSOPClassUID;
        }

        private void CreateRequestCommand(string scpAETitle)
        {
            // The command object is built once per ROID, since Reset drops it; only the message ID
            // changes per request. The root model is also determined when it is built, from the
            // ROID and the negotiated presentation contexts.
            if (requestCommand == null)
            {
                if (rootSOPClassUID == null)
                    rootSOPClassUID = DetermineRootSOPClassUID();

                requestCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

                IDataObjectWriteAccess command = (IDataObjectWriteAccess)requestCommand;

                DataItemsFactoryUtil.SetIString(command, DICOMTags.DICOM_AFFECTED_SOP_CLASS_UID, rootSOPClassUID);

                DataItemsFactoryUtil.SetIUInt16(command, DICOMTags.DICOM_COMMAND_FIELD, DICOMCommandFields.DICOM_C_MOVE_RQ);

                // Every request is sent with medium priority.
                int priority = DICOMPriorities.DICOM_MEDIUM;
                DataItemsFactoryUtil.SetIUInt16(command, DICOMTags.DICOM_COMMAND_PRIORITY, (ushort)(priority));

                DataItemsFactoryUtil.SetIString(command, DICOMTags.DICOM_MOVE_DESTINATION, scpAETitle);

                DataItemsFactoryUtil.SetIUInt16(command, DICOMTags.DICOM_COMMAND_DATA_SET_TYPE, (ushort)0x0102);
            }

            // sequenceNr grows with every request and the message ID is its ushort cast, so 65535
            // is sent as 65535 and 65536 as 0.
            sequenceNr++;

            DataItemsFactoryUtil.SetIUInt16((IDataObjectWriteAccess)requestCommand, DICOMTags.DICOM_MESSAGE_ID, (ushort)sequenceNr);
        }

        /// <summary>
        /// Turns the ROID into the identifier data set; a NotPresentException thrown here surfaces
        /// from SendRequest and makes Move return false.
        /// </summary>
        private void CreateRequestData(string movableROID)
        {
            requestData = DICOMROIDConvert.DataROIDToDataObject(movableROID, dictionary);

            if (studyRootModel)
            {
                // Study-root requests cannot be built from a ROID lacking a Study Instance UID.
                if (!requestData.HasAttribute(DICOMTags.DICOM_STUDY_INSTANCE_UID))
                    throw new NotPresentException("The movable ROID does not contain enough information to create Move request");

                // Patient ID, patient name and patient birth date
                ((IDataObjectWriteAccess)requestData).RemoveTag(0x00100020u);
                ((IDataObjectWriteAccess)requestData).RemoveTag(0x00100010u);
                ((IDataObjectWriteAccess)requestData).RemoveTag(0x00100030u);
            }
        }

        #endregion

        #region cancel

        /// <summary>
        /// Builds a separate command carrying C-CANCEL-RQ, with no data set, whose
        /// message-ID-being-responded-to is copied from the given request; a request with message
        /// ID 7 yields a cancel referring to 7.
        /// </summary>
        private IDataObject CreateCancelRequest(IDataObject requestCommand)
        {
            IDataObject cancelRequest = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

            IDataObjectWriteAccess command = (IDataObjectWriteAccess)cancelRequest;

            DataItemsFactoryUtil.SetIUInt16(command, DICOMTags.DICOM_COMMAND_FIELD, DICOMCommandFields.DICOM_C_CANCEL_RQ);

            command.SetUInt16(DICOMTags.DICOM_MESSAGE_ID_BEING_RESPONDED_TO
                                    , -1
                                    , -1
                                    , new ushort[] { DAIUtil.GetUInt16Value(requestCommand, DICOMTags.DICOM_MESSAGE_ID) });

            DataItemsFactoryUtil.SetIUInt16(command, DICOMTags.DICOM_COMMAND_DATA_SET_TYPE, DICOMStatusCodes.DICOM_COMMAND_DATA_SET_NOT_PRESENT);

            return cancelRequest;
        }

        #endregion

        #region invalid response

        /// <summary>
        /// Each failed check throws through ThrowIOException and stops the receive loop. In order:
        /// command field must be C-MOVE-RSP, the request must have an affected SOP class UID, a
        /// response UID that is present must equal it, and the message IDs must match; then pending
        /// responses need all four sub-operation counters and success responses may not report
        /// failures.
        /// </summary>
        private void IsValidMoveResponse()
        {
            bool commandFieldPresent = false;
            ushort commandField = DAIUtil.GetUInt16Value(responseCommand, DICOMTags.DICOM_COMMAND_FIELD, out commandFieldPresent);

            if (!commandFieldPresent)
                ThrowIOException(null, "Holds no DICOM_COMMAND_FIELD.");
            else if (commandField != DICOMCommandFields.DICOM_C_MOVE_RSP)
                ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[0x" + commandField + "]");

            // The expected UID is read from the request that was sent, not from the response.
            string sopClassUID = DAIUtil.GetStringValue(requestCommand, DICOMTags.DICOM_AFFECTED_SOP_CLASS_UID);

            if (sopClassUID == null)
                ThrowIOException(null, "Holds no DICOM_AFFECTED_SOP_CLASS_UID.");

            string responseSopClassUID = DAIUtil.GetStringValue(responseCommand, DICOMTags.DICOM_AFFECTED_SOP_CLASS_UID);

            // A response without an affected SOP class UID is accepted; only a differing one is
            // rejected.
            if (responseSopClassUID != null && responseSopClassUID != null && !responseSopClassUID.Equals(sopClassUID))
                ThrowIOException(null, "Holds invalid DICOM_AFFECTED_SOP_CLASS_UID", responseSopClassUID + " expected: " + sopClassUID);

            bool messageIDPresent = false;
            ushort messageID = DAIUtil.GetUInt16Value(requestCommand, DICOMTags.DICOM_MESSAGE_ID, out messageIDPresent);

            if (!messageIDPresent)
                ThrowIOException(null, "Holds no DICOM_MESSAGE_ID.");

            bool messageIDRespondedPresent = false;
            ushort messageIDResponded = DAIUtil.GetUInt16Value(responseCommand, DICOMTags.DICOM_MESSAGE_ID_BEING_RESPONDED_TO, out messageIDRespondedPresent);

            if (!messageIDRespondedPresent)
                ThrowIOException(null, "Holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO.");

            // Ties the response to the current request through the message ID set in
            // CreateRequestCommand.
            if (messageID != messageIDResponded)
                ThrowIOException(null, "Holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO", "[0x" + messageIDResponded + "] expected: [0x" + messageID + "]");

            // The counters are only checked for presence here; ReportProgress reads their values
            // later.
            if (DICOMStatusHandling.DicomStatusClassIsPending(responseCommand))
            {
                bool numberOfRemainingSubOperationsPresent = false;
                bool numberOfCompletedSubOperationsPresent = false;
                bool numberOfFailedSubOperationsPresent = false;
                bool numberOfWarningSubOperationsPresent = false;

                DAIUtil.GetUInt16Value(responseCommand
                                        , DICOMTags.DICOM_NUMBER_OF_REMAINING_SUB_OPERATIONS
                                        , out numberOfRemainingSubOperationsPresent);

                if (!numberOfRemainingSubOperationsPresent)
                    ThrowIOException(null, "Does not contain mandatory attribute: DICOM_NUMBER_OF_REMAINING_SUB_OPERATIONS");

                DAIUtil.GetUInt16Value(responseCommand
                                        , DICOMTags.DICOM_NUMBER_OF_COMPLETED_SUB_OPERATIONS
                                        , out numberOfCompletedSubOperationsPresent);

                if (!numberOfCompletedSubOperationsPresent)
                    ThrowIOException(null, "Does not contain mandatory attribute: DICOM_NUMBER_OF_COMPLETED_SUB_OPERATIONS");

                DAIUtil.GetUInt16Value(responseCommand
                                        , DICOMTags.DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS
                                        , out numberOfFailedSubOperationsPresent);

                if (!numberOfFailedSubOperationsPresent)
                    ThrowIOException(null, "Does not contain mandatory attribute: DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS");

                DAIUtil.GetUInt16Value(responseCommand
                                        , DICOMTags.DICOM_NUMBER_OF_WARNING_SUB_OPERATIONS
                                        , out numberOfWarningSubOperationsPresent);

                if (!numberOfWarningSubOperationsPresent)
                    ThrowIOException(null, "Does not contain mandatory attribute: DICOM_NUMBER_OF_WARNING_SUB_OPERATIONS");
            }

            if (DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
            {
                bool numberOfFailedSubOperationsPresent = false;
                ushort numberOfFailedSubOperations = DAIUtil.GetUInt16Value(responseCommand
                                                                    , DICOMTags.DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS
                                                                    , out numberOfFailedSubOperationsPresent);

                // A success response with a failed count of 2 is rejected; one without the counter
                // passes.
                if (numberOfFailedSubOperationsPresent && (numberOfFailedSubOperations != 0))
                    ThrowIOException(null, "Succesful but nr of failed operations > 0).");
            }
        }

        #endregion

        #region progress reporting

        /// <summary>
        /// Progress is handled sub-operations over handled plus remaining, read from
        /// responseCommand. Example: 3 completed, 1 failed, 0 warning, 4 remaining gives 4 / 8 =
        /// 0.5, logged as 50%. Any exception, including one from the listener, is logged and
        /// swallowed, so a progress failure never stops the move.
        /// </summary>
        private void ReportProgress(IDataObject pendingResponse)
        {
            try
            {
                int numberOfRemainingSubOperations = GetShortValueAsInt(responseCommand, DICOMTags.DICOM_NUMBER_OF_REMAINING_SUB_OPERATIONS);
                int numberOfCompletedSubOperations = GetShortValueAsInt(responseCommand, DICOMTags.DICOM_NUMBER_OF_COMPLETED_SUB_OPERATIONS);
                int numberOfFailedSubOperations = GetShortValueAsInt(responseCommand, DICOMTags.DICOM_NUMBER_OF_FAILED_SUB_OPERATIONS);
                int numberOfWarningSubOperations = GetShortValueAsInt(responseCommand, DICOMTags.DICOM_NUMBER_OF_WARNING_SUB_OPERATIONS);

                int handledSubOperations = numberOfCompletedSubOperations + numberOfFailedSubOperations + numberOfWarningSubOperations;
                int totalNumberOfSubOperations = handledSubOperations + numberOfRemainingSubOperations;

                float progress = 0;

                if (totalNumberOfSubOperations > 0)
                    progress = ((float)handledSubOperations) / (float)totalNumberOfSubOperations;

                if (LogEvent.move.isOn)
                    Log.LogInfo(LogEvent.move, "C-MOVE-RSP (pending) used for progress reporting: "
                                        + numberOfCompletedSubOperations + " completed, "
                                        + numberOfFailedSubOperations + " failed, "
                                        + numberOfWarningSubOperations + " warning, "
                                        + numberOfRemainingSubOperations + " remaining -> "
                                        + ((int)(progress * 100.0)) + "% done");

                // With every counter at zero there is nothing to report, and the listener is
                // skipped to avoid a meaningless 0.
                if (totalNumberOfSubOperations > 0)
                    progressListener.ReportProgress(progress);
            }
            catch (Exception ex)
            {
                if (LogEvent.move.isOn || Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging.ExceptionHelper.ExceptionNeedsLog(ex))
                {
                    Log.LogWarning(LogEvent.move, "Move progress reporting fails, "
                                                + "Caught exception: "
                                                + ex.GetType().FullName, ex);
                    Log.LogStackTrace(LogEvent.move, ex);
                }
            }
        }

        /// <summary>
        /// Widens a 16-bit counter to int; a ushort is never negative, so the mask keeps it in 0 to
        /// 65535, and the sum of four such counters cannot overflow an int.
        /// </summary>
        private int GetShortValueAsInt(IDataObject dataObject, uint tag)
        {
            ushort value = DAIUtil.GetUInt16Value(dataObject, tag);
            return value & 0xFFFF;
        }

        #endregion
    }
}
