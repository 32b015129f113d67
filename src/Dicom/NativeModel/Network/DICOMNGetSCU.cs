/*
 * Sends an N-GET request over a DICOM connection and returns the data set the peer sends back.
 * NGet stores the object to query and builds the request command from its SOP class and instance
 * UIDs and its attribute tags. It writes that command, then reads the response command and data
 * set and checks them against the stored request. The connection and dictionary must be set
 * through their properties before NGet is called. The request, response and queried object stay in
 * fields between calls; they are cleared only when a response is rejected, after which NGet throws
 * IOException.
 */
using System;
using System.IO;

using Zentevik.EvvaVex.Public.Interfaces.Services;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMNGetSCU : IDICOMController, IDICOMNGetSCU
	{
		private IDICOMConnection connection;
		private IDataDictionary dictionary;

		/// <summary>
		/// Object being queried; it must also implement IDICOMNServiceDataObject, since its SOP
		/// UIDs are read through that interface.
		/// </summary>
		private IDataObject iod;
		private DICOMNServiceDataObject requestCommand;
		private DICOMNServiceDataObject responseCommand;
		private DICOMNServiceDataObject responseData;

		/// <summary>
		/// Static, so a single counter is shared by every instance and supplies the message ID of
		/// each request.
		/// </summary>
		private static int sequenceNr = 0;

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
		/// Returns the response data set object. When the response command announces no data set on
		/// a non-multiplexed connection, this is the freshly initialized object with nothing read
		/// into it.
		/// </summary>
		public virtual IDataObject NGet(IDataObject dataObject)
		{
			if (connection == null)
			{
				throw new System.IO.IOException("There is no connection to write the dataobject to.");
			}
			iod = dataObject;
			
			// Send and receive are timed separately with UTC timestamps and handed to LogTiming,
			// which writes them only when protocol timing logging is on.
			DateTime startSend = DateTime.UtcNow;
			SendNGet();
			DateTime endSendstartReceive = DateTime.UtcNow;
			ReceiveResponseNGet();
			DateTime endReceive = DateTime.UtcNow;
			DICOMNServiceUtil.LogTiming("N-Get", startSend, endSendstartReceive, endReceive);

			return responseData;
		}


		/// <summary>
		/// Clears all per-call state; it is called only before throwing on a rejected response.
		/// </summary>
		private void Reset()
		{
			requestCommand = null;
			iod = null;

			responseCommand = null;
			responseData = null;
		}

		private void SendNGet()
		{
			requestCommand = CreateNGetCommand();
			connection.WriteDataObject(requestCommand);
		}

		private void ReceiveResponseNGet()
		{
			// Both targets are new objects on every call, so nothing from an earlier response
			// carries over.
			responseCommand = new DICOMNServiceDataObject();
			responseCommand.Init(null, dictionary);

			responseData =new DICOMNServiceDataObject();
			responseData.Init(null, dictionary);

			// A multiplexed connection is asked for the command and data pair of type N-GET-RSP. A
			// plain connection is read in order: the command first, and the data set only when the
			// command's data set type says one follows.
			if (connection is IDICOMMultiplexedNetworkConnection)
			{
				IDICOMMultiplexedNetworkConnection dicomNetwork = (IDICOMMultiplexedNetworkConnection)connection;
				dicomNetwork.ReadCommandDataPairWithType(DICOMNativeBase.DICOM_N_GET_RSP, responseCommand, responseData);
			}
			else
			{
				IDataObjectInput input = (IDataObjectInput) connection;
				input.ReadDataObject(responseCommand);
				if (DICOMNServiceUtil.CommandHasDataSet(responseCommand))
				{
					input.ReadDataObject(responseData);
				}
			}
			// Validation runs after the whole response, data set included, has been read, so a
			// rejected response has still been fully consumed from the connection.
			if (!ValidNGetResponse)
			{
				Reset();
				throw new System.IO.IOException("Illegal NGet response.");
			}
		}

		private DICOMNServiceDataObject CreateNGetCommand()
		{
			DICOMNServiceDataObject dataObj = null;

			dataObj = new DICOMNServiceDataObject();
			dataObj.Init(null, dictionary);
			
			// If the queried object does not implement IDICOMNServiceDataObject, this cast throws
			// InvalidCastException rather than IOException.
			string sopClassUID = ((IDICOMNServiceDataObject)iod).SOPClassUID;
			dataObj.SetString(DICOMNativeBase.DICOM_REQUESTED_SOP_CLASS_UID, DICOMNativeBase.DICOM_VR_UI, 21, sopClassUID);
			dataObj.SetUInt16(DICOMNativeBase.DICOM_COMMAND_FIELD, DICOMNativeBase.DICOM_VR_US, DICOMNativeBase.DICOM_MULTIPLICITY_SINGLE, DICOMNativeBase.DICOM_N_GET_RQ);

			// The counter is incremented before use, so the first request carries ID 1. The cast
			// to ushort wraps, so a counter of 65536 gives ID 0 and 65537 gives ID 1.
			sequenceNr++;
			dataObj.SetUInt16(DICOMNativeBase.DICOM_MESSAGE_ID, DICOMNativeBase.DICOM_VR_US, DICOMNativeBase.DICOM_MULTIPLICITY_SINGLE, (ushort)sequenceNr);
			dataObj.SetUInt16(DICOMNativeBase.DICOM_COMMANDGROUP_DATA_SET_TYPE, DICOMNativeBase.DICOM_VR_US, DICOMNativeBase.DICOM_MULTIPLICITY_SINGLE, (ushort)DICOMMessageFlags.NO_DATASET);
			
			string sopInstanceUID = ((IDICOMNServiceDataObject)iod).SOPInstanceUID;
			// The requested instance UID is written only when the object has one;
			// ValidNGetResponse later rejects any response to a request that lacks it.
			if (sopInstanceUID != null)
			{
				dataObj.SetString(DICOMNativeBase.DICOM_REQUESTED_SOP_INSTANCE_UID, DICOMNativeBase.DICOM_VR_UI, 21, sopInstanceUID);
			}
			// Tags to fetch. With three tags the array is created with length 3 and elements 0 to
			// 2 are filled; with no tags the identifier list is set with a null value.
			uint[] tags = iod.AttributeTags;
			IUInt32Array tagArray = null;
			if (tags.Length > 0)
			{
				tagArray = new DICOMUInt32ArrayAttributeValue();
				tagArray.Init(tags.Length);
				tagArray.SetElementsRange(0, tags.Length - 1, tags);
			}
			dataObj.SetAttributeValue(DICOMNativeBase.DICOM_ATTRIBUTEIDENTIFIERLIST, DICOMNativeBase.DICOM_VR_AT, DICOMNativeBase.DICOM_MULTIPLICITY_SINGLE, tagArray);
			return dataObj;
		}

		private bool ValidNGetResponse
		{
			get
			{
				// The AE titles are read only for the log messages.
				IDICOMAssociateDescriptor assocDesc = connection.AssociateDescriptor;
				string callingAET = assocDesc.CalledAETitle;
				string calledAET = assocDesc.CallingAETitle;
			
				bool objectExists = false;
				ushort commandField = responseCommand.GetUInt16Value(DICOMNativeBase.DICOM_COMMAND_FIELD, ref objectExists);
				if (!objectExists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds no DICOM_COMMAND_FIELD.");
					return false;
				}
				if (commandField != DICOMNativeBase.DICOM_N_GET_RSP)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_COMMAND_FIELD: [0x" + commandField + "]");
					return false;
				}
			
				// The requested UIDs must exist, but the response UIDs are optional: each is
				// compared with the requested one only when it is present.
				string requestedSOPClassUID = requestCommand.GetStringValue(DICOMNativeBase.DICOM_REQUESTED_SOP_CLASS_UID);
				if (requestedSOPClassUID == null)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_CLASS_UID");
					return false;
				}
				string responseSOPClassUID = responseCommand.GetStringValue(DICOMNativeBase.DICOM_AFFECTED_SOP_CLASS_UID);
				if (responseSOPClassUID != null && !requestedSOPClassUID.Equals(responseSOPClassUID))
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_AFFECTED_SOP_CLASS_UID: " + responseSOPClassUID + " expected: " + requestedSOPClassUID);
					return false;
				}

				string requestedSOPInstanceUID = requestCommand.GetStringValue(DICOMNativeBase.DICOM_REQUESTED_SOP_INSTANCE_UID);
				if (requestedSOPInstanceUID == null)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Transmitted DICOM_N_ACTION_RQ command  holds no DICOM_REQUESTED_SOP_INSTANCE_UID");
					return false;
				}
				string responseSOPInstanceUID = responseCommand.GetStringValue(DICOMNativeBase.DICOM_AFFECTED_SOP_INSTANCE_UID);
				if (responseSOPInstanceUID != null && !requestedSOPInstanceUID.Equals(responseSOPInstanceUID))
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID: " + responseSOPInstanceUID + " expected: " + requestedSOPInstanceUID);
					return false;
				}
				
				// This fails only when both IDs are missing; otherwise the values are compared.
				// For example, a request with ID 5 passes against a response answering 5 and fails
				// against one answering 6.
				bool messageRequestedExists = false;
				bool messageReceivedExists = false;
				ushort messageIdRequested = requestCommand.GetUInt16Value(DICOMNativeBase.DICOM_MESSAGE_ID, ref messageRequestedExists);
				ushort messageIdReceived = responseCommand.GetUInt16Value(DICOMNativeBase.DICOM_MESSAGE_ID_BEING_RESPONDED_TO, ref messageReceivedExists);
				if (!messageRequestedExists && !messageReceivedExists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds no DICOM_MESSAGE_ID_BEING_RESPONDED_TO and no DICOM_MESSAGE_ID.");
					return false;
				}
				if (messageIdRequested != messageIdReceived)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO: [0x" + messageIdReceived + "] expected: [0x" + messageIdRequested + "]");
					return false;
				}
				bool messageTypeReceivedExists = false;
				ushort messageTypeReceived = responseCommand.GetUInt16Value(DICOMNativeBase.DICOM_COMMANDGROUP_DATA_SET_TYPE, ref messageTypeReceivedExists);
				if (!messageTypeReceivedExists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " holds no DICOM_COMMANDGROUP_DATA_SET_TYPE.");
					return false;
				}
				// Only the presence of the status is checked here; its class is judged next.
				bool exists = false;
				responseCommand.GetUInt16Value(DICOMNativeBase.DICOM_STATUS, ref exists);
				if (!exists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_GET_RSP from: " + callingAET + " to: " + calledAET + " has no status.");
					return false;
				}

				// A non-success status is reported through DICOMStatusHandling and the response is
				// rejected, so NGet throws even though the peer answered.
				if (!DICOMStatusHandling.DicomStatusClassIsSuccess(responseCommand))
				{
					DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, true, true, false);
					return false;
				}
				return true;
			}
		}
	}
}
