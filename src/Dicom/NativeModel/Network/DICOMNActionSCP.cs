/*
 * Serves the SCP side of a DICOM N-ACTION on a connection held by the base class. IsValidRequest
 * checks an incoming request command, ReadDataObject reads the data set that follows, and
 * OnRequestCompleted builds and writes a response carrying the given status. The request command
 * must be set through RequestCommand before the response is built, because the response echoes its
 * SOP class, SOP instance UID, message ID and action type. scpState moves to receiving while data
 * is read and to sending while the response is written, and returns to idle after a response is
 * sent.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    public class DICOMNActionSCP : DICOMNativeBase, IDataObjectInput, Interfaces.Dicom.NativeModel.Network.ISCPController
    {
        /// <summary>
        /// Plain tag values used to read the request and write the response; the request's
        /// requested instance UID is written under AFFECTED_SOP_INSTANCE_UID_TAG.
        /// </summary>
        private const uint REQUESTED_SOP_CLASS_UID_TAG = 0x0003;
        private const uint AFFECTED_SOP_INSTANCE_UID_TAG = 0x1000;
        private const uint REQUESTED_SOP_INSTANCE_UID_TAG = 0x1001;

        private int scpState;

        public DICOMNActionSCP()
        {
            // Log event used for the errors this class logs; Reset sets the state to idle.
            callerLogEvent = LogEvent.dicomRequest;
            Reset();
        }

        public virtual IDataObject RequestCommand
        {
            set
            {

                requestCommand = value;
            }

        }
        /// <summary>
        /// Checks that the request is non-null, that its command field is the action request, that
        /// a data set type is present and that an action type ID exists. Any failure is logged and
        /// reported as false instead of being thrown.
        /// </summary>
        public virtual bool IsValidRequest(IDataObject request)
        {
            try
            {
                if (request == null)
                {
                    ThrowIOException(null, "No DICOM_N_ACTION_RQ received.", null);
                }

                ushort command = DAIUtil.GetUInt16Value(request, DAIDictionaryUtil.DICOM_COMMAND_FIELD);
                if (command != DAIDictionaryUtil.DICOM_Ai_ACTION_RQ)
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[0x" + command + "]");
                }
                ushort dataSetType = DAIUtil.GetUInt16Value(request, DAIDictionaryUtil.DICOM_COMMANDGROUP_DATA_SET_TYPE);
                if (dataSetType == DAIDictionaryUtil.DICOM_COMMAND_NOT_PRESENT)
                {
                    ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE", "[0x" + dataSetType + " expected: [0x" + DAIDictionaryUtil.DICOM_Ai_ACTION_RQ);
                }
                if (!request.HasAttribute(DAIDictionaryUtil.DICOM_AI_ACTION_TYPE_ID))
                {
                    ThrowIOException(null, "Holds invalid DICOM_ACTION_TYPE_ID", "[0x" + dataSetType + " expected: [0x" + DAIDictionaryUtil.DICOM_Ai_ACTION_RQ);
                }
            }
            catch (Exception e)
            {
                this.LogError(e, "No valid Request.", null);
                return false;
            }
            return true;
        }
        /// <summary>
        /// If writing fails, the association is aborted; Reset is not reached in that case, so
        /// scpState stays at sending response.
        /// </summary>
        public virtual void OnRequestCompleted(ushort response)
        {
            try
            {
                scpState = SCP_STATE_SENDING_RESPONSE;

                CreateNActionResponse(response);
               
                WriteDataObject(responseCommand, RESPONSE_COMMAND);
                
                scpState = SCP_STATE_IDLE;

                Reset();
            }
            catch (Exception e)
            {
                LogError(e, "Unable to send the Response to SCU", null);

                try
                {
                    ((IDICOMAssociate)connection).Abort();
                }
                catch (Exception e1)
                {
                    LogError(e1, "Unable to send the Response to SCU", null);
                }
            }
        }
        /// <summary>
        /// Read errors and type-deduction errors are both rewrapped through ThrowIOException.
        /// </summary>
        public virtual void ReadDataObject(IDataObjectModify dataObject)
        {
            if (connection == null)
            {
                ThrowIOException(null, "There is no connection to read the dataobject from.", null);
            }

            try
            {
                this.scpState = SCP_STATE_RECEIVING_DATA;

                ReadDataObject(dataObject, RESPONSE_DATA);

                // Package objects read with the foreign type get their real type deduced after
                // reading.
                if ((dataObject.Type == DataItemsFactoryUtil.TYPE_FOREIGN) && (dataObject is IPkgDataObject))
                {
                    ((IPkgDataObject)dataObject).DeduceType(null);
                }
            }
            catch (Exception e)
            {
                ThrowIOException(e, "readDataObject failed!", null);
            }
        }

        private void CreateNActionResponse(ushort response)
        {
            // Built only when responseCommand is null: the command field is the response bit OR-ed
            // with the action request, and the data set type is set to not present. An existing
            // object is reused, and only the per-request fields below are overwritten.
            if (responseCommand == null)
            {
                
                responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scpBroker);
                
                IDataObjectWriteAccess responseCommandWrt = responseCommand;
                
                DataItemsFactoryUtil.SetIUInt16(responseCommandWrt, DAIDictionaryUtil.DICOM_COMMAND_FIELD,
                                                    DAIDictionaryUtil.DICOM_COMMAND_TYPE_RESPONSE | DAIDictionaryUtil.DICOM_Ai_ACTION_RQ);
                
                DataItemsFactoryUtil.SetIUInt16(responseCommandWrt, DAIDictionaryUtil.DICOM_COMMANDGROUP_DATA_SET_TYPE,
                                                    DAIDictionaryUtil.DICOM_COMMAND_NOT_PRESENT);


            }
            // The requested SOP class from the request is echoed as the affected SOP class.
            string str = DAIUtil.GetStringValue(this.requestCommand, REQUESTED_SOP_CLASS_UID_TAG);
            DAIUtil.SetStringValue(responseCommand,
                                    DAIDictionaryUtil.DICOM_COMMANDGROUP_AFFECTED_SOP_CLASS_UID,
                                    str,
                                    DataItemsFactoryUtil.VR_UI);

            // The request's message ID becomes the ID being responded to, so the SCU can match the
            // response.
            ushort msgId = DAIUtil.GetUInt16Value(this.requestCommand, DAIDictionaryUtil.DICOM_COMMAND_MESSAGE_ID);
           
            DAIUtil.SetUInt16Value(responseCommand,
                                    DAIDictionaryUtil.DICOM_COMMANDGROUP_MESSAGE_ID_BEING_RESPND_TO,
                                    msgId);
                        
            DataItemsFactoryUtil.SetIUInt16(responseCommand,
                                            DAIDictionaryUtil.DICOM_COMMAND_STATUS,
                                            response);

            
            str = DAIUtil.GetStringValue(this.requestCommand, REQUESTED_SOP_INSTANCE_UID_TAG);
            DAIUtil.SetStringValue(this.responseCommand,
                                    AFFECTED_SOP_INSTANCE_UID_TAG,
                                    str,
                                    DataItemsFactoryUtil.VR_UI);

            // The action type ID is copied unchanged from request to response.
            ushort actionTypeID = DAIUtil.GetUInt16Value(this.requestCommand, DAIDictionaryUtil.DICOM_AI_ACTION_TYPE_ID);
            DAIUtil.SetUInt16Value(this.responseCommand,
                                   DAIDictionaryUtil.DICOM_AI_ACTION_TYPE_ID,
                                   actionTypeID);
        }
        /// <summary>
        /// Called from the constructor and after each sent response; besides the base reset, it
        /// returns scpState to idle.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            scpState = SCP_STATE_IDLE;
        }
    }
}
