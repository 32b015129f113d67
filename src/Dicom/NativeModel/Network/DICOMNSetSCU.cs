/*
 * Sends a DICOM N-SET request over an assigned connection, then reads back and checks the matching
 * response. NSet stores the data object and builds a command holding the SOP class UID, a message
 * ID taken from a counter shared by all instances, and the optional instance UID. It writes the
 * command and the data object under a lock on the connection. The response arrives either as a
 * typed command/data pair from a multiplexed connection or as one or two plain reads, and
 * ValidNSetResponse then compares it with the stored request. Connection must be set before NSet,
 * and results stay readable through ResponseStatus and ResponseData until the next call.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /**
 * Provides interface for the N-SET service class user (SCU).
 */
    public class DICOMNSetSCU : IDICOMController, IDICOMNSetSCU
    {
        /// <summary>
        /// Serves as writer, reader and lock object. On the non-multiplexed path it is cast to
        /// IDataObjectInput, so it must implement that interface too.
        /// </summary>
        private IDICOMConnection connection;

        /// <summary>
        /// Passed to Init of every command and response object this class creates.
        /// </summary>
        private IDataDictionary dictionary;

        /// <summary>
        /// The data object being sent. CreateNSetCommand casts it to IDICOMNServiceDataObject to
        /// read its UIDs, so any other type fails there with an InvalidCastException.
        /// </summary>
        private IDataObject iod;

        /// <summary>
        /// Kept after sending so that ValidNSetResponse can compare the response's message ID and
        /// UIDs against what was actually requested.
        /// </summary>
        private DICOMNServiceDataObject requestCommand;

        /// <summary>
        /// Null until the first response is read and again after Reset; ResponseStatus reports 0 in
        /// that state.
        /// </summary>
        private DICOMNServiceDataObject responseCommand;

        private DICOMNServiceDataObject responseData;

        /// <summary>
        /// Static, so message IDs are unique across all instances in the process rather than per
        /// connection. It is incremented before use, so the first request carries ID 1.
        /// </summary>
        private static int sequenceNr;


        /**
     * Sets the instance of the DICOM connection to operate on. 
     */

        public virtual IDICOMConnection Connection
        {
            set { connection = value; }
            get { return connection; }
        }

        /**
     * Sets the DICOM data dictionary instance.
     */

        public virtual IDataDictionary Dictionary
        {
            set { dictionary = value; }
            get { return dictionary; }
        }

        /**
     * Updates state of managed object instance indicated by the instance UID element of the specified
     * data object.
     * @param dataObject  IOD to use for transmitting the object instance to be updated.
     */

        public virtual void NSet(IDataObject dataObject)
        {
            // Checked before anything is stored, so a missing connection leaves the previous
            // request and response state untouched.
            if (connection == null)
            {
                throw new IOException("There is no connection to write the dataobject to.");
            }

            iod = dataObject;
            // Three timestamps split the time spent writing the request from the time spent
            // waiting for and validating the response.
            DateTime timeStampBeforeSend = DateTime.UtcNow;
            SendNSet();
            DateTime timeStampAfterSend = DateTime.UtcNow;
            // Throws IOException on an invalid response, in which case LogTiming is never reached
            // for this call.
            ReceiveResponseNSet();
            DateTime timeStampAfterReceive = DateTime.UtcNow;
            DICOMNServiceUtil.LogTiming("N-Set", timeStampBeforeSend, timeStampAfterSend,
                                        timeStampAfterReceive);
            return;
        }

        /**
     * Returns datasetobject received in response.
     */

        public virtual IDataObject ResponseData
        {
            get { return responseData; }
        }

        /**
     * Gives access to status indicator received in response. 
     */

        public virtual ushort ResponseStatus
        {
            get
            {
                // 0 means no response is available, either because NSet has not run yet or because
                // Reset cleared the state after a rejected response.
                ushort returnValue = 0;
                if (responseCommand != null)
                {
                    var hasValue = false;
                    ushort dICOM_STATUS = DAIUtil.GetUInt16Value(responseCommand, DICOMDictionary.DICOM_STATUS, ref hasValue);
                    if (hasValue)
                    {
                        returnValue = dICOM_STATUS;
                    }
                    else
                    {
                        // A response command without a status element is reported as
                        // PROCESSING_FAILURE, so callers never mistake it for the 0 of the
                        // no-response case.
                        returnValue = DICOMStatus.PROCESSING_FAILURE;
                    }
                }

                return returnValue;
            }
        }


        /**
     * Reset the decoder management and indentification.
     */

        private void Reset()
        {
            // Called only when a response fails validation, so ResponseStatus then reads 0 and
            // ResponseData null instead of exposing a half-checked response.
            requestCommand = null;
            iod = null;
            responseCommand = null;
            responseData = null;
            return;
        }

        /**
     * Sends N-SET request to the other peer.
     */

        private void SendNSet()
        {
            requestCommand = CreateNSetCommand();
            IDataObjectOutput connectionWriter = connection;
            // Holding the lock keeps the command and its data set adjacent on the wire for any
            // other writer that locks the same connection object. The command must go first
            // because it announces that a data set follows.
            lock (connectionWriter)
            {
                connectionWriter.WriteDataObject(requestCommand);
                connectionWriter.WriteDataObject(iod);
            }

            return;
        }

        /**
     * Receives response of a n-set transaction from the other peer.
     */

        private void ReceiveResponseNSet()
        {
            // Fresh objects on every call keep fields from an earlier response from surviving into
            // this one.
            responseCommand = new DICOMNServiceDataObject();
            responseCommand.Init(null, dictionary);
            responseData = new DICOMNServiceDataObject();
            responseData.Init(null, dictionary);
            // A multiplexed connection may carry other traffic, so it is asked for the next pair
            // whose command field is N-SET-RSP. A plain connection is read in order: first the
            // command, then a data set only if the command says one is present.
            if (connection is IDICOMMultiplexedNetworkConnection)
            {
                var multiplexedNetworkConnection = (IDICOMMultiplexedNetworkConnection) connection;
                multiplexedNetworkConnection.ReadCommandDataPairWithType(
                    DICOMCommandFieldDictionary.DICOM_CF_N_SET_RSP, responseCommand, responseData);
            }
            else
            {
                var dataObjectInput = (IDataObjectInput) connection;
                dataObjectInput.ReadDataObject(responseCommand);
                if (DICOMNServiceUtil.CommandHasDataSet(responseCommand))
                {
                    dataObjectInput.ReadDataObject(responseData);
                }
            }

            // Validation runs only after both objects are read, so the stream is positioned past
            // the whole response even when it is rejected.
            if (!ValidNSetResponse)
            {
                Reset();
                throw new IOException("Illegal n-set response.");
            }

            return;
        }

        /**
     * Create command object for dicom n-set command.
     * 
     * @return the new DICOM n-set command object.
     */

        private DICOMNServiceDataObject CreateNSetCommand()
        {
            var commandout = new DICOMNServiceDataObject();
            commandout.Init(null, dictionary);
            // The requested SOP class UID is copied from the data object being sent; validation
            // later requires it to be present.
            string uid = ((IDICOMNServiceDataObject) iod).SOPClassUID;
            commandout.SetString(DICOMDictionary.DICOM_REQUESTED_SOP_CLASS_UID, VR.UI, 21, uid);
            commandout.SetUInt16(DICOMDictionary.DICOM_COMMAND_FIELD, VR.US, -1,
                                 DICOMCommandFieldDictionary.DICOM_CF_N_SET_RQ);
            // The int counter is cast to ushort, so only its low 16 bits are sent: 65536 becomes 0
            // and 65537 becomes 1.
            sequenceNr++;
            commandout.SetUInt16(DICOMDictionary.DICOM_MESSAGE_ID, VR.US, -1, (ushort) sequenceNr);
            // Always marked as present because NSet always writes the data object right after this
            // command.
            commandout.SetUInt16(DICOMDictionary.DICOM_COMMANDGROUP_DATA_SET_TYPE, VR.US, -1,
                                 DICOMCommandFieldDictionary.DICOM_CDST_PRESENT);
            uid = ((IDICOMNServiceDataObject) iod).SOPInstanceUID;
            // The instance UID is optional here, but ValidNSetResponse rejects the exchange when
            // it is missing. Such a request is still sent and then ends in an IOException.
            if (uid != null)
            {
                commandout.SetString(DICOMDictionary.DICOM_REQUESTED_SOP_INSTANCE_UID, VR.UI, 21, uid);
            }

            return commandout;
        }

        /**
     * Check for valid n-set-scu response.
     *
     * @return true, response is valid  
     */

        private bool ValidNSetResponse
        {
            get
            {
                // The AE titles are read only to build the log messages below.
                IDICOMAssociateDescriptor association = connection.AssociateDescriptor;
                var callingApplicationEntityTitle = association.CalledAETitle;
                var callingApplicationEntity = association.CallingAETitle;

                bool hasValidValue = false;
                ushort commandField = DAIUtil.GetUInt16Value(responseCommand,
                                                             DICOMDictionary.DICOM_COMMAND_FIELD, ref hasValidValue);
                if (hasValidValue == false)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds no value for DICOM_COMMAND_FIELD.");
                    return false;
                }

                // A response with any other command field, such as an N-GET-RSP arriving on this
                // connection, is rejected.
                if (commandField != DICOMCommandFieldDictionary.DICOM_CF_N_SET_RSP)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds invalid DICOM_COMMAND_FIELD: [0x" + commandField + "]");
                    return false;
                }

                var requestedSopClassUid = DAIUtil.GetStringValue(requestCommand, DICOMDictionary.DICOM_REQUESTED_SOP_CLASS_UID);
                if (requestedSopClassUid == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Transmitted DICOM_N_ACTION_RQ command holds no DICOM_REQUESTED_SOP_CLASS_UID");
                    return false;
                }

                var affectedSopClassUid = DAIUtil.GetStringValue(responseCommand, DICOMDictionary.DICOM_AFFECTED_SOP_CLASS_UID);
                // The affected SOP class UID is optional in the response and compared only when
                // present. For a request for class "1.2", a response without the element passes,
                // and one carrying "1.3" fails.
                if (affectedSopClassUid != null && false == requestedSopClassUid.Equals(affectedSopClassUid))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds invalid DICOM_AFFECTED_SOP_CLASS_UID: " +
                                               affectedSopClassUid + " expected: " + requestedSopClassUid);
                    return false;
                }

                var requestedSopInstanceUid = DAIUtil.GetStringValue(requestCommand, DICOMDictionary.DICOM_REQUESTED_SOP_INSTANCE_UID);
                if (requestedSopInstanceUid == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Transmitted DICOM_N_ACTION_RQ command  holds no value for DICOM_REQUESTED_SOP_INSTANCE_UID");
                    return false;
                }

                var affectedSopInstanceUid = DAIUtil.GetStringValue(responseCommand, DICOMDictionary.DICOM_AFFECTED_SOP_INSTANCE_UID);
                // Same rule as for the class UID: an absent affected instance UID passes, and a
                // differing one rejects the response.
                if (affectedSopInstanceUid != null && false == requestedSopInstanceUid.Equals(affectedSopInstanceUid))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID: " + affectedSopInstanceUid +
                                               " expected: " + requestedSopInstanceUid);
                    return false;
                }

                var hasValue = false;
                // The message ID is read back from the stored request rather than from the static
                // counter, which another instance may have advanced since this request was sent.
                ushort commandMessageID = DAIUtil.GetUInt16Value(requestCommand, DICOMDictionary.DICOM_MESSAGE_ID,
                                                                 ref hasValue);
                if (false == hasValue)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Transmitted DICOM_N_SET_RQ holds no DICOM_MESSAGE_ID.");
                    return false;
                }

                var hasMessageIdBeingRespondedTo = false;
                ushort responseMessageIDBeingRespondedTo = DAIUtil.GetUInt16Value(responseCommand,
                                                                                  DICOMDictionary.
                                                                                      DICOM_MESSAGE_ID_BEING_RESPONDED_TO,
                                                                                  ref hasMessageIdBeingRespondedTo);
                if (false == hasMessageIdBeingRespondedTo)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO.");
                    return false;
                }

                // With message ID 5 in the request, a response answering 4 is rejected even when
                // every other field matches.
                if (commandMessageID != responseMessageIDBeingRespondedTo)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds  invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO: [0x" +
                                               responseMessageIDBeingRespondedTo + "] expected: [0x" +
                                               commandMessageID + "]");
                    return false;
                }

                var hasDataSetType = false;
                // The value itself is discarded; only its presence is required. The earlier read
                // already used CommandHasDataSet to decide whether a data set followed.
                DAIUtil.GetUInt16Value(responseCommand, DICOMDictionary.DICOM_COMMANDGROUP_DATA_SET_TYPE, ref hasDataSetType);
                if (false == hasDataSetType)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity +
                                               " holds no Value for DICOM_COMMANDGROUP_DATA_SET_TYPE.");
                    return false;
                }

                var hasStatus = false;
                // Only presence is checked here; the status value is evaluated below and through
                // ResponseStatus.
                DAIUtil.GetUInt16Value(responseCommand, DICOMDictionary.DICOM_STATUS, ref hasStatus);
                if (false == hasStatus)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse,
                                               "Received DICOM_N_SET_RSP from: " +
                                               callingApplicationEntityTitle + " to: " +
                                               callingApplicationEntity + " has no status.");
                    return false;
                }

                try
                {
                    // A non-success status is reported but does not make the response invalid. Any
                    // exception from reporting is swallowed, so a well-formed failure response
                    // still returns true.
                    if (!DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
                    {
                        DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, true, true, false);
                    }
                }
                catch (Exception)
                {
                }
                // True means the response is well formed and matches the request, not that the
                // N-SET succeeded; callers must check ResponseStatus for that.
                return true;
            }
        }
    }
}
