/*
 * Answers an incoming DICOM C-ECHO request on the service provider side. The caller passes the
 * received command in through RequestCommand, checks it with IsValidRequest, and then calls
 * OnRequestCompleted with a status. That call builds a C-ECHO response that echoes the request's
 * SOP class UID and message ID, writes it under a lock on the shared connection, and resets the
 * per-request state. A validation failure is logged and reported as false instead of being thrown,
 * while a send failure aborts the association and is thrown.
 */
using System;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;



using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;


/// DICOM SCP native level protocol.

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMEchoSCP : DICOMNativeBase, ISCPController
    {
        public DICOMEchoSCP()
        {            
			// Selects the log category that the base class uses for every trace and error message
			// of this instance.
			callerLogEvent = LogEvent.dicomEchoSCP;
			Reset();
        }


        public virtual IDataObject RequestCommand
        {
        	// Write-only. CreateEchoResponse later reads the SOP class UID and message ID from
        	// this object, and Reset does not clear it.
        	set { requestCommand = value; }
		}
		
        /// SECTION: SCP work

        /// <summary>
        /// Check that public interface requirements are met for this command.
        /// </summary>
        public virtual bool IsValidRequest(IDataObject request)
        {
            // Each check below throws through ThrowIOException, which logs and throws a
            // DICOMException. The catch at the end logs again and turns any such failure into
            // false.
            try
            {
                ushort cf = 0;
                
                if (request == null)
                {
                    ThrowIOException(null, "No DICOM_C_ECHO_RQ received", null);
                }       

                if (request.HasAttribute(DICOMKey.dicomCommandField.ToUInt32()))
                {
                    cf = DAIUtil.GetUInt16Value(request, (uint)DICOMKey.dicomCommandField);
                }
                else
                {
                    ThrowIOException(null, "Holds no DICOM_COMMAND_FIELD.", null);
                }

                // The request must be a C-ECHO request and must state that no data set follows,
                // because an echo carries only the command.
                if (cf != DICOMCommand.C_ECHO_RQ.ToUInt16())
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[0x" + cf + "]");
                }

                ushort dst = 0;
                if (request.HasAttribute(DICOMKey.dicomCommandDataSetType.ToUInt32()))
                {
                    dst = DAIUtil.GetUInt16Value(request, (uint)DICOMKey.dicomCommandDataSetType);
                }
                else
                {
                    ThrowIOException(null, "Holds no DICOM_COMMANDGROUP_DATA_SET_TYPE.", null);
                }

                if (dst != DICOMDataSetMessage.NO_DATASET_PRESENT.ToUInt16())
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE", dst + " expected: " + DICOMDataSetMessage.NO_DATASET_PRESENT.ToUInt16());
                }
                return true;
            }
            catch (Exception e)
            {
                LogError(e, "isValidRequest() failed", null);
                return false;
            }
        }

        /// <summary>
        /// The incoming request is valid and therefore completed.
        /// Finish the request and reset the state for the next request.
        /// </summary>
        public virtual void OnRequestCompleted(ushort response)
        {
            try
            {
                SendEchoResponse(response);
            }
            catch (Exception e)
            {
                LogError(e, "Unable to send the Response to SCU", null);
				// The response could not be sent, so the association is aborted. A failed abort is
				// only logged, so the original send error is still the one thrown below.
				try
				{
					connection.Abort();
				}
				catch (Exception abortException)
				{
					LogError(abortException, "Unable to send the Abort Response to SCU", null);
				}
				// ThrowFailException logs this failure once more and throws e itself.
				ThrowFailException(e, "onCompletion failed", null);
            }
        }
 
		/// SECTION: Internal support functions
 
        /// <summary>
        /// SECTION: internal methods
        /// </summary>
        private void SendEchoResponse(ushort response)
        {
            // The lock keeps this response from interleaving with other writes on the same
            // connection. Reset then sets responseCommand to null, so the next request builds a
            // fresh one.
            lock (connection)
            {
                CreateEchoResponse(response);
                WriteDataObject(responseCommand, RESPONSE_COMMAND);
                Reset();
            }
        }


        private void CreateEchoResponse(ushort response)
        {
            // A new response object is built only when none exists, which is the case after Reset.
            // The command field and data set type are the same for every echo response.
            if (responseCommand == null)
            {
                responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scpBroker);

                IDataObjectWriteAccess dataObjectWrite = responseCommand;

                DataItemsFactoryUtil.SetIUInt16(dataObjectWrite, (uint)DICOMKey.dicomCommandField, DICOMCommand.C_ECHO_RSP.ToUInt16());
                DataItemsFactoryUtil.SetIUInt16(dataObjectWrite, (uint)DICOMKey.dicomCommandDataSetType, DICOMDataSetMessage.NO_DATASET_PRESENT.ToUInt16());
            }

            // The response carries the request's SOP class UID, and the request's message ID as
            // the ID being responded to, so the requester can match the two. The status is the
            // value given to OnRequestCompleted.
            string uid = DAIUtil.GetStringValue(requestCommand, (uint)DICOMKey.dicomAffectedSOPClassUID);

            DAIUtil.SetStringValue(responseCommand, (uint)DICOMKey.dicomAffectedSOPClassUID, uid, 21);

            ushort id = DAIUtil.GetUInt16Value(requestCommand, (uint)DICOMKey.dicomMessageID);

            DAIUtil.SetUInt16Value(responseCommand, (uint)DICOMKey.dicomMessageIDBeingRespondedTo, id);

            DataItemsFactoryUtil.SetIUInt16(responseCommand, (uint)DICOMKey.dicomStatus, response);
        }
	}
}
