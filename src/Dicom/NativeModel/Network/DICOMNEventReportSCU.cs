/*
 * Answers an incoming N-EVENT-REPORT request on an existing DICOM connection. Process stores the
 * request command and its data, checks the command through ValidNEventReportRequest, and then does
 * one of two things: it clears both and throws, or it writes a response with status 0 at once.
 * Through ISCPController the request can instead be set with RequestCommand, checked with
 * IsValidRequest and answered later by OnRequestCompleted with a status the caller chooses. Every
 * response is built from the stored request command, so that field must be set before any response
 * is sent.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMNEventReportSCU : DICOMNativeBase, IDICOMNEventReportSCU, ISCPController
	{
		/// <summary>
		/// Status value written into the response when Process accepts a request.
		/// </summary>
		const ushort success = 0;

		/// <summary>
		/// Request command kept for the response; its affected UIDs, message ID and event type ID
		/// are copied into every response built from it.
		/// </summary>
		private IDataObject nEventReportRequest;
		private IDataObject nEventReportData;

		public virtual void Process(IDataObject reportRequest, IDataObject reportData)
		{
			nEventReportRequest = reportRequest;
			nEventReportData = reportData;

			// On rejection both fields are cleared before throwing, so the getters never hand out
			// a request that failed the checks.
			if (!ValidNEventReportRequest)
			{
				nEventReportRequest = null;
				nEventReportData = null;

				throw new System.IO.IOException("Invalid NEventResponse received");
			}

			SendNEventReportResponse(success);
		}

		public virtual IDataObject NEventReportRequest
		{
			get
			{
				return nEventReportRequest;
			}
		}

		public virtual IDataObject NEventReportData
		{
			get
			{
				return nEventReportData;
			}
		}

		public virtual IDataObject RequestCommand
		{
			set
			{
				nEventReportRequest = value;
			}
		}

		/// <summary>
		/// Validates the stored request, the one set through RequestCommand or Process, so that
		/// must be set before this is called.
		/// </summary>
		public virtual bool IsValidRequest(IDataObject request)
		{
			return ValidNEventReportRequest;
		}

		/// <summary>
		/// Sends the response for the stored request with the given status. A failed write is
		/// logged and the association is aborted, and a failed abort is only logged, so an
		/// IOException from either step does not leave this method.
		/// </summary>
		public virtual void OnRequestCompleted(ushort response)
		{
			try
			{
				SendNEventReportResponse(response);
			}
			catch(System.IO.IOException ex)
			{
				Log.LogStackTrace(LogEvent.dicomResponse, ex);
				Log.LogUserRecoverableError(LogEvent.dicomResponse, "Unable to send the Response to SCP");

				try
				{
					connection.Abort();
				}
				catch (System.IO.IOException ex1)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Unable to disconnect from SCP", ex1);
				}
			}
		}

		private void SendNEventReportResponse(ushort status)
		{
			IDataObject dataObject = CreateNEventReportResponse(status);
			if (dataObject == null)
			{
				throw new System.IO.IOException("Could not create NEventResponse data object");
			}

			// The write is made under the writeConnection lock so this command is not interleaved
			// with other writes that take the same lock.
			lock(writeConnection)
			{
				WriteDataObject(dataObject, RESPONSE_COMMAND);
			}
		}

		/// <summary>
		/// Builds the response from the stored request. The affected SOP class and instance UIDs
		/// and the event type ID are copied as they are, and the request's message ID goes into the
		/// message-ID-being-responded-to field. The data set type is set to say that no data set
		/// follows. For example, a request with message ID 7 and event type 1 yields a response
		/// that answers ID 7 with event type 1.
		/// </summary>
		private IDataObject CreateNEventReportResponse(ushort status)
		{
			string sopClassUID = nEventReportRequest.GetStringValue(DICOM_AFFECTED_SOP_CLASS_UID);
			string sopInstanceUID = nEventReportRequest.GetStringValue(DICOM_AFFECTED_SOP_INSTANCE_UID);
			ushort messageID = nEventReportRequest.GetUInt16Value(DICOM_MESSAGE_ID);
			ushort eventTypeID = nEventReportRequest.GetUInt16Value(DICOM_EVENT_TYPE_ID);
			
			IDataObject dataObject = null;

			dataObject = new DICOMDataObject();
			((IPkgDataObject)dataObject).Init(null, dictionary);

			IDataObjectAttributeModify attributeModify = (IDataObjectAttributeModify)dataObject;

			attributeModify.SetUInt16(DICOM_STATUS, DICOM_VR_US, DICOM_MULTIPLICITY_SINGLE, status);
			attributeModify.SetString(DICOM_AFFECTED_SOP_CLASS_UID, DICOM_VR_UI, DICOM_MULTIPLICITY_SINGLE, sopClassUID);
			attributeModify.SetString(DICOM_AFFECTED_SOP_INSTANCE_UID, DICOM_VR_UI, DICOM_MULTIPLICITY_SINGLE, sopInstanceUID);
			attributeModify.SetUInt16(DICOM_EVENT_TYPE_ID, DICOM_VR_US, DICOM_MULTIPLICITY_SINGLE, eventTypeID);
			attributeModify.SetUInt16(DICOM_COMMAND_FIELD, DICOM_VR_US, DICOM_MULTIPLICITY_SINGLE, DICOM_N_EVENT_REPORT_RSP);
			attributeModify.SetUInt16(DICOM_MESSAGE_ID_BEING_RESPONDED_TO, DICOM_VR_US, DICOM_MULTIPLICITY_SINGLE, messageID);
			attributeModify.SetUInt16(DICOM_COMMANDGROUP_DATA_SET_TYPE, DICOM_VR_US, DICOM_MULTIPLICITY_SINGLE, (ushort)DICOMMessageFlags.NO_DATASET);

			return dataObject;
		}

		private bool ValidNEventReportRequest
		{
			get
			{
				// The AE titles are read only to name the peers in the log lines below.
				IDICOMAssociateDescriptor assocDesc = connection.AssociateDescriptor;
				string callingAET = assocDesc.CalledAETitle;
				string calledAET = assocDesc.CallingAETitle;

				bool objectExists = false;
				// The exists flag tells a missing command field apart from one that holds another
				// value; each check logs its failure and returns false at once.
				ushort commandField = nEventReportRequest.GetUInt16Value(DICOM_COMMAND_FIELD, ref objectExists);
				if (!objectExists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_EVENT_REPORT_RQ from: " + callingAET + " to: " + calledAET + " holds no DICOM_COMMAND_FIELD.");
					return false;
				}
				if (commandField != DICOM_N_EVENT_REPORT_RQ)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_EVENT_REPORT_RQ from: " + callingAET + " to: " + calledAET + " holds invalid DICOM_COMMAND_FIELD: [0x" + commandField + "]");
					return false;
				}

				string requestedSOPClassUID = nEventReportRequest.GetStringValue(DICOM_AFFECTED_SOP_CLASS_UID);
				string requestedSOPInstanceUID = nEventReportRequest.GetStringValue(DICOM_AFFECTED_SOP_INSTANCE_UID);
				if (requestedSOPClassUID == null || requestedSOPInstanceUID == null)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_EVENT_REPORT_RQ from: " + callingAET + " to: " + calledAET + " holds no DICOM_AFFECTED_SOP_CLASS_UID and/or no DICOM_AFFECTED_SOP_INSTANCE_UID.");
					return false;
				}

				bool responseExists = false;
				// Only the presence of the message ID and event type ID is checked here; their
				// values are read again when the response is built.
				nEventReportRequest.GetUInt16Value(DICOM_MESSAGE_ID, ref responseExists);
				if (!responseExists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_EVENT_REPORT_RQ from: " + callingAET + " to: " + calledAET + " holds no DICOM_MESSAGE_ID.");
					return false;
				}

				bool exists = false;
				nEventReportRequest.GetUInt16Value(DICOM_EVENT_TYPE_ID, ref exists);
				if (!exists)
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Received DICOM_N_EVENT_REPORT_RQ from: " + callingAET + " to: " + calledAET + " holds no DICOM_EVENT_TYPE_ID.");
					return false;
				}
				
				return true;
			}
		}
	}
}
