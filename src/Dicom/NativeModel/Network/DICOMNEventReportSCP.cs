using System;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
	/// <summary>
	/// N-EVENT-REPORT SCP is implemented as a single DICOM native protocol element. 
	/// The class has one method SendEventReportRequest() which sends the
	/// N Event report request message, and in the same call waits for the corresponding
	/// N Event report response message.
	/// </summary>
	public class DICOMNEventReportSCP: DICOMNativeBase, IEventReport
	{
		private IDataObject configurationData = null;	
		/// <summary>
		/// Static, so message ids are shared by all instances; a ushort wraps back to 0 after
		/// 65535.
		/// </summary>
		private static ushort sequenceNr = 0;
		private DICOMNServiceDataObject requestCommand = null;

		/// <inheritdoc cref="IEventReport"/>
		public virtual IDataObject ConfigurationData
		{
			get
			{
				return configurationData;
			}
			set
			{
				configurationData = value;
			}
		}
        
		/// <summary>
		/// Send DICOM N event request message to SCU and wait for the result. Also check if we received a
		/// valid and matching response.
		/// </summary>
		/// <param name="affectedSOPClassUID"> the AffectedSOPClassUID of the N Event Report
		/// </param>
		/// <param name="eventTypeID"> the EventTypeID of the N Event Report
		/// </param>		
		/// <param name="affectedSOPInstanceUID"> the AffectedSOPInstanceUID of the N Event Report
		/// </param>
		/// <param name="eventInformation"> the EventInformation data to pass to the N Service</param>
		public virtual void SendEventReportRequest(string affectedSOPClassUID, string affectedSOPInstanceUID, int eventTypeID, 
			IDataObject eventInformation)
		{
			// create request dataset			
			requestCommand = CreateNEventReportCommand(affectedSOPClassUID,
				affectedSOPInstanceUID, eventTypeID);
            
			// create request information
			IDataObject requestInformation = CreateNEventReportInformation(eventInformation);

			// send request
			WriteDataObject(requestCommand, REQUEST_COMMAND);

			// The command must be written before its data set, and the response is read only after
			// both have been sent.
			WriteDataObject(requestInformation, REQUEST_DATA);

			// wait for response
			ReceiveNEventReportResponse();
		}

		private DICOMNServiceDataObject CreateNEventReportCommand(string affectedSOPClassUID, string affectedSOPInstanceUID, int nEventTypeId)
		{
			DICOMNServiceDataObject commandRequest = null;
			// create report request message
			commandRequest = new DICOMNServiceDataObject();
			commandRequest.Init(null, dictionary);
			// affected SOP class UID (0000,0002)
			((IDataObjectWriteAccess)commandRequest).SetString(0x00000002, 15, -1, new string[] {affectedSOPClassUID});
			// its a request: command field (0000,0100) is N-EVENT-REPORT-RQ
			((IDataObjectWriteAccess)commandRequest).SetUInt16(0x00000100, 3, -1, new ushort[] {0x0100});
			// command data set type (0000,0800): a data set is present
			((IDataObjectWriteAccess)commandRequest).SetUInt16(0x00000800, 3, -1, new ushort[] {0x0102});
			// Incremented before use, so the first message id is 1; the update is not synchronized
			// between threads.
			sequenceNr ++;
			// message id (0000,0110)
			((IDataObjectWriteAccess)commandRequest).SetUInt16(0x00000110, 3, -1, new ushort[] {sequenceNr});
			// AffectedSOPInstanceUID (0000,1000) may be null and this must not be inserted in the DICOM message              
			if(affectedSOPInstanceUID != null)
				((IDataObjectWriteAccess)commandRequest).SetString(0x00001000, 15, -1, new string[] {affectedSOPInstanceUID});			
			// event type id (0000,1002)
			((IDataObjectWriteAccess)commandRequest).SetUInt16(0x00001002, 3, -1, new ushort[] {(ushort)nEventTypeId});
            
			return commandRequest;
		}

		private void ReceiveNEventReportResponse()
		{
			IDataObject responseCommand = DataItemsFactoryUtil.CreateDataObject(null, dictionary, DICOMNativeBase.scpBroker);

			// Only the response command is read; no response data set is read here.
			ReadDataObject((IDataObjectModify)responseCommand, RESPONSE_COMMAND);
			IsValidNEventResponse(responseCommand);
            
			// Reset runs only after successful validation; if validation throws, it is skipped.
			Reset();
		}

		private void IsValidNEventResponse(IDataObject nEventReportResponse)
		{
			// message id (0000,0110)
			ushort requestId = DAIUtil.GetUInt16Value(requestCommand,
				0x00000110u);
			// message id being responded to (0000,0120)
			ushort respondId = DAIUtil.GetUInt16Value(nEventReportResponse,
				0x00000120u);
			// A reply whose message id differs from the last request sent is rejected, because
			// requestCommand holds only the most recent command.
			if (requestId != respondId)
			{
				ThrowIOException(null, "Holds invalid DICOM_MESSAGE_ID_BEING_RESPONDED_TO",
					null);
			}
			// Any status outside the success class, including warnings, counts as a failure here
			// and throws.
			if (!DICOMStatusHandling.DicomStatusClassIsSuccess(nEventReportResponse))
			{
                Log.LogNonRecoverableError(LogEvent.dicomResponse, "N-Event Report Response received is a Failure: ");
				throw new DICOMPeerException("N-Event Report Response received is a Failure: ");
			}
			else
			{
                if (LogEvent.dicomResponse.isOn)
                {
                    Log.LogInfo(LogEvent.dicomResponse, "N-Event Report Response received is a Success");
                }
			}
		}
        
		/// <summary>
		/// </summary>
		/// <param name="eventInformation">IDataObject data which contains the event information, which the EventReportSCP will pass as parameters
		/// with the request. The EventReportSCP guarantees to not alter this object in any way. </param>
		/// <returns>A copy of the eventInformation if not of type IDICOMDataObject </returns>
		private IDataObject CreateNEventReportInformation(IDataObject eventInformation)
		{
			IDataObject nEventReportInformation = null;

			// A DICOM data object is sent as is; any other type is copied into a new
			// DICOMDataObject so the caller's object is never changed.
			if(!(eventInformation is IDICOMDataObject))
			{
				try 
				{
					nEventReportInformation = new DICOMDataObject();

					if(nEventReportInformation != null)
					{
						// we MUST initialize this DataObject, otherwise we will run into trouble
						((IPkgDataObject)nEventReportInformation).Init(eventInformation.Type, dictionary);
						//then copy all the attributes to the object
						((IPkgDataObject)nEventReportInformation).CopyFrom(eventInformation);
					}
				} 
				catch (Exception x) 
				{
					Log.LogNonRecoverableError(LogEvent.dicomResponse, "Unable to create IDataObject while"
						+ "creating copy of Event Report Object, Caught exception: "
						+ x.GetType().FullName, x);
					// Any failure while copying, including a null eventInformation, is rethrown as
					// a FailException wrapping the cause.
					throw new FailException("Unable to create IDataObject while creating a copy of the Event Report Object, Caught exception: "
						+ x.GetType().FullName, x);
				}
			}
			else
			{
				nEventReportInformation = eventInformation;
			}
            
			return nEventReportInformation;
		}
	}
}
