using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	public class DICOMStoreSCU : DICOMNativeBase, IDataObjectOutput, IDICOMStreamOutput
	{
		internal IDataObject iod = null;

		/// <summary>
		/// The C-STORE request command, built once and reused for each request.
		/// </summary>
		private IDataObject storeCommand = null;

		private IByteInputStream byteStream = null;

		private System.Collections.Hashtable associatedSOPs = null;
		private string recentlyUsedSOPUID;
		private string recentlyUsedTransSytx;
		private int recentlyUsedPresCtxId;
		//~ Constructors ///////////////////////////////////////////////////////////////
		/// <summary>
		/// Creates new SCU.
		/// </summary>
		public DICOMStoreSCU()
		{
			callerLogEvent = LogEvent.dicomRequest;
		}

		//~ Methods ////////////////////////////////////////////////////////////////////
		/// <summary>This method stores a data set.  This will be done by:
		/// 1. Send the request to the peer
		/// 2. Receive the response from the peer
		/// </summary>
		/// <param name="dataObject">this is what is stored.
		/// </param>
		/// <exception cref="FailException">thrown if the operation could not be completed due to
		/// an unrespectable (SCP) error
		/// </exception>
		public virtual void WriteDataObject(IDataObject dataObject)
		{
			iod = dataObject;
			
			try
			{
				SendRequest(false);
			}
			catch (Zentevik.EvvaVex.Public.Exceptions.FailException x)
			{
				// Only peer failures are rewrapped; any other FailException propagates unchanged.
				if (!(x is DICOMPeerException))
				{
					throw ;
				}
				else
				{
					ThrowFailException(x, "sendRequest failed", dataObject.ToString());
				}
			}
			catch (System.Exception x)
			{
				ThrowIOException(x, "sendRequest failed", dataObject.ToString());
			}
			try
			{
				ReceiveResponse();
			}
			catch (DICOMPeerException peerException)
			{
				// SCU: If we receive negative response message, then entry is made in
				// the session table with sub error code and its description.
				ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCU((ushort) peerException.SubErrorCode, sessionStoreID, 101);
				// The peer exception is rethrown as is, so callers still see the peer's sub error
				// code.
				throw ;
			}
			catch (System.Exception x)
			{
				ThrowIOException(x, "receiveRequest failed", dataObject.ToString());
			}
		}

		public virtual int WriteStream(IByteInputStream byteInputStream, IDataObject commandObject, string transferSyntaxUID, string connectionId)
		{
			// Nothing below updates this count, so the method always returns zero.
			int bytesWritten = 0;

			// Update transfer syntax to what the connection needs
			DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess) commandObject, DICOMObjectConstants.DICOM_TRANSFER_SYNTAX_UID, transferSyntaxUID);

			// launch a send request in streaming mode and a receive Response
			iod = commandObject;
			byteStream = byteInputStream;

			try
			{
				SendRequest(true);
			}
			catch (FailException)
			{
				throw;
			}
			catch (System.Exception ex)
			{
				LogError(ex,"sendRequest failed for ByteStream ", "Exception caught: " + ex.GetType().FullName);
				throw new FailException("Send Request Failed for ByteStream, Caught exception: " + ex.GetType().FullName, ex);
			}
			try
			{
				ReceiveResponse();
			}
			catch (DICOMPeerException peerException)
			{
				// SCU: If we receive negative response message, then entry is made in
				// the session table with sub error code and its description.
				ConnectivityErrorSupport.UpdateSessionTableWithErrorMessageSCU((ushort) peerException.SubErrorCode, sessionStoreID, 101);
				throw;
			}
			catch (System.Exception ex)
			{
				LogError(ex,"receiveRequest failed ", "Caught exception: " + ex.GetType().FullName);
				throw new FailException("Receive Request Failed for ByteStream, Caught exception: " + ex.GetType().FullName, ex);
			}

			return bytesWritten;
		}

		/// <summary>
		/// Send the C-STORE request to the peer.
		/// </summary>
		/// <param name="isStream"></param>
		private void SendRequest(bool isStream)
		{
			// The connection lock covers building the command and writing both the command and the
			// data, so another sender on this connection cannot interleave its messages between
			// them.
			lock (connection)
			{
				scuState = SCU_STATE_SENDING_REQUEST;

				CreateStoreCommand(isStream);

				if (isStream)
				{
					((IWriteByteStream) writeConnection).PresContextId = PresentationContextId;
				}
				else
				{
					CreateStoreData();
				}


				// The command always goes out before the data set or byte stream; the peer reads
				// them in that order.
				WriteDataObject(storeCommand, REQUEST_COMMAND);

				if (isStream)
				{
					((IWriteByteStream) writeConnection).WriteByteStream(byteStream);
				}
				else
				{
					WriteDataObject(requestData, REQUEST_DATA);
				}

				scuState = SCU_STATE_WAIT_FOR_RESPONSE;
			}
		}

		/// <summary>
		/// This method receives a response from the peer.  The response message
		/// should be a valid response message according to the DICOM standard.
		/// </summary>
		private void ReceiveResponse()
		{
			// The state is set outside the connection lock, unlike in SendRequest.
			scuState = SCU_STATE_RECEIVING_RESPONSE;

			// note that this instance should not be used after it has been released
			responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
			ReadDataObject((IDataObjectModify) responseCommand, RESPONSE_COMMAND);

			// Validation runs before Reset, so a rejected response throws with the request command
			// and response still in place.
			IsValidStoreResponse();
			Reset();
		}

		/// <summary>
		/// This method creates the C-STORE request message
		/// according to the DICOM standard.
		/// The class should be C-STORE-RQ
		/// </summary>
		/// <param name="isStream"></param>
		private void CreateStoreCommand(bool isStream)
		{
			// The command object is built once and reused; only the SOP UIDs and message ID are
			// rewritten for each request, while command field, priority and data set type stay
			// fixed.
			if (storeCommand == null)
			{
				// note that this instance should not be used after it has been released
				storeCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, scuBroker);
			 	IDataObjectWriteAccess newCommand = (IDataObjectWriteAccess) storeCommand;

				DataItemsFactoryUtil.SetIUInt16(newCommand, DICOMObjectConstants.DICOM_COMMAND_FIELD, DICOMObjectConstants.C_STORE_REQUEST_COMMAND);
				DataItemsFactoryUtil.SetIUInt16(newCommand, DICOMObjectConstants.DICOM_PRIORITY, DICOMObjectConstants.PRIORITY_MEDIUM_VALUE);
				// This command data set type marks that a data set follows the command.
				DataItemsFactoryUtil.SetIUInt16(newCommand, DICOMObjectConstants.DICOM_COMMAND_DATA_SET_TYPE, (ushort) 0x0102);
			}

			// 0000,0002 SCU ! Affected SOP Class UID,  UI-9
			IDataObjectWriteAccess writeAccess = (IDataObjectWriteAccess) storeCommand;
			string affectedSOPClassUID;
			// A streamed object carries its identity in the media storage (file meta) attributes,
			// a plain data object in its own SOP class and instance attributes.
			if (isStream)
			{
				affectedSOPClassUID = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_MEDIA_STORAGE_SOP_CLASS_UID);
			}
			else
			{
				affectedSOPClassUID = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_SOP_CLASS_UID);
			}

			writeAccess.SetString(DICOMObjectConstants.DICOM_AFFECTED_SOP_CLASS_UID, - 1, - 1, affectedSOPClassUID);

			// 0000,1000,SCU ! Affected SOP Instance UID, UI-9
			if (isStream)
			{
				affectedSOPClassUID = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_MEDIA_STORAGE_SOP_INSTANCE_UID);
			}
			else
			{
				affectedSOPClassUID = DAIUtil.GetStringValue(iod,DICOMObjectConstants.DICOM_SOP_INSTANCE_UID);
			}
			writeAccess.SetString(DICOMObjectConstants.DICOM_AFFECTED_SOP_INSTANCE_UID, - 1, - 1, affectedSOPClassUID);

			// Each request gets a new message ID, which the response must echo back. The cast to
			// UInt16 keeps only the low 16 bits, so IDs wrap after 65535.
			sequenceNr++;
			DataItemsFactoryUtil.SetIUInt16(writeAccess, DICOMObjectConstants.DICOM_MESSAGE_ID, ((System.UInt16) sequenceNr));
		}

		/// <summary>
		/// Set the requestData for sending.
		/// </summary>
		private void CreateStoreData()
		{
			// The table of accepted contexts is built on first use and kept for later sends; it is
			// keyed by abstract syntax, so a later accepted context for the same class replaces an
			// earlier one.
			if (associatedSOPs == null)
			{
				IDICOMAssociateDescriptor assoc = ((IDICOMAssociate) connection).AssociateDescriptor;
				IPresentationContext[] pcontexts = assoc.PresentationContexts;
				associatedSOPs = new Zentevik.EvvaVex.Private.Base.Utilities.Collections.CachedHashtable();
				for (int i = 0; i < pcontexts.Length; i++)
				{
					IPresentationContext pc = (IPresentationContext)pcontexts[i];
					if (pc.IsAccepted)
					{
						// remap to as="SOP-class-UID"
						associatedSOPs[pc.AbstractSyntax] = pc;
					}
				}
			}

			// Check wether the storage SOP class is negotiated
			string affectedSOPClassUID = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_SOP_CLASS_UID);
			// A missing SOP class UID is rejected the same way as an unnegotiated one, and the
			// failure is written to the session table before the exception is thrown.
			if (affectedSOPClassUID == null || !(associatedSOPs.ContainsKey(affectedSOPClassUID)))
			{
				// Send warning message so that user will come to know  "The requested
				// DICOM store service for SOP class UID ... is not supported"
				string callerApplicationName = sessionStoreID;
				BaseLogEvent logEventInUse = LogEvent.cantStore;
				string[] args =
					{
						affectedSOPClassUID, GetObjectTypeForSOPClassUID(affectedSOPClassUID)
					};
				string[] updateSessionTableMessageArgs =
					{
						affectedSOPClassUID, ((IDICOMAssociate) connection).AssociateDescriptor.CallingAETitle, ((IDICOMAssociate) connection).AssociateDescriptor.CalledAETitle
					};

				// Add the Error Message in to Session Database Table.
				SessionStoreUtils.AddMessageToSessionTable(callerApplicationName, logEventInUse, args, updateSessionTableMessageArgs, 101);

				// Failing the system message.
				string errorMessage =
					"The requested DICOM store service for SOP class UID " + affectedSOPClassUID +
					" and object type " + GetObjectTypeForSOPClassUID(affectedSOPClassUID) + " is not supported";

	    		string errorDescription = "Ensure that the SOP class UID " + affectedSOPClassUID + " is configured at both source (with AET " +
	    			((IDICOMAssociate) connection).AssociateDescriptor.CallingAETitle + ") and destination (with AET " +
	    			((IDICOMAssociate) connection).AssociateDescriptor.CalledAETitle + ") nodes."; 
				
				FailException ex = new FailException(errorMessage, null, LogMessage.InvalidState_DICOM_Connectivity, LogMessage.CheckConfigurationData_DICOM_Connectivity);

				throw ex;
			}
			
			requestData = iod;
		}

		/// <summary>
		/// Return the presentation context that supports iod
		/// NOTE: this is a priori clear.
		/// </summary>
		private int PresentationContextId
		{
			get
			{
				string abstractSyntax = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_MEDIA_STORAGE_SOP_CLASS_UID).Trim();
				string transferSyntax = DAIUtil.GetStringValue(iod, DICOMObjectConstants.DICOM_TRANSFER_SYNTAX_UID).Trim();

				// The cached ID is reused only when both abstract and transfer syntax equal those
				// of the last match; zero means no match is cached.
				if ((recentlyUsedPresCtxId != 0) && (abstractSyntax.Equals(recentlyUsedSOPUID)) && (transferSyntax.Equals(recentlyUsedTransSytx)))
				{
					return recentlyUsedPresCtxId;
				}

				IDICOMAssociateDescriptor assoc = ((IDICOMAssociate) connection).AssociateDescriptor;
				IPresentationContext[] pcontexts = assoc.PresentationContexts;

				// Cleared before the search so a failed lookup leaves zero and the next call
				// searches again.
				recentlyUsedPresCtxId = 0;

				for (int i = 0; i < pcontexts.Length; i++)
				{
					IPresentationContext pc = (IPresentationContext)pcontexts[i];
					if (pc.IsAccepted)
					{
						string thisAbstractSyntax = pc.AbstractSyntax;
						string thisTransferSyntax = pc.AcceptedTransferSyntax;

						// Both sides are trimmed before comparison, so padded UIDs still match.
						if (abstractSyntax.Equals(thisAbstractSyntax.Trim()) && transferSyntax.Equals(thisTransferSyntax.Trim()))
						{
							recentlyUsedPresCtxId = pc.PresentationCxtId;
							recentlyUsedSOPUID = abstractSyntax;
							recentlyUsedTransSytx = transferSyntax;
							break;
						}
					}
				}

				// No accepted context pairs this class with this transfer syntax, so the request
				// is not sent and the failure is logged to the session table.
				if (recentlyUsedPresCtxId == 0)
				{
					// Send warning message so that user will come to know  "The requested DICOM store service for SOP class UID ... is not supported"
					// throw exception. No need to send request if there is no negotiated sop class
					
					string callerApplicationName = sessionStoreID;
					BaseLogEvent logEventInUse = LogEvent.cantStore;
					string[] args =
						{
							abstractSyntax, GetObjectTypeForSOPClassUID(abstractSyntax)
						};
					string[] updateSessionTableMessageArgs =
						{
							abstractSyntax, ((IDICOMAssociate) connection).AssociateDescriptor.CallingAETitle, ((IDICOMAssociate) connection).AssociateDescriptor.CalledAETitle
						};

					// Add the Error Message in to Session Database Table.
					SessionStoreUtils.AddMessageToSessionTable(callerApplicationName, logEventInUse, args, updateSessionTableMessageArgs, 101);

					// Failing the system message.
					string errorMessage =
						"The requested DICOM store service for SOP class UID " + abstractSyntax +
						" and object type " + GetObjectTypeForSOPClassUID(abstractSyntax) + " is not supported";
	    
	    			string errorDescription = "Ensure that the SOP class UID " + abstractSyntax + " is configured at both the source (with AET " +
	    				((IDICOMAssociate) connection).AssociateDescriptor.CallingAETitle + ") and destination (with AET " +
	    				((IDICOMAssociate) connection).AssociateDescriptor.CalledAETitle + ") nodes."; 
				
					ThrowIOException(null,errorMessage + errorDescription,null);  							
				}

				return recentlyUsedPresCtxId;
			}
		}

		/// <summary>
		/// Check wether the command data object read is apropriate response message
		/// according to the DICOM standard.
		/// VALIDITY CHECK: START
		/// DICOM_COMMAND_FIELD MUST BE: DICOM_C_STORE_RESPONSE_COMMAND
		/// DICOM_AFFECTED_SOP_CLASS_UID MUST BE: DICOM_AFFECTED_SOP_CLASS_UID OF RQ
		/// DICOM_MESSAGE_ID_BEING_RESPONDED_TO MUST BE: DICOM_MESSAGE_ID OF RQ
		/// VALIDITY CHECK: END
		/// </summary>
		private void IsValidStoreResponse()
		{
			ushort commandField = DAIUtil.GetUInt16Value(responseCommand, DICOMObjectConstants.DICOM_COMMAND_FIELD);

			if (commandField != DICOMObjectConstants.C_STORE_RESPONSE_COMMAND)
			{
				ThrowIOException(null, "Holds invalid DICOM_COMMAND_FIELD", "[" + Zentevik.EvvaVex.Private.Base.Utilities.Convert.ToHexString(commandField, 4, true) + "]");
			}

			string abstractSyntax = DAIUtil.GetStringValue(storeCommand, DICOMObjectConstants.DICOM_AFFECTED_SOP_CLASS_UID);
			if (abstractSyntax == null)
			{
				ThrowIOException(null, " C-STORE Request Holds no DICOM_AFFECTED_SOP_CLASS_UID.", null);
			}

			string checkAbstractSyntax = DAIUtil.GetStringValue(responseCommand, DICOMObjectConstants.DICOM_AFFECTED_SOP_CLASS_UID);
			// The response may omit the affected SOP class or instance UID; only a present,
			// differing value is rejected.
			if (checkAbstractSyntax != null && !abstractSyntax.Equals(checkAbstractSyntax))
			{
				ThrowIOException(null, "Holds invalid DICOM_AFFECTED_SOP_CLASS_UID", checkAbstractSyntax + " expected: " + abstractSyntax);
			}

			string sopInstanceUID = DAIUtil.GetStringValue(storeCommand, DICOMObjectConstants.DICOM_AFFECTED_SOP_INSTANCE_UID);
			if (sopInstanceUID == null)
			{
				ThrowIOException(null, " C-STORE Request Holds no DICOM_AFFECTED_SOP_INSTANCE_UID.", null);
			}

			string checkSopInstanceUID = DAIUtil.GetStringValue(responseCommand, DICOMObjectConstants.DICOM_AFFECTED_SOP_INSTANCE_UID);
			if (checkSopInstanceUID != null && !sopInstanceUID.Equals(checkSopInstanceUID))
			{
				ThrowIOException(null, "Holds invalid DICOM_AFFECTED_SOP_INSTANCE_UID", checkSopInstanceUID + " expected: " + sopInstanceUID);
			}

			ushort messageID = DAIUtil.GetUInt16Value(storeCommand, DICOMObjectConstants.DICOM_MESSAGE_ID);
			ushort checkMessageID = DAIUtil.GetUInt16Value(responseCommand, DICOMObjectConstants.DICOM_MESSAGE_ID_BEING_RESPONDED_TO);
			// The message ID being responded to is required to equal the request's ID; a missing
			// value in the response is not treated specially here.
			if (messageID != checkMessageID)
			{
				ThrowIOException(null, "Holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO", "[" + Zentevik.EvvaVex.Private.Base.Utilities.Convert.ToHexString(checkMessageID, 4, true) + "] expected: [" + Zentevik.EvvaVex.Private.Base.Utilities.Convert.ToHexString(messageID, 4, true) + "]");
			}

			ushort dataType = DAIUtil.GetUInt16Value(responseCommand, DICOMObjectConstants.DICOM_COMMAND_DATA_SET_TYPE);
			bool isPending = DICOMStatusHandling.DicomStatusClassIsPending(responseCommand);
			// A pending status must come with a data set and any other status without one; either
			// mismatch is rejected.
			if ((dataType != DICOMObjectConstants.NO_COMMAND_DATA_SET_PRESENT && !isPending) || (dataType == DICOMObjectConstants.NO_COMMAND_DATA_SET_PRESENT && isPending))
			{
				ThrowIOException(null, "Holds invalid DICOM_COMMANDGROUP_DATA_SET_TYPE", "[" + Zentevik.EvvaVex.Private.Base.Utilities.Convert.ToHexString(dataType, 4, true) + "], because isPending is " + isPending);
			}
			// The final status is reported only after every structural check has passed.
			DICOMStatusHandling.DicomReportStatus(this, false, responseCommand, true, false, false, false);
		}

		/// <summary>
		/// This method gets the object type, for the supported SOP Class UIDs by DICOM
		/// connectivity.
		/// </summary>
		/// <param name="sopClassUID"></param>
		/// <returns></returns>		
		private string GetObjectTypeForSOPClassUID(string sopClassUID)
		{
			// Returns null for a null or unknown UID; the first mapping table takes precedence
			// over the second.
			string objtype = null;
			if (sopClassUID != null)
			{
				// First look into SOI(P) Info Object mapping with object type.
				objtype = (string) DICOMSOPConstants.sopToPIIMObjectHash[sopClassUID];
				if (objtype == null)
				{
					// Then look into DICOM Info Object mapping with object type.
					objtype = (string) DICOMSOPConstants.sopToDICOMObjectHash[sopClassUID];
				}
			}
			return objtype;
		}
	}
}
