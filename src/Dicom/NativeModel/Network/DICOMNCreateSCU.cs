/*
 * Sends a DICOM N-CREATE request over a connection and reads and checks the matching response.
 * Create writes a command built by CreateNCreateCommand, followed by the caller's data object. It
 * then reads the response command, and a data set if the command announces one, either as a pair
 * matched by command type on a multiplexed connection or in sequence on a plain one.
 * ValidNCreateResponse compares the response against the stored request; on failure all per-call
 * state is cleared and an IOException is thrown. Results stay in fields that ResponseStatus and
 * ResponseData expose until the next call.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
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
    /// <summary>
    /// DICOMNCreateSCU class.
    /// </summary>
    public class DICOMNCreateSCU : IDICOMController, IDICOMNCreateSCU
    {
        #region Private data members

        private IDICOMConnection connection;
        private IDataDictionary dictionary;
        private IDataObject iod;

        private DICOMNServiceDataObject requestCommand;
        private DICOMNServiceDataObject responseCommand;
        private DICOMNServiceDataObject responseData;
        /// <summary>
        /// Shared by every instance and incremented without a lock. Only its low 16 bits become the
        /// message ID, so a value of 65537 is sent as ID 1.
        /// </summary>
        private static int sequenceNr;

        #endregion Private data members

        #region Public Members

        /// <summary>
        /// The connection to read the response from.
        /// </summary>
        public IDICOMConnection Connection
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
        /// The DICOMDataDictionary associated with this instance.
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
        ///Perform the DICOM N-Create-operation
        /// </summary>
        /// <param name="dataObject">The instance to N-Create</param>
        public virtual void Create(IDataObject dataObject)
        {
            // Only the connection is checked here. The dictionary is passed to Init unchecked
            // wherever a new object is built.
            if (connection == null)
            {
                throw new IOException("There is no connection to write the dataobject to.");
            }
            // Kept in a field because SendNCreate and CreateNCreateCommand read the data object
            // from here rather than from a parameter.
            iod = dataObject;
            // Three timestamps split the logged duration into the write phase and the
            // wait-for-response phase.
            DateTime starttime = DateTime.UtcNow;
            SendNCreate();
            DateTime afterWrite = DateTime.UtcNow;
            ReceiveResponseNCreate();
            DateTime stoptime = DateTime.UtcNow;
            DICOMNServiceUtil.LogTiming("N-Create", starttime, afterWrite, stoptime);

            // By this point the cast has already succeeded in CreateNCreateCommand. Any failure
            // reading or setting the UID is only logged, so Create still returns normally once a
            // valid response has arrived.
            try
            {
                string resultSOPInstanceUID = DAIUtil.GetStringValue(responseCommand, (uint)DicomTagID.AFFECTED_SOP_INSTANCE_UID);
                // Copies back the instance UID chosen by the peer only when the response carries
                // one. A caller that sent no UID learns the assigned one this way.
                if (resultSOPInstanceUID != null)
                {
                    ((IDICOMNServiceDataObject)dataObject).SOPInstanceUID = resultSOPInstanceUID;
                }
            }
            catch (System.Exception ex)
            {
                Log.LogStackTrace(LogEvent.Internal, ex);
            }
        }

        /// <summary>
        /// Returns the received Iod.
        /// </summary>
        public virtual IDataObject ResponseData
        {
            // Null before the first Create and after a rejected response. After a valid response
            // with no data set, it is an initialised but empty object.
            get
            {
                return responseData;
            }
        }

        /// <summary>
        /// Returns the received Status code.
        /// </summary>
        public virtual UInt16 ResponseStatus
        {
            get
            {
                // Stays 0 when no response command is held, that is, before any Create or after
                // Reset.
                UInt16 status = 0;

                Boolean exists = false;
                if (responseCommand != null)
                {
                    status = DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTagID.STATUS, ref exists);
                    if (!exists)
                    {
                        // A response without a status element is reported as
                        // INVALID_DICOM_RESPONSE rather than as 0.
                        status = DICOMNServiceUtil.INVALID_DICOM_RESPONSE;
                    }
                }
                return status;
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Called only when a response fails validation, so ResponseStatus then returns 0 and
        /// ResponseData returns null. Connection and dictionary are kept.
        /// </summary>
        private void Reset()
        {
            requestCommand = null;
            iod = null;
            responseCommand = null;
            responseData = null;
        }

        private void SendNCreate()
        {
            // Building the command increments the shared message counter, so each send consumes a
            // new message ID.
            requestCommand = CreateNCreateCommand();
            // The connection must implement IDataObjectOutput; otherwise the cast throws
            // InvalidCastException.
            IDataObjectOutput output = (IDataObjectOutput)connection;
            // Holds the connection's monitor across both writes. Another thread locking the same
            // connection cannot slip its own message between this command and its data set.
            lock (connection)
            {
                output.WriteDataObject(requestCommand);
                output.WriteDataObject(iod);
            }
        }

        private void ReceiveResponseNCreate()
        {
            // Fresh objects on every call, so fields left over from an earlier response cannot mix
            // into this one.
            responseCommand = new DICOMNServiceDataObject();
            responseCommand.Init(null, dictionary);
            responseData = new DICOMNServiceDataObject();
            responseData.Init(null, dictionary);

            // A multiplexed connection is asked for the next command/data pair of type
            // N-CREATE-RSP. Other connections simply return the next objects in arrival order.
            if (connection is IDICOMMultiplexedNetworkConnection)
            {
                IDICOMMultiplexedNetworkConnection multiplexedConnection = (IDICOMMultiplexedNetworkConnection)connection;
                multiplexedConnection.ReadCommandDataPairWithType((UInt16)DICOMCommandField.DICOM_N_CREATE_RSP, responseCommand, responseData);
            }
            else
            {
                IDataObjectInput input = (IDataObjectInput)connection;
                input.ReadDataObject(responseCommand);
                // The data set is read only when the command says one follows; otherwise
                // responseData stays empty.
                if (DICOMNServiceUtil.CommandHasDataSet(responseCommand))
                {
                    input.ReadDataObject(responseData);
                }
            }
            // Checked before Create copies any UID, so a rejected response changes nothing on the
            // caller's object.
            if (!ValidNCreateResponse)
            {
                Reset();
                throw new IOException("Illegal n-create response.");
            }
        }

        private DICOMNServiceDataObject CreateNCreateCommand()
        {
            DICOMNServiceDataObject result = null;

            result = new DICOMNServiceDataObject();
            result.Init(null, dictionary);

            // The data object must implement IDICOMNServiceDataObject; otherwise this cast throws
            // before anything is sent.
            string affectedSOPClassUID = ((IDICOMNServiceDataObject)iod).SOPClassUID;

            result.SetString((uint)DicomTagID.AFFECTED_SOP_CLASS_UID, 15, 21, affectedSOPClassUID);
            ((IDataObjectWriteAccess)result).SetUInt16((uint)DicomTagID.COMMAND_FIELD, 3, -1, (UInt16)DICOMCommandField.DICOM_N_CREATE_RQ);
            
            // Incremented before use, so the first message ID sent by the process is 1. The data
            // set type is always marked present because SendNCreate always writes the data object
            // after this command.
            sequenceNr++;
            ((IDataObjectWriteAccess)result).SetUInt16((uint)DicomTagID.MESSAGE_ID, 3, -1, (ushort)sequenceNr);

            ((IDataObjectWriteAccess)result).SetUInt16((uint)DicomTagID.COMMANDGROUP_DATA_SET_TYPE, 3, -1, (UInt16)DICOMCommandDataSetType.DICOM_COMMAND_DATA_SET_PRESENT);

            // The variable is reused for the instance UID. The UID is optional: when it is null
            // the element is omitted and the peer's reply supplies it.
            affectedSOPClassUID = ((IDICOMNServiceDataObject)iod).SOPInstanceUID;
            if (affectedSOPClassUID != null)
            {
                result.SetString((uint)DicomTagID.AFFECTED_SOP_INSTANCE_UID, 15, 21, affectedSOPClassUID);
            }

            return result;
        }


        /// <summary>
        /// Logs and returns false at the first failed check. Returns true once all structural
        /// checks pass, even when the status is not a success class; such a status is only
        /// reported.
        /// </summary>
        private Boolean ValidNCreateResponse
        {
            get
            {
                // The response comes from the peer that was called, so the called AE title is
                // logged as the sender and the calling AE title as the receiver.
                IDICOMAssociateDescriptor associate = ((IDICOMAssociate)connection).AssociateDescriptor;
                String callingAET = associate.CalledAETitle;
                String calledAET = associate.CallingAETitle;

                Boolean exists = false;
                UInt16 commandField = DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTagID.COMMAND_FIELD, ref exists);
                if (!exists)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds no value for DICOM_COMMAND_FIELD.");
                    return false;
                }
                if (commandField != (UInt16)DICOMCommandField.DICOM_N_CREATE_RSP)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_COMMAND_FIELD: [0x" + commandField.ToString("X4") + "]");
                    return false;
                }

                // Fails when the sent data object had no SOP class UID, because nothing can then
                // be compared.
                String expectedSOPClass = DAIUtil.GetStringValue(requestCommand, (uint)DicomTagID.AFFECTED_SOP_CLASS_UID);
                if (expectedSOPClass == null)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_CREATE_RQ command  holds no DICOM_AFFECTED_SOP_CLASS_UID");
                    return false;
                }
                String receivedSOPClass = DAIUtil.GetStringValue(responseCommand, (uint)DicomTagID.AFFECTED_SOP_CLASS_UID);
                // The response's SOP class is optional; a mismatch is rejected only when the
                // response carries one.
                if (receivedSOPClass != null)
                {
                    if (!(expectedSOPClass.Equals(receivedSOPClass)))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_AFFECTED_SOP_CLASS_UID: " + receivedSOPClass + " expected: " + expectedSOPClass);
                        return false;
                    }
                }

                String requestSOPInstance  = DAIUtil.GetStringValue(requestCommand, (uint)DicomTagID.AFFECTED_SOP_INSTANCE_UID);
                String responseSOPInstance = DAIUtil.GetStringValue(responseCommand, (uint)DicomTagID.AFFECTED_SOP_INSTANCE_UID);
                // Compared only when both sides hold a UID. If the request had none, any returned
                // UID is accepted and later copied to the caller's object.
                if (requestSOPInstance != null && responseSOPInstance != null)
                {
                    if (!(requestSOPInstance.Equals(responseSOPInstance)))
                    {
                        Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID");
                        return false;
                    }
                }

                exists = false;
                UInt16 expectedMessageID = DAIUtil.GetUInt16Value(requestCommand, (uint)DicomTagID.MESSAGE_ID, ref exists);
                if (!exists)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_CREATE_RQ  holds no DICOM_MESSAGE_ID.");
                    return false;
                }
                exists = false;
                // For example, a request sent with message ID 5 and answered with 6 is rejected
                // with a log of [0x0006] expected [0x0005].
                UInt16 respondedMessageID = DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTagID.MESSAGE_ID_BEING_RESPONDED_TO, ref exists);

                if (!exists)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO.");
                    return false;
                }
                if (expectedMessageID != respondedMessageID)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO: [0x" + respondedMessageID.ToString("X4") + "] expected: [0x" + expectedMessageID.ToString("X4") + "]");
                    return false;
                }

                exists = false;
                // Only the presence of this element is checked; its value was already used when
                // deciding whether to read a data set.
                DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTagID.COMMANDGROUP_DATA_SET_TYPE, ref exists);
                if (!exists)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " holds no Value for DICOM_COMMANDGROUP_DATA_SET_TYPE.");
                    return false;
                }
                exists = false;
                DAIUtil.GetUInt16Value(responseCommand, (uint)DicomTagID.STATUS, ref exists);
                if (!exists)
                {
                    Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_CREATE_RSP from: " + callingAET + " to: " + calledAET + " has no status.");
                    return false;
                }
                // Exceptions while classifying or reporting the status are discarded, so status
                // handling never changes the validity result.
                try
                {
                    if (!DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
                    {
                        DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, true, true, false);
                    }
                }
                catch (System.Exception)
                {
                }
                return true;
            }
        }

        #endregion Private members
    }
}
