/*
 * Sends a single DICOM event report request to a target repository. InitializeSteps reads the
 * target repository id and the event fields from the in-parameters and connects to that
 * repository. It sets completion to 1 only when the connection implements IEventReport.
 * ExecuteStep then sends the request with the stored values, and ReleaseResources closes the
 * connection.
 */
using System;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>Class which sends the event report to  
	/// the specified Dicom Node through a Pdu-Connector
	/// </summary>
	public class EventReportPerformer:Base.Job.Performer.Performer 
	{
		
		private IDataRepositoryConnection connection;
		private string affectedSOPClassUID;
		private string affectedSOPInstanceUID;
		private int eventTypeID;
		private IDataObject nEventInformation;
		
		
		/// <summary>Constructor</summary>
		public EventReportPerformer()
		{
			name = "EventReportPerformer";
		}

		
		protected override void InitializeSteps()
		{
			
			if (!VerifyInParametersOk())
			{
				return;
			}
			IDataObject inParams = InParameters;
			string destinationRepositoryID = null;
			try 
			{
				// A missing target id fails with (8, 4103); a missing SOP class UID, or any
				// exception while reading, fails with code 2.
				destinationRepositoryID = DAIUtil.GetStringValue(inParams, 805380097u);
				if (destinationRepositoryID == null)
				{
					Log.LogUserRecoverableError(LogEvent.neventReport, "The inParams does not contain TARGET REPOSITORY ID");
					FailExecution(8, 4103);
					return;
				}
				
				affectedSOPClassUID = DAIUtil.GetStringValue(inParams, 2u);
				if (affectedSOPClassUID == null)
				{
					Log.LogUserRecoverableError(LogEvent.neventReport, "Affected SOPClassUID not specified");
					FailExecution(2);
					return;
				}
				// The instance UID, event type and event information get no checks here and reach
				// SendEventReportRequest exactly as read.
				affectedSOPInstanceUID = DAIUtil.GetStringValue(inParams, 4096u);
				eventTypeID = DAIUtil.GetUInt16Value(inParams, 4098u);
				nEventInformation = DAIUtil.GetDataObjectValue(inParams, 805377029u);
			}
			catch (Exception e) 
			{
				Log.LogNonRecoverableError(LogEvent.neventReport, "inparameters not OK : " + e.GetType().FullName, e);
				FailExecution(2);
				return;
			}
			IDataRepositoryFactory repFactory = Factory.DataRepositoryFactory;
			IDataRepository destinationRepository = repFactory.CreateDataRepository(destinationRepositoryID);
			
			// Role reversal for the affected SOP class is requested on the repository before
			// ConnectToRepository, so it is in place when the connection opens.
			if(destinationRepository is IRequestRoleReversal)
			{
				((IRequestRoleReversal)destinationRepository).RequestScuScpRoleReversal(affectedSOPClassUID);
			}
			connection = destinationRepository.ConnectToRepository();
			// Completion is set only after this check passes, and ExecuteStep relies on that
			// because it casts the connection without checking.
			if(!(connection is IEventReport))
			{
				Log.LogNonRecoverableError(LogEvent.neventReport, "Unable to send the Event Report RequestConnection does not implement IEventReport");
				FailExecution(2);
				return;
			}
			else 
			{
				SetCompletion(1);
			}
		}//end of initializeSteps
		
		protected override void ExecuteStep()
		{
			( ( IEventReport ) connection ).SendEventReportRequest(  affectedSOPClassUID,  affectedSOPInstanceUID,  eventTypeID,  nEventInformation );
		}//end of executeSteps
		
		
		protected override void ReleaseResources (int newStatus)
		{
			base.ReleaseResources (newStatus);
			// Closed for every new status, then nulled so a second call does not close it again.
			if( connection != null) 
			{
				connection.CloseRepositoryConnection ();
				connection = null;
			}
		}
	}//end of class

}//end of namespace
