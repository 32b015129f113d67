/*
 * Ejects the medium behind a configured repository as a one-step job. InitializeSteps reads the
 * repository ID from the in-parameters and sets completion to 1. ExecuteStep loads the repository
 * definition and takes one of two paths. For the removable-media repository class it asks the
 * removable media service to eject the drive. Otherwise it creates a device through the broker,
 * configures and initializes it with the home directory, checks CanEject, ejects and closes the
 * device. Most failures are reported through FailExecution with a status code instead of being
 * thrown.
 */
using System;
using System.ServiceModel;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	public sealed class EjectPerformer : Base.Job.Performer.Performer
	{	
		/// <summary>
		/// Set by InitializeSteps and read by ExecuteStep, so ExecuteStep depends on a successful
		/// InitializeSteps run.
		/// </summary>
		private string repositoryUID;
		
		public EjectPerformer() : base()
		{	
			name = "EjectPerformer";
		}

		protected override void InitializeSteps()
		{
			if (!VerifyInParametersOk())
			{
				return;
			}

			repositoryUID = DAIUtil.GetStringValue(InParameters, TagConstants.REPOSITORY_ID);
			
			if (null == repositoryUID)
			{
				Log.LogUserRecoverableError(LogEvent.eject, "In-parameters not complete: missing Source Repository ID");				
				FailExecution(StatusCode.ERR_INPARS, ErrorCode.INTERNAL_ERROR);
				return;
			}
			
			// A completion of 1 makes the whole eject a single ExecuteStep call.
			SetCompletion(1);
		}
		
		protected override void ExecuteStep()
		{
			ConfigurationAccessLayer configurationAccessLayer = null;
			try
			{
				configurationAccessLayer = Factory.ConfigurationAccessLayer;
			}
			catch (Exception e)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Failed to create access layer", e);
				// Unlike the other failures here, a failing access layer is rethrown wrapped in
				// FailException instead of being reported through FailExecution.
				throw new FailException("Failed to create access layer", e);
			}

			IDataObject repConfig = configurationAccessLayer.GetRepositoryDefinition(repositoryUID);
			// FailExecution is followed by a return, so the reads of repConfig below run only when
			// it is set.
			if (null == repConfig)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Failed to get configuration for Repository : " + repositoryUID + " ; ");
				FailExecution(StatusCode.ERR_CONFIGURATION);
				return;
			}

			String classname = DAIUtil.GetStringValue(repConfig, TagConstants.REPOSITORY_CLASS_NAME);
			// The class name match ignores case and uses the invariant culture; a null or empty
			// class name falls through to the broker device path below.
			if (!string.IsNullOrEmpty(classname) && classname.Equals("DICOMRemovableMediaRepository", StringComparison.InvariantCultureIgnoreCase))
			{
			// RMS specific code starts here
				string driveName = DAIUtil.GetStringValue(repConfig, 805376089u);
				// The service is looked up by this performer's type name; a null service fails
				// with RMS_ERROR and does not fall back to the device path.
				IMediaManagementService rmsService = (IMediaManagementService) ServiceCreation.GetService( GetType().Name, "RemovableMediaService" );
				if (rmsService != null)
				{
					try
					{
						rmsService.EjectMedia(driveName);
					}
					catch (Exception ex) 
					{
						Log.LogNonRecoverableError(LogEvent.eject, "Cannot Eject the device: " + repositoryUID, ex);	
						FailExecution(ModalityStatus.RMS_ERROR);
					}
				}
				else
				{
					FailExecution(ModalityStatus.RMS_ERROR);
				}
				//RMS specific code ends here
				return;
			}
			// Non-removable path: the native broker context derived from the repository definition
			// selects the broker that creates the device.
			String brokerContext = ConfigUtil.DetermineNativeBrokerContext(repConfig);
			if (null == brokerContext)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Can't obtain device context for repository" + repositoryUID);
				FailExecution(ErrorCode.ERR_CONFIGURATION);
				return;
			}
			
			IDevice device = (IDevice) Broker.GetBroker(brokerContext).CreateInstance(DefinitionMap.IDEVICE);
			if (null == device)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Can't obtain device obtect for repository " + repositoryUID);
				FailExecution(ErrorCode.ERR_CONFIGURATION);
				return;
			}
			
			// IEject is required; IConfiguration and IIOControl are optional and are checked
			// separately below.
			if (!(device is IEject))
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Repositry " + repositoryUID + "does not support Eject.");
				FailExecution(ErrorCode.ERR_CONFIGURATION);
				return;
			}
			
			// The configured home directory serves as the device name passed to Init.
			string deviceName = this.GetDeviceName(repConfig);
			
			try
			{
				// Configuration data is handed to the device before Init, so the device already
				// has it when it is initialized.
				if (device is IConfiguration)
				{
					((IConfiguration)device).ConfigurationData = repConfig;
				}
				
				device.Init(deviceName, -1);				
			}
			catch (IOException e)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Repositry " + repositoryUID + "does not exist.", e);
				
				FailExecution(StatusCode.ERR_PATH_NOT_FOUND);
				return;
			}

			try
			{
				// A device that refuses to eject gets the same status as an IOException thrown
				// during the eject.
				bool canEject = ((IEject) device).CanEject();
				if (!canEject)
				{
					Log.LogNonRecoverableError(LogEvent.eject, "Failed to Eject the medium");
					FailExecution(StatusCode.ERR_PATH_NOT_FOUND);
				}
				else
				{
					((IEject) device).Eject();
				}
			}
			catch (IOException e)
			{
				Log.LogNonRecoverableError(LogEvent.eject, "Failed to Eject the medium", e);
				FailExecution(StatusCode.ERR_PATH_NOT_FOUND);
			}
			finally
			{
				// Close runs in the finally block whether the eject succeeded, was refused or
				// threw; a failing close is only logged as a warning, so the step's outcome stays
				// as set.
				if (device is IIOControl)
				{
					try
					{
						((IIOControl) device).Close();
					}
					catch(IOException e)
					{
						Log.LogWarning(LogEvent.eject, "Failed to close the device", e);
					}
				}
			}
		}
		
		private string GetDeviceName(IDataObject repConfig)
		{
			string retval = null;
			retval = ConfigUtil.GetConfigStringValue(repConfig, TagConstants.HOME_DIR, false);
			return retval;
		}

		// ReleaseResources()
		protected override void ReleaseResources(int newStatus)
		{
			// Adds nothing to the base cleanup; the device is closed in ExecuteStep's finally
			// block.
			base.ReleaseResources(newStatus);
		}
	}
}
