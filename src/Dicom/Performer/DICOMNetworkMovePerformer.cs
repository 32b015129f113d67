using System;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>Performs a move to another DICOM/QIR-SCP</summary>

	public sealed class DICOMNetworkMovePerformer: Base.Job.Performer.Performer
	{
		private IDataRepositoryConnection connection;
		private string[]  selectedROIDs;
		private string sourceRepositoryID;
		private string targetRepositoryID;
		private string sessionStoreID;

		/// <summary>Default constructor</summary>
		public DICOMNetworkMovePerformer ()
		{
			name = "DICOMNetworkMovePerformer";
		}
	
		protected override void InitializeSteps ()
		{
			if (!VerifyInParametersOk ())
				return;
			sourceRepositoryID = null;
			targetRepositoryID = null;
			selectedROIDs = null;
			try 
			{
				sourceRepositoryID = DAIUtil.GetStringValue ( InParameters, 805380101u );
				targetRepositoryID = DAIUtil.GetStringValue ( InParameters, 805380097u );
				selectedROIDs      = DAIUtil.GetDataROIDArrayValue(InParameters, 805380100u);
			}
			catch ( Exception e ) 
			{
				Log.LogNonRecoverableError( LogEvent.move, "inParameters not ok", e );
				FailExecution ( 8, 4099 );
				return;
			}
			if ( selectedROIDs == null || targetRepositoryID == null || sourceRepositoryID == null ) 
			{
				Log.LogUserRecoverableError( LogEvent.move, "In parameters contain insufficient information." );
				FailExecution ( 8, 4103 ); 
				return;
			}
			IConfigurationAccessLayer configRetriever = Factory.ConfigurationAccessLayer;
			// The destination AE title comes from the target repository definition, not from the
			// in-parameters.
			IDataObject configData = configRetriever.GetRepositoryDefinition( targetRepositoryID );
			aeTitle = ( IString ) ConfigUtil.GetConfigAttributeValue ( configData, 
				805376040u, false);
			if ( aeTitle == null ) 
			{
				Log.LogUserRecoverableError( LogEvent.move, "Unable to determine destination AETitle from " + targetRepositoryID );
				FailExecution ( 8, 4102 ); 
				return;
			}
			// Reached only with a non-null array; an empty array fails here with its own error
			// code.
			int numberOfRois = selectedROIDs.Length;
			if ( numberOfRois <= 0 ) 
			{
				Log.LogUserRecoverableError( LogEvent.move, "No selected ROID's" ); 
				FailExecution ( 8, 4100 ); 
				return;
			}
			// One step per ROID; Progress is used as the index of the next ROID to move.
			SetCompletion ( numberOfRois );
			if (connection == null)
			{
				IDataRepositoryFactory repFactory = Factory.DataRepositoryFactory;
				IDataRepository rep = repFactory.CreateDataRepository( sourceRepositoryID );
				if( rep is IDICOMAssociationContext)
				{
					( ( IDICOMAssociationContext )rep).AssociationUsage = AssociationContextConstants.QueryRetrieve;
				}
				connection = rep.ConnectToRepository ();
				SetupUserProgressReporting (connection);
				// The session table id is handed to the connection so its messages are collected
				// and logged on release.
				SessionStoreUtils.CreateSessionTable(this, this.InParameters, out sessionStoreID, out isSessionIdOwner);
				if ( connection is ISessionID )
					((ISessionID)connection).SessionID = sessionStoreID;
			}
		}

		bool isSessionIdOwner = true;
		IString aeTitle;
		
		protected override void ExecuteStep ()
		{
			if( connection != null)
			{
				//Note that this is a synchronous operation; 
				//but a cancel indicate will have to be sent to allow the performer to stop in the middle of a move
				//
				if ( !( connection is IDICOMMove )) 
				{
					if (LogEvent.move.isOn)
					{
						Log.LogInfo( LogEvent.move, "Repository does not implement 'IDICOMMove' interface" ); 
					}
					FailExecution(1);
					return;
				}

				int index = Progress;
				string roid = selectedROIDs [index];
				
				bool result = false;
				try 
				{
					if (LogEvent.move.isOn) 
					{
						Log.LogInfo( LogEvent.move, "Trying to move " + roid + " to " + aeTitle );
					}

					// Synchronous move; a cancel or abort from another thread ends it through an
					// exception handled below.
					result = ( ( IDICOMMove )connection ).Move ( roid, aeTitle );
					if ( !result ) 
					{
						FailExecution ( 1 ); 
					}
				}
				catch ( Zentevik.EvvaVex.Public.Exceptions.InNotAllowedException e )
				{
					// Let's interpret a port_number_not_valid exception as a cancel. This odd special handling a.t.m. is
					// due to how the dicom abstraction module implements its move cancel mechanism: It actually sends
					// an abort request which then here is notified by an exception.
					FailExecution ( e );
				}
				catch (System.IO.IOException)
				{
					FailExecution ( 4096 );
				}
				catch ( CancelledException e ) 
				{
					FailExecution ( e );
				}
				if ( !result && LogEvent.move.isOn)
				{
					Log.LogInfo( LogEvent.move, "Failed to move " + roid + " to " +  aeTitle );
				}
				if ( result )
				{
					// Progress at the end of this ROID, e.g. after the second of 4 ROIDs this is
					// (1 + 1) / 4 = 0.5.
					roidProgress = (Progress + 1f) / Completion;
					UserProgress = roidProgress;
				}
			}
		}		
		
		protected override void ReleaseResources (int newStatus)
		{
			if ( connection is ISessionID && sessionStoreID != null && isSessionIdOwner )
			{
				// Session messages are logged and the table removed before base release, for every
				// final status.
				SessionStoreUtils.LogAllMessagesInSessionTableToService(sessionStoreID, newStatus);
				SessionStore.Instance.RemoveSessionTable(sessionStoreID);
				sessionStoreID = null;
			}
			base.ReleaseResources (newStatus);
			// The connection is closed only for statuses 3 and 4 and kept otherwise.
			if ( newStatus == 3 || newStatus == 4 ) 
			{
				if( connection != null ) 
				{	
					connection.CloseRepositoryConnection ();
					connection = null;
				}
			}
		}
		
		protected override void ExecuteAbort ()
		{
			//Called when client requests requested abort
			base.ExecuteAbort();
			Log.LogUserRecoverableError( LogEvent.move,"Executing requested Move Abort (abort association)");
			if ( connection != null ) 
			{
				try 
				{
					( ( ICancelDICOMMove )connection ).AbortMove ();
				}
				catch ( Exception e ) 
				{
					if ( LogEvent.move.isOn ) 
					{
						Log.LogInfo( LogEvent.move,"Executing requested Move Abort resulted in exception:" + e.GetType().FullName,e);
					}
				}
			}
		}
		
		public override void CancelRequest ()
		{
			//Called when client requests requestCancel
			base.CancelRequest ();
			Log.LogUserRecoverableError( LogEvent.move, "Executing requested Move-Cancel" );
			if ( connection != null ) 
			{
				try 
				{
					((ICancelDICOMMove) connection) .CancelMove ();
				}
				catch ( Exception e ) 
				{
					if ( LogEvent.move.isOn ) 
					{
						Log.LogInfo( LogEvent.move,"Executing requested Move-Cancel resulted in exception:" + e.GetType ().FullName, e );
					}
				}
			}
		}

		//The default make progress of the based performer doesnt work since the steps are defered
		//from the start to avoid lockup in remote DICOM nodes. 
		protected override void DefaultUserProgressCalculation()
		{
			//Leave it to SetupUserProgress... to compute
		}

		//Compute user feedback from close to close, each for each file processed.
		//We don't have an exact value for progress within a move process. This is computed from
		//close to close, ie for each roid that is processed and done.
		float roidProgress;
		private void SetupUserProgressReporting(IDataRepositoryConnection connection)
		{
			if( connection is ISetProgressListener)
			{
				((ISetProgressListener)connection).ProgressListener = new ProgressListener(this);
			}
		}

		private class ProgressListener : IProgressListener
		{
			DICOMNetworkMovePerformer movePerformer;
			public ProgressListener(DICOMNetworkMovePerformer networkMovePerformer)
			{
				movePerformer = networkMovePerformer;
			}

			public void ReportProgress(float progress)
			{
				// Adds the fraction within the current move, scaled to one ROID, e.g. 0.5 + 0.5 /
				// 4 = 0.625.
				float userProgress = movePerformer.roidProgress + (progress / movePerformer.Completion);
				movePerformer.UserProgress = userProgress;
			}
		}
	}
}
