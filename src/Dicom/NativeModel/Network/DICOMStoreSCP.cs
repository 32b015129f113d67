/*
 * Answers one incoming C-STORE request. IsValidRequest checks the command, ReadDataObject pulls
 * the following data set off the connection, and OnRequestCompleted builds and writes the
 * C-STORE-RSP carrying the caller's status. RequestCommand must be set before OnRequestCompleted,
 * because the response copies the SOP class UID, SOP instance UID and message ID from that
 * request. scpState records the current phase and goes back to idle through Reset, and reads and
 * the response write each run under a lock on the shared connection.
 */
using System;

using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Exceptions;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// Provides an implementation of responding to a Store request and to receive
	/// the result from the peer DICOM application.
	/// </summary>
	public class DICOMStoreSCP : DICOMNativeBase, IDataObjectInput, ISCPController
	{
		/// <summary>
		/// Holds one of the SCP_STATE_* values: receiving data, sending response or idle.
		/// </summary>
		private int scpState;

		/// <summary>
		/// The C-STORE request command being answered.
		/// </summary>
		private IDataObject request;

		public DICOMStoreSCP()
		{
			callerLogEvent = LogEvent.dicomRequest;
			Reset();
		}

		#region Properties: Public (virtual)

		public virtual IDataObject RequestCommand
		{
			set { this.request = value; }
		}
		#endregion

		#region Methods: Public (virtual)

		public virtual bool IsValidRequest(IDataObject request)
		{
			try
			{
				if (request == null)
					ThrowIOException(null, "No DICOM_C_STORE_RQ received.", null);

				var command = DAIUtil.GetUInt16Value(request, TypeID.DICOM_COMMAND_FIELD);
				if (command != (ushort)DICOMCommand.DICOM_C_STORE_RQ)
					ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[0x" + command + "]");

				ushort commmandgroup = DAIUtil.GetUInt16Value(request, TypeID.DICOM_COMMANDGROUP_DATA_SET_TYPE);
				// A data set type of 0x0101 means no data set follows, and a C-STORE request must
				// carry one; any exception raised by these checks, including a missing attribute,
				// is logged and turns into false.
				if (commmandgroup == 0x0101)
					ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE", "[0x" + commmandgroup + " expected: [0x" + 1u);

			}
			catch (Exception e)
			{
				LogError(e, "No valid Request.", null);
				return false;
			}
			return true;
		}

		public virtual void OnRequestCompleted(ushort response)
		{
			try
			{
				// Locking the connection keeps the response write from interleaving with a
				// ReadDataObject running on the same connection.
				lock (connection)
				{
					scpState = SCP_STATE_SENDING_RESPONSE;
					CreateStoreResponse(response);
					WriteDataObject(responseCommand, RESPONSE_COMMAND);
					scpState = SCP_STATE_IDLE;
					Reset();
				}
			}
			catch (Exception)
			{
				// When building or writing the response fails, the association is aborted instead
				// of being left open; a failure of the abort itself is only logged, and only when
				// logging is on.
				Log.LogWarning(callerLogEvent, "Unable to send the Response to SCU");
				try
				{
					((IDICOMAssociate)connection).Abort();
				}
				catch (Exception e1)
				{
					if (callerLogEvent.isOn)
						Log.LogInfo(callerLogEvent, "Unable to abort the connection. Caught exception: " + e1.GetType().FullName, e1);
				}
			}
		}
		/// <summary>
		/// Read the Dataset and transfers it to the specified Broker Object
		/// </summary>
		/// <param name="dataObject">holds the Data from the Dataset without defining the container</param>
		public virtual void ReadDataObject(IDataObjectModify dataObject)
		{
			if (connection == null)
			{
				ThrowIOException(null, "There is no connection to read the dataobject from.", null);
			}

			try
			{
				lock (connection)
				{
					scpState = SCP_STATE_RECEIVING_DATA;
					ReadDataObject(dataObject, RESPONSE_DATA);
					// A data set whose type comes back as FOREIGN has its type deduced again when
					// the object supports IPkgDataObject.
					if (((IDataObject)dataObject).Type == "FOREIGN" && dataObject is IPkgDataObject)
					{
						((IPkgDataObject)dataObject).DeduceType(null);
					}
				}
			}
			catch (Exception e)
			{
				ThrowIOException(e, "readDataObject failed!", null);
			}
		}
		#endregion

		#region Methods: Protected, Overriden

		protected override void Reset()
		{
			base.Reset();
			scpState = SCP_STATE_IDLE;
		}
		#endregion

		#region Methods: Private

		/// <summary>
		/// The response object, with its fixed C-STORE-RSP command field and no-data-set marker, is
		/// created only when none exists yet; later calls reuse it and overwrite the per-request
		/// fields below.
		/// </summary>
		private void CreateStoreResponse(ushort response)
		{
			if (responseCommand == null)
			{
				responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scpBroker);
				IDataObjectWriteAccess rs = (IDataObjectWriteAccess)responseCommand;
				DataItemsFactoryUtil.SetIUInt16(rs, TypeID.DICOM_COMMAND_FIELD, (ushort)DICOMCommand.DICOM_C_STORE_RSP);
				DataItemsFactoryUtil.SetIUInt16(rs, TypeID.DICOM_COMMANDGROUP_DATA_SET_TYPE, (ushort)0x0101);
			}
			IDataObjectWriteAccess cr = (IDataObjectWriteAccess)responseCommand;
			string sopClassUID = DAIUtil.GetStringValue(request, TypeID.DICOM_AFFECTED_SOP_CLASS_UID);
			cr.SetString(TypeID.DICOM_AFFECTED_SOP_CLASS_UID, (ushort)ValueRepresentationCode.UI, -1, new[] { sopClassUID });
			ushort messageID = DAIUtil.GetUInt16Value(request, TypeID.DICOM_MESSAGE_ID);
			// The request's message ID is echoed as the responded message ID so the SCU can match
			// this response to its request.
			cr.SetUInt16(TypeID.DICOM_MESSAGE_ID_RESPONDED, (ushort)ValueRepresentationCode.US, -1, new[] { messageID });
			DataItemsFactoryUtil.SetIUInt16(cr, TypeID.DICOM_STATUS, response);
			sopClassUID = DAIUtil.GetStringValue(request, TypeID.DICOM_AFFECTED_SOP_INSTANCE_UID);
			cr.SetString(TypeID.DICOM_AFFECTED_SOP_INSTANCE_UID, (ushort)ValueRepresentationCode.UI, -1, new[] { sopClassUID });
			// Any non-success status is also recorded against the session for the storage service.
			if (response != (ushort)Status.DICOM_SUCCESS)
				ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCP(response, sessionStoreID, (int)DicomService.STORAGE);
		}
		#endregion

    }
}
