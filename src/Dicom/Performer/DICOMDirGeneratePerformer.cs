/*
 * Builds a DICOMDIR in the home directory of one repository as a single-step performer.
 * InitializeSteps reads the repository id and an optional home directory override from the
 * in-parameters, then sets completion to 1. ExecuteStep opens the repository connection on first
 * use and applies the override and build context. It then asks the connection to generate the
 * DICOMDIR, with progress coming back through ReportProgress. ExecuteAbort forwards an abort to
 * the connection, and ReleaseResources closes the connection for any status except 2.
 */
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer


{
	/// <summary>Generates a DICOMDIR for the home directory of a repository.</summary>
	
	public sealed class DICOMDirGeneratePerformer: Base.Job.Performer.Performer, IProgressListener
	{
		/// <summary>
		/// Created by ExecuteStep only while null, then reused; only ReleaseResources clears it.
		/// </summary>
		IDataRepositoryConnection repConnection;
		private string repositoryId;
		/// <summary>
		/// Optional; when null, ExecuteStep uses the DICOM home directory the repository already
		/// has.
		/// </summary>
		private string overrulingHomeDir;
		
		/// <summary>Constructor </summary>
		
		public DICOMDirGeneratePerformer ()
		{
			name = "DICOMDirGeneratePerformer";
		}
		
		
		protected override void InitializeSteps ()
		{
			// These early returns skip SetCompletion, so completion stays unset when the
			// in-parameters are rejected.
			if (!VerifyInParametersOk ()) 
			{
				return;
			}
			
			string reposId = DAIUtil.GetStringValue(InParameters, 805380101u);
			if (reposId == null) 
			{
				Log.LogNonRecoverableError( LogEvent.DICOMDIRGenerate, "No SOURCE_REPOSITORY_ID specified" );
				FailExecution (8, 4103);
				return;
			}
			repositoryId = reposId;
			overrulingHomeDir = DAIUtil.GetStringValue(InParameters, 805376036u);
			if (repositoryId == null) 
			{
				Log.LogUserRecoverableError( LogEvent.DICOMDIRGenerate, "In-parameters not complete: missing SOURCE_REPOSITORY_ID" );
				FailExecution (8, 4103);
				return;
			}
			
			// One step, because the whole DICOMDIR comes from a single DicomDirGenerate call.
			SetCompletion( 1 );
		}
		
		
		protected override void ExecuteStep ()
		{
			IDataRepository rep = null;
			
			string homeDir = "<home>";
			// The home directory override and the build context are set on the repository before
			// ConnectToRepository, so the new connection is opened with them in place.
			if ( repConnection == null ) 
			{
				IDataRepositoryFactory repFactory = Factory.DataRepositoryFactory;
				rep = repFactory.CreateDataRepository ( repositoryId );
				IDICOMHomeDir homeDirI = rep as IDICOMHomeDir;
				if (homeDirI != null) {
					if (overrulingHomeDir != null) {
						homeDirI.DICOMHomeDir = overrulingHomeDir;
						homeDir = overrulingHomeDir;
					}
					else {
						homeDir = homeDirI.DICOMHomeDir;
					}
					homeDirI.DICOMDirOpenContext = Zentevik.EvvaVex.Private.Interfaces.Dicom.DICOMDirContext.build;
				}
				else {
					Log.LogUserRecoverableError(LogEvent.DICOMDIRGenerate, repositoryId + " does not implement IDICOMHomeDir.");
				}
				repConnection = rep.ConnectToRepository ();
			}
 			
			bool doCreateNewDICOMDIR = true;
			
			string action = doCreateNewDICOMDIR ? "create" : "extend";
			
			try 
			{
				if (LogEvent.DICOMDIRGenerate.isOn) 
				{
					Log.LogInfo(LogEvent.DICOMDIRGenerate, "Going to " + action + " DICOMDIR from " + homeDir);
				}
 				
				// Only connections that implement this interface can build the DICOMDIR; any other
				// connection is logged and the run fails with code 1.
				if( repConnection is Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media.IDICOMDirGenerate)
				{
					( ( Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media.IDICOMDirGenerate )repConnection).DicomDirGenerate(homeDir, this);
				}
				else
				{
					Log.LogUserRecoverableError(LogEvent.DICOMDIRGenerate, "No IDICOMDirGenerate interface in '" + repositoryId + "'.");
					FailExecution( 1 );
				}
			}
			catch(System.IO.IOException exception) 
			{
				// Only IOException becomes a failed execution here; other exceptions propagate out
				// of ExecuteStep.
				Log.LogUserRecoverableError(LogEvent.DICOMDIRGenerate, "Could not " + action + " DICOMDIR for " + homeDir, exception );
				FailExecution ( exception );
			}
		}
		
		
		protected override void ExecuteAbort ()
		{
			base.ExecuteAbort();
			if ( repConnection is Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMDataRepositoryConnection ) 
			{
				(( Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMDataRepositoryConnection )
					repConnection).Abort();
			}
		}
		
		
		protected override void ReleaseResources (int newStatus)
		{
			base.ReleaseResources (newStatus);
			// With status 2 the connection stays open; with any other status it is closed and
			// nulled, so a later ExecuteStep opens a fresh one.
			if ( newStatus != 2 )
			{
				if( repConnection != null ) 
				{
					repConnection.CloseRepositoryConnection ();
					repConnection = null;
				}
			}
		}
		
		public void ReportProgress ( float progress ) 
		{
			// The performer passes itself as the listener to DicomDirGenerate, so each reported
			// value becomes UserProgress unchanged, with no scaling.
			UserProgress = progress;
		}

	}   // end class DICOMDirGeneratePerformer
}
