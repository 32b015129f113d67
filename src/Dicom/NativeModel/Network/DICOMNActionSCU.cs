/*
 * Sends a DICOM N-ACTION request over a connection, then reads and checks the response. Action
 * keeps the data object, writes a request command built from it followed by the object itself, and
 * reads a response command plus an optional data set. The response is checked against the stored
 * request command; if the check fails, state is cleared and an IOException is thrown. Connection
 * and Dictionary must be set before Action is called, and ResponseStatus reads the status of the
 * last kept response. Message IDs come from one static counter shared by every instance.
 */
#region Using Directives

using System;
using System.IO;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;

#endregion Using Directives

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    public class DICOMNActionSCU : IDICOMController, IDICOMNActionSCU
    {
        #region Private Fields
        /// <summary>
        /// Command tags passed as raw uint values, beside the DicomTag enum values used elsewhere
        /// in this class.
        /// </summary>
        private const uint MessageIDTag = 0x0110;
        private const uint MessageIDBeingRespondedToTag = 0x0120;
        private const uint ActionTypeIDTag = 0x1008;

        /// <summary>
        /// Value-type and VR code pairs passed unchanged with every SetString call for UIDs and
        /// every SetUInt16 call below.
        /// </summary>
        private const int UIDValueType = 15;
        private const int UIDVRCode = 21;
        private const int UInt16ValueType = 3;
        private const int UInt16VRCode = 24;

        /// <summary>
        /// Written as the command data set type: the first when the data object has attributes, the
        /// second when it has none.
        /// </summary>
        private const ushort DataSetPresent = 0x0102;
        private const ushort NoDataSetPresent = 0x0101;

        /// <summary>
        /// Besides IDICOMConnection, this object is cast to IDataObjectOutput, IDICOMAssociate and,
        /// unless it is multiplexed, IDataObjectInput. A connection lacking one of these fails with
        /// InvalidCastException.
        /// </summary>
        private IDICOMConnection connection;
        private IDataDictionary dictionary;

        /// <summary>
        /// Set by Action and read by SendNAction and CreateNActionCommand. It must also implement
        /// IDICOMNServiceDataObject for the UID casts.
        /// </summary>
        private IDataObject iod;

        /// <summary>
        /// The request command is kept after sending so that the validation can compare its UIDs
        /// and message ID with the response.
        /// </summary>
        private DICOMNServiceDataObject requestCommand;
        private DICOMNServiceDataObject responseCommand;
        private DICOMNServiceDataObject responseData;

        private int actionTypeID;
        /// <summary>
        /// Static, so every instance draws from it. The ushort cast keeps only the low 16 bits, so
        /// after 65535 the next message ID written is 0.
        /// </summary>
        private static int sequenceNr;
        #endregion Private Fields
        #region Public Properties
        /// <summary>
        /// Replacing the connection between Action calls is allowed. Each call only uses whatever
        /// is set at that moment.
        /// </summary>
        public virtual IDICOMConnection Connection
        {
            get
            {
                return connection;
            }
            set
            {
                connection = value;
            }
        }

        /// <summary>
        /// Passed to Init of every command and data object created here, for both requests and
        /// responses.
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            get
            {
                return dictionary;
            }
            set
            {
                dictionary = value;
            }
        }

        /// <summary>
        /// Written into the request as a ushort, so only the low 16 bits are sent. For example,
        /// 65537 is sent as 1.
        /// </summary>
        public virtual int ActionTypeID
        {
            get
            {
                return actionTypeID;
            }
            set
            {
                actionTypeID = value;
            }
        }
        #endregion Public Properties
        #region IDICOMController Members
        /// <summary>
        /// Only the connection is checked up front. Send must come before receive because the
        /// validation reads requestCommand, which SendNAction stores. The first interval covers the
        /// write, and the second covers the read and the validation. If either step throws, no
        /// timing is logged.
        /// </summary>
        public void Action(IDataObject dataObject)
        {
            if (connection == null)
            {
                throw (new IOException("There is no connection to write the dataobject to."));
            }
            iod = dataObject;

            DateTime tStart = DateTime.UtcNow;
            SendNAction();
            DateTime tRequest = DateTime.UtcNow;
            ReceiveResponseNAction();
            DateTime tResponse = DateTime.UtcNow;

            DICOMNServiceUtil.LogTiming("N-Action", tStart, tRequest, tResponse);
        }

        /// <summary>
        /// Returns 0 when no response has been kept, including after a failed validation has reset
        /// the state. Returns 0x0120 when a response exists but lacks a status element.
        /// </summary>
        public ushort ResponseStatus
        {
            get
            {
                ushort status = 0;

                bool found = false;

                if (responseCommand != null)
                {
                    status = DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTag.DICOM_STATUS, ref found);
                    if (!found)
                    {
                        status = 0x0120;
                    }
                }

                return status;
            }
        }

        #endregion IDICOMController Members

        /// <summary>
        /// Nulls every per-call object, so ResponseStatus falls back to 0 after a rejected
        /// response.
        /// </summary>
        private void Reset()
        {
            requestCommand = null;
            iod = null;
            responseCommand = null;
            responseData = null;
        }

        /// <summary>
        /// Locking the connection keeps the command and the data object back to back on the wire
        /// against other writers that lock the same object. The data object is written even when it
        /// has no attributes.
        /// </summary>
        private void SendNAction()
        {
            requestCommand = CreateNActionCommand();

            IDataObjectOutput dataObjectOutput = (IDataObjectOutput)connection;
            lock (connection)
            {
                dataObjectOutput.WriteDataObject(requestCommand);
                dataObjectOutput.WriteDataObject(iod);
            }
        }

        /// <summary>
        /// Fresh objects for each call, so no elements from an earlier response remain.
        /// </summary>
        private void ReceiveResponseNAction()
        {
            //Create the DataObjects
            responseCommand = new DICOMNServiceDataObject();
            responseCommand.Init((string)null, dictionary);

            responseData = new DICOMNServiceDataObject();
            responseData.Init((string)null, dictionary);

            // A multiplexed connection returns the pair matching the N-ACTION response command
            // field, so both objects are filled by one call.
            if (connection is IDICOMMultiplexedNetworkConnection)
            {
                IDICOMMultiplexedNetworkConnection multiplexedNetworkConnection = (IDICOMMultiplexedNetworkConnection)connection;
                multiplexedNetworkConnection.ReadCommandDataPairWithType((ushort)DicomCommandField.DICOM_N_ACTION_RESPONSE_COMMAND_FIELD, responseCommand, responseData);
            }
            else
            {
                IDataObjectInput dataObjectInput = (IDataObjectInput)connection;
                //Read the response
                dataObjectInput.ReadDataObject(responseCommand);

                // On a plain connection, a second read happens only when the response command
                // announces a data set. Otherwise responseData stays empty.
                if (DICOMNServiceUtil.CommandHasDataSet(responseCommand))
                {
                    dataObjectInput.ReadDataObject(responseData);
                }
            }

            //Check the response
            if (!IsValidNActionResponse)
            {
                // State is cleared before throwing, so the caller sees ResponseStatus 0 rather
                // than the status of the rejected response.
                this.Reset();
                throw (new IOException("Illegal n-action response."));
            }
        }

        #region Create Filler
        /// <summary>
        /// Builds the request in this order: SOP class UID, command field, message ID, data set
        /// type, optional instance UID and action type. It reads the SOP class and instance UIDs
        /// from iod.
        /// </summary>
        private DICOMNServiceDataObject CreateNActionCommand()
        {
            DICOMNServiceDataObject command = null;

            //Create the command
            command = new DICOMNServiceDataObject();
            command.Init((string)null, dictionary);

            //Set the SOP class UID
            string sopClassUID = ((IDICOMNServiceDataObject)iod).SOPClassUID;
            command.SetString((uint)DicomTag.DICOM_REQUESTED_SOP_CLASS_UID, UIDValueType, UIDVRCode, new string[] { sopClassUID });

            //Command field
            ushort commandField = (ushort)DicomCommandField.DICOM_N_ACTION_REQUEST_COMMAND_FIELD;
            command.SetUInt16((uint)DicomTag.DICOM_COMMAND_FIELD, UInt16ValueType, UInt16VRCode, new ushort[] { commandField });

            //Message ID
            sequenceNr++;
            // Increments the shared counter before use, so the first request of the process
            // carries message ID 1.
            commandField = (ushort)sequenceNr;
            command.SetUInt16(MessageIDTag, UInt16ValueType, UInt16VRCode, new ushort[] { commandField });

            //Command data set type
            if (iod.NumberOfAttributes > 0)
            {
                // The data set type follows the attribute count of iod. It matches the data object
                // that SendNAction writes after this command.
                commandField = DataSetPresent;
            }
            else
            {
                commandField = NoDataSetPresent;
            }
            command.SetUInt16((uint)DicomTag.DICOM_COMMANDGROUP_DATA_SET_TYPE, UInt16ValueType, UInt16VRCode, new ushort[] { commandField });

            // Add the requested SOP instance UID
            string requestedSOPInstanceUID = ((IDICOMNServiceDataObject)iod).SOPInstanceUID;
            // Only added when present. IsValidNActionResponse rejects any exchange whose request
            // lacks this UID.
            if (requestedSOPInstanceUID != null)
            {
                command.SetString((uint)DicomTag.DICOM_REQUESTED_SOP_INSTANCE_UID,
                    UIDValueType, UIDVRCode,
                    new string[] { requestedSOPInstanceUID });
            }

            //Add the ActionTypeID
            commandField = (ushort)actionTypeID;
            // The action type is written last, from the property value at the time the command is
            // built.
            command.SetUInt16(ActionTypeIDTag, UInt16ValueType, UInt16VRCode, new ushort[] { commandField });

            //Return the command
            return command;
        }
        #endregion

        #region Validate incoming response
        /// <summary>
        /// The checks run in order, and the first failure logs a non-recoverable error and returns
        /// false. The order is: command field, SOP class UID, SOP instance UID, message ID, data
        /// set type, then status. A response whose status is not a success still returns true.
        /// </summary>
        private bool IsValidNActionResponse
        {
            get
            {
                //Get the AE titles
                IDICOMAssociateDescriptor associateDescriptor = ((IDICOMAssociate)connection).AssociateDescriptor;
                // The AE titles from the association are used only in the log text.
                string calledAETitle = associateDescriptor.CalledAETitle;
                string callingAETitle = associateDescriptor.CallingAETitle;

                //Check the response
                bool found = false;

                //Get the command field (i.e. response type)
                ushort commandField = DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTag.DICOM_COMMAND_FIELD, ref found);
                // Without a command field the response type cannot be confirmed, so the response
                // is rejected at once.
                if (!found)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds no DICOM_COMMAND_FIELD.");
                    return false;
                }

                //Check the response
                if (commandField != (ushort)DicomCommandField.DICOM_N_ACTION_RESPONSE_COMMAND_FIELD)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds invalid DICOM_COMMAND_FIELD: [0x" + commandField + "]");
                    return false;
                }

                //Retrieve SOP class UID
                string sopClassUIDRequested = DAIUtil.GetStringValue(requestCommand, (uint)DicomTag.DICOM_REQUESTED_SOP_CLASS_UID);
                // The request is checked too: a missing SOP class UID there rejects the exchange
                // before the response is consulted.
                if (sopClassUIDRequested == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_CLASS_UID");
                    return false;
                }

                string sopClassUIDResponse = DAIUtil.GetStringValue(responseCommand, (uint)DicomTag.DICOM_AFFECTED_SOP_CLASS_UID);
                // The response may omit the affected SOP class UID. Only a present value that
                // differs from the requested one fails.
                if (sopClassUIDResponse != null && !(sopClassUIDRequested.Equals(sopClassUIDResponse)))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds invalid DICOM_AFFECTED_SOP_CLASS_UID: " + sopClassUIDResponse + " expected: " + sopClassUIDRequested);
                    return false;
                }

                //Retrieve SOP instance UID
                string sopInstanceUIDRequested = DAIUtil.GetStringValue(requestCommand, (uint)DicomTag.DICOM_REQUESTED_SOP_INSTANCE_UID);
                // Unlike the class UID, a request without an instance UID is rejected. This
                // happens when iod supplied none.
                if (sopInstanceUIDRequested == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_INSTANCE_UID");
                    return false;
                }

                string sopInstanceUIDResponse = DAIUtil.GetStringValue(responseCommand,(uint) DicomTag.DICOM_AFFECTED_SOP_INSTANCE_UID);
                // The same optional rule applies here: an absent affected instance UID passes, and
                // a different one fails.
                if (sopInstanceUIDResponse != null && !(sopInstanceUIDRequested.Equals(sopInstanceUIDResponse)))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID: " + sopInstanceUIDResponse + " expected: " + sopInstanceUIDRequested);
                    return false;
                }

                //Check message ID fields
                bool foundMessageIDCommand = false;
                bool foundMessageIDResponseCommand = false;

                ushort messageIDCommand = DAIUtil.GetUInt16Value(requestCommand, MessageIDTag,
                    ref foundMessageIDCommand);

                ushort messageIDResponseCommand = DAIUtil.GetUInt16Value(responseCommand, MessageIDBeingRespondedToTag,
                    ref foundMessageIDResponseCommand);
                // Both IDs must be present. For example, request ID 7 with a responded-to ID of 7
                // passes, while 8 fails at the next check.
                if (!(foundMessageIDCommand) || !(foundMessageIDResponseCommand))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO and no DICOM_MESSAGE_ID.");
                    return false;
                }
                if (messageIDCommand != messageIDResponseCommand)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO: [0x" + messageIDResponseCommand + "] expected: [0x" + messageIDCommand + "]");
                    return false;
                }

                //DICOM_COMMANDGROUP_DATA_SET_TYPE
                //Retrieve the dataset type
                bool foundDataSetType = false;

                // Only the presence of the data set type is required. Its value is not checked
                // here, since the receive step has already used it.
                DAIUtil.GetUInt16Value(responseCommand,(uint) DicomTag.DICOM_COMMANDGROUP_DATA_SET_TYPE,
                    ref foundDataSetType);
                if (!foundDataSetType)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " holds no DICOM_COMMANDGROUP_DATA_SET_TYPE.");
                    return false;
                }

                //DICOM_STATUS
                bool foundStatus = false;

                // The status must exist, which is why a kept response always gives ResponseStatus
                // a real status value.
                DAIUtil.GetUInt16Value(responseCommand,(uint) DicomTag.DICOM_STATUS,
                    ref foundStatus);
                if (!foundStatus)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_ACTION_RSP from: " + calledAETitle + " to: " + callingAETitle + " has no status.");
                    return false;
                }

                // A non-success status is reported through DICOMStatusHandling but does not fail
                // validation. Exceptions raised while reporting are swallowed, so the response is
                // still accepted.
                try
                {
                    if (!(DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand)))
                    {
                        DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, true, true, false);
                    }
                }
                catch (Exception)
                {
                    //Errors while reporting the response status are ignored
                }

                // OK
                return true;
            }
        }

        #endregion
    }
}
