/*
 * Serves the provider side of a DICOM C-MOVE. A caller stores the move command through
 * RequestCommand, checks it and any later C-CANCEL with IsValidRequest, and reads the identifier
 * dataset with ReadDataObject, which assigns an object type and verifies the dataset.
 * SetMoveResult then records sub-operation counts and sends pending responses as they progress.
 * OnRequestCompleted sends the final response and calls Reset. Reset clears the counts and returns
 * scpState to idle, waking any RequestCommand setter blocked on Lock.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using System;
using System.Collections;
using System.Globalization;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// This class respresent SCP for the DICOM MOVE SCU communication.
    /// This provides read dataobject and write dataobject function.
    /// </summary>
    public class DICOMMoveSCP : DICOMNativeBase, IDataObjectInput, ISCPController, IDICOMMoveResult
    {
        /// <summary>
        /// Holds one of the inherited SCP_STATE_* values: ReadDataObject sets receiving data,
        /// OnRequestCompleted sets sending response, and Reset sets idle.
        /// </summary>
        private int scpState;
        /// <summary>
        /// IString object type names for the affected SOP class, filled by IsValidRequest and
        /// searched by query level in ReadDataObject.
        /// </summary>
        private IList objectTypes;
        /// <summary>
        /// Created on the first ReadDataObject call and kept afterwards, since Reset does not clear
        /// it.
        /// </summary>
        private IDataObjectVerifier moveVerifier;
        /// <summary>
        /// These counts are set by SetMoveResult and cleared by Reset. CreateMoveResponse writes
        /// them as 16-bit values, so any count above 65535 wraps.
        /// </summary>
        private int completedSubOperations;
        private int failedSubOperations;
        private int pendingSubOperations;
        private int warningSubOperations;
        /// <summary>
        /// One-element array used only as a monitor: RequestCommand waits on it and Reset pulses
        /// it.
        /// </summary>
        private int[] Lock = new int[1];
        /// <summary>
        /// Its elements must be strings, because CreateMoveResponse copies them into a string
        /// array.
        /// </summary>
        private ArrayList failedSops;

        /// <summary>
        /// The C-MOVE request command being served (set through RequestCommand). A C-CANCEL is
        /// checked against it, and the responses copy its SOP class and message ID.
        /// </summary>
        private IDataObject request;

        #region ctor

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DICOMMoveSCP()
        {
            // Reset runs at construction so the counts start at zero and scpState is forced to
            // idle.
            callerLogEvent = LogEvent.dicomRequest;
            Reset();
        }

        #endregion

        #region IDICOMMoveRequest Members

        /// <summary>
        /// This method will set the request.
        /// </summary>
        public virtual IDataObject RequestCommand
        {
            set
            {
                lock (Lock)
                {
                    // The condition is rechecked after every wake, because PulseAll wakes every
                    // waiting setter and the state may change again before this one runs.
                    while (scpState != SCP_STATE_IDLE)
                    {
                        try
                        {
                            // Wait releases Lock while blocked, which lets Reset take the lock and
                            // pulse.
                            Monitor.Wait(Lock);
                        }
                        catch (ThreadInterruptedException)
                        {
                        }
                    }
                    // The request is replaced only when idle, so a move still in progress keeps
                    // the command its responses copy from.
                    request = value;
                }
            }
        }

        /// <summary>
        /// This method validates the Request.
        /// </summary>
        /// <param name="request">
        /// This holds the request DataObject.
        /// </param>
        /// <returns>true or false indicating validity</returns>
        public bool IsValidRequest(IDataObject request)
        {
            try
            {
                // Every check in this try block reports failure through ThrowIOException or
                // GetUInt16Value; the catch logs any exception and returns false.
                if (request == null)
                {
                    ThrowIOException(null, "No DICOM_C_MOVE_RQ/CANCEL received.");
                }

                uint commandField = DAIUtil.GetUInt16Value(request, DICOMConstants.DICOM_COMMAND_FIELD_TAG);

                if ((commandField != DICOMConstants.DICOM_C_MOVE_RQ)
                     && (commandField != DICOMConstants.DICOM_C_CANCEL_RQ))
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[0x" + commandField + "]");
                }

                uint dataSetType = DAIUtil.GetUInt16Value(request,
                    DICOMConstants.DICOM_COMMAND_DATA_SET_TYPE_TAG);


                // A C-MOVE must carry an identifier dataset, so a missing data set type rejects
                // it.
                if ((commandField == DICOMConstants.DICOM_C_MOVE_RQ) &&
                    (dataSetType == DICOMConstants.DICOM_COMMAND_DATA_SET_MISSING_TYPE))
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE",
                        "[0x" + dataSetType + " expected: [0x"
                        + DICOMConstants.DICOM_C_MOVE_RQ);
                }
                // A C-CANCEL is valid only against a stored C-MOVE whose Message ID equals the
                // cancel's Message ID Being Responded To. For example, a stored move with ID 7 and
                // a cancel naming 7 gives true. The method returns here, so object types are not
                // resolved again.
                if (commandField == DICOMConstants.DICOM_C_CANCEL_RQ)
                {
                    if (this.request == null)
                    {
                        ThrowIOException(null, "Move request is not found");
                    }

                    uint requestField = DAIUtil.GetUInt16Value(this.request, DICOMConstants.DICOM_COMMAND_FIELD_TAG);

                    if (requestField != DICOMConstants.DICOM_C_MOVE_RQ)
                    {
                        ThrowIOException(null, "Move request is not found");
                    }

                    string moveRequestID = DAIUtil.GetStringRepresentationOfValue(this.request,
                                                                                   DICOMConstants.DICOM_MESSAGE_ID_TAG);
                    string reqMessageID = DAIUtil.GetStringRepresentationOfValue(request,
                                                                                  DICOMConstants.DICOM_MOVE_MESSAGE_ID_TAG);

                    // Both IDs are compared as string representations. If the stored move has no
                    // message ID, the resulting exception is caught and the result is false.
                    return moveRequestID.Equals(reqMessageID);

                }
            }
            catch (Exception e)
            {
                LogError(e, "No valid Request.");
                return false;
            }

            // The SOP class comes from the command stored through RequestCommand, not from the
            // parameter. It therefore has to be set before a C-MOVE is validated.
            string affectedSOPClassUID = DAIUtil.GetStringRepresentationOfValue(this.request,
                DICOMConstants.DICOM_AFFECTED_SOP_CLASS_UID_TAG);
            objectTypes = ((IObjectMapping)dictionary).GetObjectTypesForSOP(affectedSOPClassUID);
            if (objectTypes == null)
            {
                // This call sits outside the try, so whatever it raises reaches the caller instead
                // of becoming false.
                ThrowFailException(null, "The objectTypes cannot be determined by the SOP class of the move request command");
            }
            return true;
        }

        /// <summary>
        /// This method will be used to send the completion info of received Move request.
        /// </summary>
        /// <param name="response">specifies move response</param>
        public virtual void OnRequestCompleted(ushort response)
        {
            try
            {
                // This state change is made without Lock. The Reset in finally sets idle again
                // under the lock.
                scpState = SCP_STATE_SENDING_RESPONSE;
                CreateMoveResponse(response);
                // If building or sending the response fails, the association is aborted. A failed
                // abort is only logged.
                WriteDataObject(responseCommand, RESPONSE_COMMAND);

            }
            catch (Exception e)
            {
                LogError(e, "Unable to send the Response to SCU");

                try
                {
                    ((IDICOMAssociate)connection).Abort();
                }
                catch (Exception connectionException)
                {
                    LogError(connectionException, "Unable to send the Response to SCU");
                }
            }
            finally
            {
                // Reset runs even after a failure, so the counts are zeroed and a blocked
                // RequestCommand can proceed.
                Reset();
            }
        }

        /// <summary>
        /// This method will Read the dataObject send by SCU.
        /// </summary>
        /// <param name="dataObject">specifies IDataObjectModify</param>
        public virtual void ReadDataObject(IDataObjectModify dataObject)
        {
            if (connection == null)
            {
                ThrowIOException(null, "There is no connection to read the dataobject from.");
            }

            try
            {
                // Locking on the connection serializes this read with other code that locks the
                // same connection object.
                lock (connection)
                {
                    scpState = SCP_STATE_RECEIVING_DATA;
                    ReadDataObject(dataObject, RESPONSE_DATA);
                }
            }

            catch (Exception e)
            {
                // Any read failure is rethrown as an IO exception with the original as its cause.
                // The type lookup below then runs only on a successfully read dataset.
                ThrowIOException(e, "readDataObject failed!");
            }
            
            string queryLevel = DAIUtil.GetStringValue(dataObject,DICOMConstants.DICOM_QUERY_RETRIEVE_LEVEL_TAG);

            if (queryLevel == null)
            {
                ThrowFailException(null, "TheQuery Request doesnt have the Attribute DICOM_QUERY_RETRIEVE_LEVEL");
            }
            // Lowercasing with the invariant culture on both sides makes the match below
            // case-insensitive.
            queryLevel = queryLevel.ToLower(CultureInfo.InvariantCulture);

            if (objectTypes == null)
            {
                ThrowFailException(null, "The objectTypes cannot be determined by the SOP class of the query request command");
            }

            string objectType = null;
            // The first type whose lowercased name contains the level wins, so list order settles
            // ties. For example, level "STUDY" becomes "study" and matches the first type name
            // containing it.
            for (int i = 0; i < objectTypes.Count; i++)
            {
                IString objType = (IString)objectTypes[i];
                if (objType != null && (objType.Value.ToLower(CultureInfo.InvariantCulture).IndexOf(queryLevel) != -1))
                {
                    objectType = objType.Value;
                    break;
                }
            }

            if (objectType == null)
            {
                ThrowFailException(null, "Unable to deduce the Object type of the query request");
            }

            ((IPkgDataObject)dataObject).Type = objectType;

            if (moveVerifier == null)
            {
                InitialiseMoveVerifier();
            }
            if (!moveVerifier.VerifyDataObject(dataObject))
            {
                ThrowFailException(null, "The query request received is invalid according to DICOM");
            }
            
        }

        /// <summary>
        /// This method will be used to reset the variables.
        /// </summary>
        protected override void Reset()
        {
            // The base state is reset first, then this class's counts and failed SOP list.
            base.Reset();
            // release blocked thread ... from 'requestCommand'
            completedSubOperations = 0;
            failedSubOperations = 0;
            failedSops = null;
            pendingSubOperations = 0;
            warningSubOperations = 0;
            lock (Lock)
            {
                // The pulse happens only when the state actually changes, and PulseAll wakes every
                // setter waiting in RequestCommand.
                if (scpState != SCP_STATE_IDLE)
                {
                    scpState = SCP_STATE_IDLE;
                    Monitor.PulseAll(Lock);
                }
            }

        }
        #endregion


        #region private methods

        /// <summary>
        /// This method will be used to create the move response.
        /// </summary>
        /// <param name="response">specifies encoded dataobject</param>
        private void CreateMoveResponse(ushort response)
        {
            // The command field and data set type are set only when the response object is first
            // built. Later calls reuse it and overwrite or remove the per-response fields.
            if (responseCommand == null)
            {
                responseCommand = DataItemsFactoryUtil.CreateDataObject((string)null,
                                                                         dictionary, scpBroker);
                   DataItemsFactoryUtil.SetIUInt16(responseCommand,
                    DICOMConstants.DICOM_COMMAND_FIELD_TAG,
                    (ushort)DICOMConstants.DICOM_C_MOVE_RSP);

               DataItemsFactoryUtil.SetIUInt16(responseCommand,
                    DICOMConstants.DICOM_COMMAND_DATA_SET_TYPE_TAG,
                    (ushort)DICOMConstants.DICOM_COMMAND_DATA_SET_MISSING_TYPE);
            }

            //Set Affected SOP Class UID;
            string affectedSOPClassUID = DAIUtil.GetStringValue(request,
                DICOMConstants.DICOM_AFFECTED_SOP_CLASS_UID_TAG);
            DAIUtil.SetStringValue(responseCommand,
                DICOMConstants.DICOM_AFFECTED_SOP_CLASS_UID_TAG,
                affectedSOPClassUID, 21);

            //MoveRequestID
            uint reqId = DAIUtil.GetUInt16Value(request,
                DICOMConstants.DICOM_MESSAGE_ID_TAG);

            // Message ID Being Responded To is taken from the stored request's Message ID.
            DAIUtil.SetUInt16Value(responseCommand,
                DICOMConstants.DICOM_MOVE_MESSAGE_ID_TAG, (ushort)reqId);

            //Status
            DataItemsFactoryUtil.SetIUInt16(responseCommand,
                DICOMConstants.DICOM_STATUS_TAG, response);

            // Sub Operations
            responseCommand.SetUInt16(
                DICOMConstants.DICOM_MOVE_SUB_OPERATIONS_COMPLETED_TAG,
                3, -1, (ushort)(completedSubOperations));
            responseCommand.SetUInt16(
                DICOMConstants.DICOM_MOVE_SUB_OPERATIONS_FAILED_TAG,
                3, -1, (ushort)(failedSubOperations));
            responseCommand.SetUInt16(
                DICOMConstants.DICOM_MOVE_SUB_OPERATIONS_WARNING_TAG,
                3, -1, (ushort)(warningSubOperations));

            // The failed SOP list goes only into non-pending responses. Otherwise the tag is
            // removed so a list left on the reused response object is not resent.
            if ((response != DICOMConstants.PENDING_SUB_OPERATION_STATUS) && (failedSops != null && failedSops.Count > 0))
            {
                string[] sops = new string[failedSops.Count];
                failedSops.CopyTo(sops);
                responseCommand.SetString(
                    DICOMConstants.DICOM_SOP_FAILED_TAG, 16, -1, sops);

            }
            else
            {
                responseCommand.RemoveTag(DICOMConstants.DICOM_SOP_FAILED_TAG);
            }

            // Set Sub Operations Remaining 
            if (pendingSubOperations > 0)
            {
                responseCommand.SetUInt16(
                    DICOMConstants.DICOM_MOVE_SUB_OPERATIONS_REMAINING_TAG,
                    3, -1, (ushort)(pendingSubOperations));
            }
            else
            {
                responseCommand.RemoveTag(DICOMConstants.DICOM_MOVE_SUB_OPERATIONS_REMAINING_TAG);
            }

            // Success, pending and 0xB000 leave the session table alone. Any other status is
            // recorded there as an SCP error for sessionStoreID.
            switch (response)
            {
                case DICOMConstants.MOVE_OPERATION_COMPLETED_SUCCESSFULLY_STATUS:
                    break;
                case DICOMConstants.PENDING_SUB_OPERATION_STATUS:
                    break;
                case 0xB000:
                    break;
                default:
                    ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCP(response,
                       sessionStoreID,(int)SessionErrorTypes.SCP);
                    break;
            }
        }

        /// <summary>
        /// This method intialises the move Verifier.
        /// </summary>
        private void InitialiseMoveVerifier()
        {
            // The verifier instance is obtained from the "DEFAULT" broker.
            moveVerifier = (IDataObjectVerifier)Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.
                GetBroker("DEFAULT").CreateInstance("IDataObjectVerifier");
            moveVerifier.LogLevel = 2;
            moveVerifier.InformationModelVerifyMode = 1;
            // acceptance tolerance:
            moveVerifier.DataDictionary = dictionary;
            moveVerifier.SetAcceptanceTolerance(true, false,
                false, false, false, true, false);
            // Invalid datasets are not repaired but rejected, so VerifyDataObject returns false
            // and ReadDataObject fails.
            moveVerifier.RepairInvalidDataObjects = false;
            moveVerifier.RejectInvalidDataObjects = true;
        }
        #endregion

        #region IDICOMMoveResult Members
        /// <summary>
        /// This method is used to Set the Move Results.
        /// </summary>
        /// <param name="noOfSuccessfulOperations">specifies no of successful operations</param>
        /// <param name="noOfFailures">specifies no of failures</param>
        /// <param name="noOfWarnings">specifies no of warnings</param>
        /// <param name="noOfPendingOperations">specifies no of pending operations</param>
        /// <param name="failedSops">specifies failed sops</param>
        public void SetMoveResult(int noOfSuccessfulOperations, int noOfFailures, int noOfWarnings, int noOfPendingOperations, ArrayList failedSops)
        {
            // The previous remaining count is captured before it is overwritten, because it
            // decides whether a pending response is sent.
            int oldPendingSubOperations = pendingSubOperations;
            completedSubOperations = noOfSuccessfulOperations;
            failedSubOperations = noOfFailures;
            warningSubOperations = noOfWarnings;
            pendingSubOperations = noOfPendingOperations;
            this.failedSops = failedSops;

            if (pendingSubOperations > 0)
            {
                // A pending response goes out on the first report of remaining work or when the
                // remaining count drops. For example, 0→5 sends, 10→8 sends, and 8→8 or 8→9 sends
                // nothing.
                if (oldPendingSubOperations == 0 || pendingSubOperations < oldPendingSubOperations)
                {
                    try
                    {
                        CreateMoveResponse(DICOMConstants.PENDING_SUB_OPERATION_STATUS);
                        WriteDataObject(responseCommand, RESPONSE_COMMAND);
                    }
                    catch (Exception e)
                    {
                        // A failed pending response is only logged. Unlike OnRequestCompleted,
                        // nothing is aborted or reset here.
                        LogError(e, "Unable to send the pending Response to SCU");
                    }
                }
            }
        }
        #endregion
    }
}
