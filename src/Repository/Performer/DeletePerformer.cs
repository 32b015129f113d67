using System;
using System.IO;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Job.StepExecutor;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	/// <summary>
	/// Performer that deletes the selected objects from a repository.
	/// </summary>
	public sealed class DeletePerformer : Base.Job.Performer.Performer
	{	
		/// <summary>
		/// Failure code reported when the removable medium is absent, on connect or on delete.
		/// </summary>
		private const int ErrMediaNotPresent = 7;

		private IDataRepositoryConnection repConnection = null;
		private string[] selectedROIDs = null;
		private string repositoryId;
		private IDataRepository dataRepository = null;
		private bool auditTrailOn;
		private AuditTrailRecordGenerator auditTrailRecordGenerator;

		
		// the list of IConnectionPlugins are loaded from the RepDef's IConPlugInsItems
		private ArrayList iConPlugIns = new ArrayList();
		
		/// <summary>
		/// Initializes a new instance of the DeletePerformer class.
		/// </summary>
		public DeletePerformer()
		{	
			name = "DeletePerformer";
		}

		/// <summary>
		/// Initialize the performer, i.e. initialize the RP.
		/// </summary>
		protected override void InitializeSteps()
		{
			// When the in-parameters fail verification, no completion count is set and no
			// connection is opened.
			if (!VerifyInParametersOk()) 
			{
				return;
			}

			string[] roids;
			
			string repositoryID = DAIUtil.GetStringValue(InParameters, TagConstants.REPOSITORY_ID);		
			roids = DAIUtil.GetDataROIDArrayValue(InParameters, TagConstants.SELECTED_ROIDS);
			if ( repositoryID == null || roids == null )
			{
				Log.LogUserRecoverableError(LogEvent.delete, 
					"In-parameters not complete: missing" + (repositoryID == null ? " REPOSITORY_ID" : "")
					                                      + (roids == null ? " SELECTED_ROIDS" : ""));	
				FailExecution(StatusCode.ERR_INPARS, ErrorCode.INTERNAL_ERROR);
				return;
			}
			repositoryId = repositoryID;
			selectedROIDs = roids;

			int nrROIDs = selectedROIDs.Length;
		    
			// An empty SELECTED_ROIDS array fails the job; zero steps would leave nothing to
			// delete.
			if ( nrROIDs <= 0 )
			{
				Log.LogUserRecoverableError(LogEvent.delete, "No ROIDs in SELECTED_ROIDS in-parameter.");
				FailExecution(StatusCode.ERR_INPARS, ErrorCode.ERR_INTERNAL);
				return;
			}

			ConfigurationAccessLayer configurationAccessLayer = Factory.ConfigurationAccessLayer;

			IDataObject repConfig = configurationAccessLayer.GetRepositoryDefinition(repositoryId);

			// Only the media-not-present failure is handled here; any other FailException from
			// connecting propagates out of initialization.
			if ( repConnection == null )
			{
				IDataRepositoryFactory dataRepositoryFactory = Factory.DataRepositoryFactory;

				dataRepository = dataRepositoryFactory.CreateDataRepository(repositoryId);
				try
				{
					repConnection = dataRepository.ConnectToRepository();
				}
				catch (FailException fue)
				{
					if (fue.InnerException is MediaNotPresentException)
					{
						Log.LogFailed(LogEvent.delete, "Could not connect to repository. ", fue);
						FailExecution(ErrMediaNotPresent);	
					}
					else
						throw;
				}
			}

			// One step per ROID; ExecuteStep uses Progress as the index into selectedROIDs, so
			// Progress runs from 0 to nrROIDs - 1.
			SetCompletion(nrROIDs);

			// Plugins are created on the same connection and disposed in ReleaseResources only
			// when that connection is non-null.
			iConPlugIns = PluginUtil.InitConnectionPlugin( repConfig, repositoryId, dataRepository, repConnection, TagConstants.DELETE );

			auditTrailOn = AuditTrailUtil.IsAuditEnabled;
			if ( auditTrailOn )
			{
				string auditMessageID = AuditTrailUtil.DicomInstancesDeletedObject;
				// On an archive node the audit message ID becomes the study-deleted one instead of
				// the instance-deleted one.
				if ( AuditTrailUtil.LocalNodeIsArchive )
				{
					auditMessageID = AuditTrailUtil.StudyDeletedObject;
				}
				auditTrailRecordGenerator = new AuditTrailRecordGenerator( auditMessageID );
				auditTrailRecordGenerator.ObjectAction = "Delete";
			}
		}

		/// <summary>
		/// Perform one step of the job
		/// 
		/// For delete worker we assume only one delete per ROID(current implementation)
		/// There should be no "hierarchical" delete as the upper level (Patient/study/Series) 
		/// In case if the DataObject Deleting instance is not persistent we FailExecution
		/// </summary>
		protected override void ExecuteStep() 
		{
			// Reconnects when the first connect failed or the connection was released; errors here
			// are not caught.
			if (repConnection == null)
			{
				IDataRepositoryFactory dataRepositoryFactory = Factory.DataRepositoryFactory;
				dataRepository = dataRepositoryFactory.CreateDataRepository(repositoryId);
				repConnection = dataRepository.ConnectToRepository();
			}

			// For example, with 3 ROIDs the steps delete selectedROIDs[0], [1] and [2] in turn.
			int index = Progress;
			string roid = selectedROIDs[index];
			
			try
			{
				if (Zentevik.EvvaVex.Private.Base.Utilities.Logging.LogEvent.delete.isOn)
				{
					Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.delete,   "Going to delete " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid));
				}
				
				// The direct by-ROID delete is used only when auditing is off, because auditing
				// needs the object loaded first to extract its hierarchy attributes.
				if ( repConnection is IPkgDataDelete && !auditTrailOn)
				{	// audit not needed for this private interface
					( (IPkgDataDelete) repConnection).DeleteObjectByRoid(roid);
				}
				else if( repConnection is IDataDelete ) 
				{
					IPersistentDataObject deletingObject = null;
					try 
					{
						deletingObject = (IPersistentDataObject) repConnection.AccessObject( roid );
					} 
					catch ( FailException e) 
					{ // if the deleting instance was not found
						
						// Only the part of the ROID before the first chain separator is logged; a
						// ROID without that separator makes IndexOf return -1 and Substring throw.
						Log.LogUserRecoverableError(LogEvent.delete, "Couldn't  delete " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid.Substring(0, roid.IndexOf(RoidBuilder.chainSeparator))), e);
						FailExecution( StatusCode.ERR_INROID );
					}

					// Stays null when AccessObject failed above, so nothing is deleted for this
					// ROID.
					if ( deletingObject != null ) 
					{
						if ( auditTrailOn )
						{	// determine what to report for audit trail record
							auditTrailRecordGenerator.ExtractAttributesInHierarchy((IHierarchicalDataObject) deletingObject);
						}
						((IDataDelete) repConnection).DeleteObject( deletingObject );
					}
				}
				else 
				{
					
					if (Zentevik.EvvaVex.Private.Base.Utilities.Logging.LogEvent.delete.isOn)
					{
						Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.delete, "No IPkgDataDelete/IDataDelete interface in '" + repositoryId + "'.");
					}
					
					FailExecution( StatusCode.ERR_INT_NOTIMP );
				}
			}
			catch (NotPresentException e)
			{
				Log.LogUserRecoverableError(LogEvent.delete, "Couldn't delete " + PatientAnonymization.AnonymizePatientInfoForDeployment(roid), e);
				FailExecution(StatusCode.ERR_ALREADY_DONE);
			}
			catch( InProtectedException e)
			{
				Log.LogUserRecoverableError(LogEvent.delete, "Couldn't  delete '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid), e);
				 
				// The sub-status is written to the out parameters only for this exact error and
				// sub-error pair, and before FailExecution is called.
				if ( ( e.ErrorCode == ErrorCode.ERR_INTERNAL ) && ( e.SubErrorCode == SubErrorCode.DELETE_IN_PROTECTED) )
				{
				  // Set the SubStatusCode = ERR_INTERNAL, INTERP_DELETE_OLDEST 
				  // for use by the JStatus performer. Note that this must be done;
				  // before calling FailExecution. Also, only set the ERR_INTERNAL code
				  // if the sub error code is for DELETE_IN_PROTECTED.
				  SetSubStatusCode( SubErrorCode.DELETE_IN_PROTECTED );
				}
				  
				FailExecution( ErrorCode.ERR_INTERNAL );
			}
			catch (FailException fue)
			{
				if (fue.InnerException is MediaNotPresentException)
				{
					Log.LogUserRecoverableError(LogEvent.delete, "Couldn't delete ;" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid), fue);
					FailExecution(ErrMediaNotPresent);
				}
				else
					throw;
			}
			
		}

		// SetSubStatusCode()
		public void SetSubStatusCode( int subStatusCode )
		{
			// get out parameters
			IDataObject outParameters = (IDataObject) OutParameters;

			// create new if out parameters not created yet
			if ( outParameters == null ) 
			{
				// Out parameters are created lazily, so an earlier value set on them is kept and
				// only SUB_ERR_CODE is overwritten.
				outParameters = DataItemsFactoryUtil.CreateIDataObject((Broker) null);
				
				// set operational definition
				outParameters.Init(OpDefMap.DeleteFileOutParams);
			}

			// set subErrorCode in the out parameters
			DAIUtil.SetInt32Value(outParameters, TagConstants.SUB_ERR_CODE, subStatusCode );

			// set out parameters
			OutParameters = outParameters;
		}

		/// <summary>
		/// Release any opened resource
		/// </summary>
		protected override void ReleaseResources(int newStatus)
		{
			// The base release runs first, then the connection and plugins are released here.
			base.ReleaseResources(newStatus);

			if (repConnection != null)
			{
				repConnection.CloseRepositoryConnection();
				if (iConPlugIns != null)
				{
					PluginUtil.DisposePlugins( iConPlugIns );
				}
				repConnection = null;
			}
			// The audit record is written at release time, so it covers every ROID extracted
			// during the steps.
			if ( auditTrailOn )
			{	// determine what to report for audit trail record
				switch ( newStatus )
				{
					case StepStatus.EXECUTION_SUCCESS:
						auditTrailRecordGenerator.EventOutcomeIndicator = AuditTrailUtil.SUCCESS;
						break;
					// Only an execution error is audited as a major failure; cancelled and any
					// other status are recorded as success.
					case StepStatus.EXECUTION_ERROR:
						auditTrailRecordGenerator.EventOutcomeIndicator = AuditTrailUtil.OUTCOME_MAJOR_FAILURE;
						break;
					case StepStatus.EXECUTION_CANCELED:
						auditTrailRecordGenerator.EventOutcomeIndicator = AuditTrailUtil.SUCCESS;
						break;
					default:
						auditTrailRecordGenerator.EventOutcomeIndicator = AuditTrailUtil.SUCCESS;
						break;
				}
				
				// generate the audit trail record(s)
				AuditTrailUtil.Audit( this.AuditTrailComponent,	auditTrailRecordGenerator.ConstructAuditTrailRecords() );
			}
		}

		#region IO Size Estimation methods

		// PerformSizeEstimation()
		public void PerformSizeEstimation( string homeDir )
		{
			
			// Does nothing without a home directory or an open connection.
			if ( ( homeDir != null) && ( repConnection != null) )
			{
				if ( !homeDir.EndsWith( "\\" ) )
				{
					homeDir = homeDir + "\\";
				}
				
				// Evaluate size of original DICOMDIR file
				string dicomDIRPath;
				long deviceImageFileLength = 0;
				try
				{
					dicomDIRPath = homeDir + "DICOMDIR";
					if ( File.Exists( dicomDIRPath ) )
					{
						FileInfo dicomDIRFileInfo = new FileInfo( dicomDIRPath );
						deviceImageFileLength = dicomDIRFileInfo.Length;
					}
					else
					{
						return; // proceed with "optimistic" (unchecked) assumption of enough space
					}
				}
				catch (Exception)
				{
					return; // proceed with "optimistic" (unchecked) assumption of enough space
				}
				
				// get capacity 
				long capacity = ( (IDataRepositoryAdmin) repConnection).BulkCapacity;
				float freeSpaceInPc = ( (IDataRepositoryAdmin) repConnection).BulkFree;
				// BulkFree is a percentage; for example, a 1000000-byte capacity at 25.5 percent
				// gives 255000 bytes free.
				long freeSpace = (long) (capacity * freeSpaceInPc) / 100;

				// Fails when free space is below the current DICOMDIR size, taking that size as
				// the space needed for the new file.
				if ( freeSpace < deviceImageFileLength )
				{
					throw new NotEnoughResourcesException( "Not enough space to write new DICOMDIR file to targetRepository");
				}
			}
		} // ends PerformSizeEstimation()

		#endregion // ends "IO Size Estimation methods"

	}
}
