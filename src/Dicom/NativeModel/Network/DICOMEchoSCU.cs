/*
 * Checks whether a remote DICOM node answers, from the service user side, by sending a C-ECHO
 * request and checking the reply. VerifyUsability sends the request under a lock on the connection
 * and reads the reply into a new response object. It then validates the command field, the SOP
 * class UID, the message ID and the status class. Every failure is logged and mapped to a status
 * code and text for the caller instead of being thrown. The request object is built once and
 * reused, and only its message ID is renewed, from a counter shared by all instances.
 */
using System;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;


using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

// DICOM SCU native level protocol.

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    public class DICOMEchoSCU : DICOMNativeBase, IVerifyUsability
    {
        public DICOMEchoSCU()
        {
            callerLogEvent = LogEvent.dicomEchoSCU;
            Reset();
        }


        /// <summary>
        /// Check if a remote system is usable for DICOM by doing an echo.
        /// </summary>
        /// <page>DV47</page>
        /// <section>usability</section>
        /// <param name="statusCode">status</param>
        /// <param name="statusText">statusText</param>
        /// <returns>True if OK.</returns>
        public virtual bool VerifyUsability(out uint statusCode, out string statusText)
        {
            bool ret = false;
            // The outcome codes are 0 with "SUCCESS" on success, the exception's ErrorCode for a
            // FailException, 4096 for an IOException and 1 for any other exception. On failure,
            // statusText is the exception's message.
            statusCode = 1;

            try
            {
                // Send
                SendRequest();

                // Receive
                responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);

                ReadDataObject(responseCommand, RESPONSE_COMMAND);

                // Throws on any mismatch, so reaching the next line means the echo succeeded.
                IsValidEchoResponse();
                statusCode = 0;
                statusText = "SUCCESS";
                ret = true;
            }
            catch (FailException ex)
            {
                LogError(ex, "verifyUsability() failed", null);
                statusCode = (uint)ex.ErrorCode;
                statusText = ex.Message;
            }
            catch (System.IO.IOException ex)
            {
                LogError(ex, "verifyUsability() failed", null);
                statusCode = 4096;
                statusText = ex.Message;
            }
            catch (Exception ex)
            {
                LogError(ex, "verifyUsability() failed", null);
                statusCode = 1;
                statusText = ex.Message;
            }
            return ret;
        }

       #region SCU Work
        /// SECTION: SCU work

        private void SendRequest()
        {
            // The lock keeps this request from interleaving with another write on the same
            // connection.
            lock (connection)
            {
                CreateEchoCommand();

                // Send
                WriteDataObject(this.requestCommand, REQUEST_COMMAND);
            }
        }

        private void ReceiveRequest()
        {
        }

        /// <summary>
        /// Fill the command. 
        /// </summary>
        private void CreateEchoCommand()
        {
            // Reset leaves requestCommand in place, so the fixed fields are set only on the first
            // call and kept for later echoes.
            if (this.requestCommand == null)
            {
                this.requestCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
                IDataObjectWriteAccess dataObjectWrite = this.requestCommand;
                DataItemsFactoryUtil.SetIString(dataObjectWrite, (uint)DICOMKey.dicomAffectedSOPClassUID, DataDictionaryIDs.VerificationSOPClass);
                DataItemsFactoryUtil.SetIUInt16(dataObjectWrite, (uint)DICOMKey.dicomCommandField, DICOMCommand.C_ECHO_RQ.ToUInt16());
                DataItemsFactoryUtil.SetIUInt16(dataObjectWrite, (uint)DICOMKey.dicomCommandDataSetType, DICOMDataSetMessage.NO_DATASET_PRESENT.ToUInt16());
            }
            // Every echo increments this static counter, which all instances share. Only its low
            // 16 bits are sent: for example, 65535 becomes 65536 and goes out as message ID 0.
            DICOMNativeBase.sequenceNr++;
            DataItemsFactoryUtil.SetIUInt16(this.requestCommand, (uint)DICOMKey.dicomMessageID, (ushort)DICOMNativeBase.sequenceNr);
        }

        private void IsValidEchoResponse()
        {
            ushort cf = DAIUtil.GetUInt16Value(this.responseCommand, (uint)DICOMKey.dicomCommandField);
            if (cf != DICOMCommand.C_ECHO_RSP.ToUInt16())
            {
                ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", ": [0x" + cf + "]");
            }

            string uidRQ = DAIUtil.GetStringValue(requestCommand, (uint)DICOMKey.dicomAffectedSOPClassUID);
            // Without a SOP class UID in the request there is nothing to compare the reply
            // against.
            if (uidRQ == null)
            {
                ThrowIOException(null, "C-ECHO Request Holds no DICOM_AFFECTED_SOP_CLASS_UID.", null);
            }

            string uidRSP = DAIUtil.GetStringValue(responseCommand, (uint)DICOMKey.dicomAffectedSOPClassUID);
            // A reply that omits the SOP class UID is accepted; only a reply with a different UID
            // fails.
            if (uidRSP != null && !uidRQ.Equals(uidRSP))
            {
                ThrowIOException(null, "Holds invalid DICOM_AFFECTED_SOP_CLASS_UID", uidRSP + " expected: " + uidRQ);
            }

            ushort idRQ = DAIUtil.GetUInt16Value(requestCommand, (uint)DICOMKey.dicomMessageID);
            ushort idRSP = DAIUtil.GetUInt16Value(this.responseCommand, (uint)DICOMKey.dicomMessageIDBeingRespondedTo);
            // The reply must name this request's message ID, so a reply that belongs to an older
            // or different request fails here.
            if (idRQ != idRSP)
            {
                ThrowIOException(null, "Holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO", "[0x" + idRSP + "] expected: [0x" + idRQ + "]");
            }

            // Check if status is success, else exception is thrown.
            if (!DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
            {
                ThrowIOException(null, "No valid response command", responseCommand.ToString());
            }
        }
        #endregion
    }
}
