/*
 * Sends a DICOM N-DELETE request for one stored object over a connection and checks the reply
 * before returning. Delete keeps the object in a field, SendNDelete builds the request from its
 * SOP Class and Instance UIDs and writes it, then ReceiveResponseNDelete reads the response and
 * runs ValidNDeleteResponse, which compares response fields against the kept request. The request,
 * response and object live in instance fields between these steps, so the steps must run in this
 * order. Reset clears them once validation ends. The message counter is static and so is shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Supports instance N-DELETE service on behalf of an SCU.
    /// </summary>
    public class DICOMNDeleteSCU : IDICOMController, IDICOMNDeleteSCU
    {
        /// <summary>
        /// connection is IDICOMConnection executing service.
        /// </summary>
        private IDICOMConnection connection;
        /// <summary>
        /// Attributes describing data content of data set.
        /// </summary>
        private IDataDictionary dictionary;
        /// <summary>
        /// IOD data set to be N-DELETEd.
        /// </summary>
        private IDataObject iod;
        /// <summary>
        /// N-DELETE_RQ request command.
        /// </summary>
        private DICOMNServiceDataObject requestCommand;
        /// <summary>
        /// N-DELETE_RSP response command.
        /// </summary>
        private DICOMNServiceDataObject responseCommand;
        /// <summary>
        /// Provide unique sequence number for each message request.
        /// </summary>
        private static int sequenceNr = 0;

        /// <summary>
        /// Source of data.
        /// </summary>
        public virtual IDICOMConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        /// <summary>
        /// Attributes describing data content of data set.
        /// </summary>
        public virtual IDataDictionary Dictionary
        {
            // Both CreateNDeleteCommand and ReceiveResponseNDelete pass this dictionary to Init on
            // every command object they create, so it should be set before Delete is called.
            get { return dictionary; }
            set { dictionary = value; }
        }

        /// <summary>
        /// Deletes the already stored object instance which must have SOP Class UID and SOP Instance UID values defined.
        /// </summary>
        /// <param name="dataObject">Source of data.</param>
        public virtual void Delete(IDataObject dataObject)
        {
            // Only the connection is checked here; the dictionary and dataObject are used as
            // given.
            if (connection == null)
            {
                throw new System.IO.IOException("There is no connection to write the dataobject to.");
            }
            // Kept in a field so CreateNDeleteCommand can read its UIDs. The object must implement
            // IDICOMNServiceDataObject, or the cast there throws InvalidCastException.
            iod = dataObject;

            // The three timestamps split the time into a send phase and a receive phase for the
            // log. If either phase throws, no timing is logged.
            DateTime sendNeStart = DateTime.UtcNow;
            SendNDelete();
            DateTime sendNeEnd = DateTime.UtcNow;
            // Must follow SendNDelete, because validating the response reads the requestCommand
            // field that SendNDelete sets.
            ReceiveResponseNDelete();
            DateTime readNrEnd = DateTime.UtcNow;
            DICOMNServiceUtil.LogTiming("N-Delete", sendNeStart, sendNeEnd, readNrEnd);
        }

        /// <summary>
        /// Clears the request, response and data set of the current operation.
        /// </summary>
        private void Reset()
        {
            requestCommand = null;
            iod = null;
            responseCommand = null;
        }


        /// <summary>
        /// Send the N-DELETE command to the connection.
        /// </summary>
        private void SendNDelete()
        {
            // Stored in the field rather than kept local, because ValidNDeleteResponse later
            // compares the response against this request.
            requestCommand = CreateNDeleteCommand();
            // The connection must also implement IDataObjectOutput; otherwise this cast throws
            // InvalidCastException.
            IDataObjectOutput dataout = (IDataObjectOutput)connection;
            dataout.WriteDataObject((IDataObject)requestCommand);
        }


        /// <summary>
        /// Receives and validates the N-DELETE response.
        /// </summary>
        private void ReceiveResponseNDelete()
        {
            // A fresh response object is created for every call, so no values from an earlier
            // response can leak into this validation.
            responseCommand = new DICOMNServiceDataObject();
            responseCommand.Init(null, dictionary);
            // A multiplexed connection reads a command/data pair selected by the N_DELETE_RSP
            // command type. Any other connection must implement IDataObjectInput and reads the
            // next data object as is.
            if (connection is IDICOMMultiplexedNetworkConnection)
            {
                IDICOMMultiplexedNetworkConnection multi = (IDICOMMultiplexedNetworkConnection)connection;
                multi.ReadCommandDataPairWithType((ushort)(DICOMCommandField.N_DELETE_RSP), responseCommand, null);
            }
            else
            {
                IDataObjectInput datain = (IDataObjectInput)connection;
                datain.ReadDataObject(responseCommand);
            }

            // Validation must run before Reset, because it reads both requestCommand and
            // responseCommand. Reset runs on both the failing and the passing path, so the fields
            // are cleared before returning or throwing.
            if (!ValidNDeleteResponse)
            {
                Reset();
                throw new System.IO.IOException("Illegal NDelete response.");
            }
            Reset();
        }


        /// <summary>
        /// Creates an N-Delete data object for request with sop class uid, sop instance uid and message id.
        /// </summary>
        /// <returns>DataObject N_DELETE_RQ.</returns>
        private DICOMNServiceDataObject CreateNDeleteCommand()
        {
            // This local shadows the field of the same name; the field is assigned from the return
            // value in SendNDelete.
            DICOMNServiceDataObject requestCommand = null;

            requestCommand = new DICOMNServiceDataObject();
            requestCommand.Init(null, dictionary);
            string SOPClassUID = ((IDICOMNServiceDataObject)iod).SOPClassUID;

            requestCommand.SetString((uint)DICOMElementTag.DICOM_REQUESTED_SOP_CLASS_UID, DICOMElementVR.UI, 21, SOPClassUID);
            requestCommand.SetUInt16((uint)DICOMElementTag.DICOM_COMMAND_FIELD, (uint)DICOMElementVR.US, -1, (ushort)DICOMCommandField.N_DELETE_RQ);
            // Incremented before use, so the first message ID is 1. The int keeps growing, but the
            // ushort cast wraps: a counter of 65536 is sent as 0, 65537 as 1.
            sequenceNr++;
            requestCommand.SetUInt16((uint)DICOMElementTag.DICOM_MESSAGE_ID, (uint)DICOMElementVR.US, -1, (ushort)sequenceNr);
            // Marks the request as carrying no data set; only the command is written to the
            // connection.
            requestCommand.SetUInt16((uint)DICOMElementTag.DICOM_COMMAND_DATA_SET_TYPE, (uint)DICOMElementVR.US, -1, (ushort)DICOMTransferCommandType.NoDataSet);

            // The variable is reused for the instance UID. If the object has none, the element is
            // left out. ValidNDeleteResponse then finds no requested instance UID and returns
            // false, so Delete throws even though the request was already sent.
            SOPClassUID = ((IDICOMNServiceDataObject)iod).SOPInstanceUID;
            if (SOPClassUID != null)
            {
                requestCommand.SetString((uint)DICOMElementTag.DICOM_REQUESTED_SOP_INSTANCE_UID, DICOMElementVR.UI, 21, SOPClassUID);
            }

            return requestCommand;
        }

        /// <summary>
        /// Validates N-DELETE response against N-DELETE request.
        /// </summary>
        /// <returns>boolean - true if valid false otherwise.</returns>
        private bool ValidNDeleteResponse
        {
            get
            {
                // The connection must implement IDICOMAssociate. The AE titles read here are used
                // only in log messages.
                IDICOMAssociateDescriptor assDesc = ((IDICOMAssociate)connection).AssociateDescriptor;
                string serverAETitle = assDesc.CalledAETitle;
                string ownAETitle = assDesc.CallingAETitle;
                bool found = false;

                ushort val = DAIUtil.GetUInt16Value(responseCommand, (uint)DICOMElementTag.DICOM_COMMAND_FIELD, ref found);
                if (!found)
                {
                    // The first two checks log only when the dicomResponse event is on. The later
                    // checks log as non-recoverable errors unconditionally.
                    if (LogEvent.dicomResponse.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds no DICOM_COMMAND_FIELD.");
                    }
                    return false;
                }

                if (val != (ushort)DICOMCommandField.N_DELETE_RSP)
                {
                    if (LogEvent.dicomResponse.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds invalid DICOM_COMMAND_FIELD: [0x" + val + "]");
                    }
                    return false;
                }

                // The expected UID is read back from the sent request rather than from the object,
                // so the comparison matches exactly what went on the wire.
                string requestedStr = DAIUtil.GetStringValue(requestCommand, (uint)DICOMElementTag.DICOM_REQUESTED_SOP_CLASS_UID);
                if (requestedStr == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_CLASS_UID");
                    return false;
                }
                string subjectStr = DAIUtil.GetStringValue(responseCommand, (uint)DICOMElementTag.DICOM_AFFECTED_SOP_CLASS_UID);
                // A response without an affected SOP Class UID passes this check. Only a present
                // value that differs from the requested one fails.
                if ((subjectStr != null) && (!requestedStr.Equals(subjectStr)))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds invalid DICOM_AFFECTED_SOP_CLASS_UID: " + subjectStr + " expected: " + requestedStr);
                    return false;
                }

                // This is null only when CreateNDeleteCommand skipped the element because the
                // object had no SOP Instance UID.
                requestedStr = DAIUtil.GetStringValue(requestCommand, (uint)DICOMElementTag.DICOM_REQUESTED_SOP_INSTANCE_UID);
                if (requestedStr == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_INSTANCE_UID");
                    return false;
                }

                subjectStr = DAIUtil.GetStringValue(responseCommand, (uint)DICOMElementTag.DICOM_AFFECTED_SOP_INSTANCE_UID);
                if ((subjectStr != null) && (!requestedStr.Equals(subjectStr)))
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle
                    + " to: " + ownAETitle
                    + " holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID: " + subjectStr
                    + " expected: " + requestedStr);
                    return false;
                }

                bool foundMsgId = false;
                bool foundSent = false;
                // The response must echo the request's message ID. For example, a request sent
                // with ID 7 passes only if the response's ID being responded to is also 7.
                ushort valMessageId = DAIUtil.GetUInt16Value(requestCommand, (uint)DICOMElementTag.DICOM_MESSAGE_ID, ref foundMsgId);
                ushort valBeingResponded = DAIUtil.GetUInt16Value(responseCommand, (uint)DICOMElementTag.DICOM_MESSAGE_ID_BEING_RESPONDED_TO, ref foundSent);
                if (!foundMsgId || !foundSent)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO and no DICOM_MESSAGE_ID.");
                    return false;
                }
                if (valBeingResponded != valMessageId)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO: [0x" + valBeingResponded + "] expected: [0x" + valMessageId + "]");
                    return false;
                }

                bool foundDataType = false;
                bool foundStatus = false;
                // An N-DELETE response must report that no data set follows; both a missing
                // element and any other value fail.
                ushort valDataType = DAIUtil.GetUInt16Value(responseCommand, (uint)DICOMElementTag.DICOM_COMMAND_DATA_SET_TYPE, ref foundDataType);
                if (!foundDataType)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds no DICOM_COMMANDGROUP_DATA_SET_TYPE.");
                    return false;
                }

                if (valDataType != (ushort)DICOMTransferCommandType.NoDataSet)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO.");
                    return false;
                }

                // The variable is reused here, and only the presence of a status element is
                // checked from it. Whether the status counts as success is decided by
                // DICOMStatusHandling from the response object itself.
                valDataType = DAIUtil.GetUInt16Value(responseCommand, (uint)DICOMElementTag.DICOM_STATUS, ref foundStatus);
                if (!foundStatus)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_DELETE_RSP from: " + serverAETitle + " to: " + ownAETitle + " has no status.");
                    return false;
                }
                if (!DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
                {
                    // A non-success status is reported through DicomReportStatus before returning
                    // false. ReceiveResponseNDelete then resets its state and throws IOException.
                    DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, true, true, false);
                    return false;
                }
                // Reaching this point means every check above passed: correct command field,
                // matching class and instance UIDs, matching message ID, no data set and a success
                // status.
                return true;
            }
        }
    }
}
