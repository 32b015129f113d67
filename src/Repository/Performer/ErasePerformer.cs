/*
 * Erases the medium behind a configured repository as a one-step job. InitializeSteps reads the
 * repository ID from the in-parameters, loads the repository definition into configData and keeps
 * its home directory as deviceName. ExecuteStep uses the definition's native broker context to
 * create both a device and a data repository, and connects to the repository. It then initializes
 * the device and formats it using deviceName. For a DICOM media connection it then reinitializes
 * the admin data as empty and closes the connection. The device is closed afterwards if it
 * supports IIOControl.
 */
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
using System;
using Zentevik.EvvaVex.Private.Base.Utilities;
namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using global::Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
    using global::Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using global::Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using global::Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using global::Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using global::Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

    public sealed class ErasePerformer : Base.Job.Performer.Performer
    {
        /// <summary>
        /// Filled by InitializeSteps from the repository definition and used by ExecuteStep for
        /// Init and Format.
        /// </summary>
        private string deviceName;
        private IDataObject configData;

        public ErasePerformer() : base()
        {
            name = "ErasePerformer";
            // Completion is set to one step in the constructor, not in InitializeSteps.
            SetCompletion(1);
        }

        protected override void InitializeSteps()
        {
            VerifyInParametersOk();
            string repositoryID = DAIUtil.GetStringValue(InParameters, TagConstants.REPOSITORY_ID);
            if (repositoryID == null)
            {
                // A missing repository ID, an unknown repository and a missing home directory all
                // fail with ERR_INROID.
                Log.LogUserRecoverableError(LogEvent.erase, "missing REPOSITORY ID");
                FailExecution(StatusCode.ERR_INROID);
                return;
            }
            GetConfigData(repositoryID);

            if (configData == null)
            {
                Log.LogUserRecoverableError(LogEvent.erase, "repositoryID not found: " + repositoryID);
                FailExecution(StatusCode.ERR_INROID);
                return;
            }
            
            string deviceName = GetDeviceName();
            // Both a null and an empty home directory are rejected.
            if (deviceName == null || deviceName.Length == 0)
            {
                Log.LogUserRecoverableError(LogEvent.erase, "missing or invalid HomeDir: " + SystemConstants.eol + configData);
                FailExecution(StatusCode.ERR_INROID);
                return;
            }

            this.deviceName = deviceName;
        }

        protected override void ExecuteStep()
        {
            // The broker context is derived from configData once here for the device and again
            // below for the data repository.
            IDevice device = (IDevice)Broker.GetBroker(ConfigUtil.DetermineNativeBrokerContext(configData)).CreateInstance(DefinitionMap.IDEVICE);
            if (!(device is IFormat))
            {
                Log.LogNonRecoverableError(LogEvent.erase, "Repositry " + deviceName + "does not support Erase.");
                FailExecution(StatusCode.ERR_CONFIGURATION);
            }
            IDataRepository dataRepository = (IDataRepository)Broker.GetBroker(ConfigUtil.DetermineNativeBrokerContext(configData)).CreateInstance(DefinitionMap.IDATAREPOSITORY);
            // The repository is initialized with the same definition before it connects.
            dataRepository.Init(configData);
            IDataRepositoryConnection dataRepositoryConnection = dataRepository.ConnectToRepository();
            // The as-cast gives null for any other connection type, and those connections skip
            // InitAdminEmpty.
            DICOMMediaDataRepositoryConnection dicomDRC = dataRepositoryConnection as DICOMMediaDataRepositoryConnection;

            try
            {
                device.Init(this.deviceName, -1);
            }
            catch (Exception e)
            {
                Log.LogNonRecoverableError(LogEvent.erase, "Erasing failed", e);
                FailExecution(StatusCode.ERR_PATH_NOT_FOUND);
            }

            try
            {
                Log.LogInfo(LogEvent.erase, "Erasing " + this.deviceName);
                ((IFormat)device).Format(this.deviceName, "");
                if (dicomDRC != null)
                {
                    // After formatting, the DICOM media connection's admin data is reinitialized
                    // as empty before the connection is closed.
                    dicomDRC.InitAdminEmpty();
                }
                dataRepositoryConnection.CloseRepositoryConnection();
            }
            catch (Exception e)
            {
                Log.LogUserRecoverableError(LogEvent.erase, "Erasing failed", e);
                FailExecution(StatusCode.ERR_PATH_NOT_FOUND);
            }
            finally
            {
                if (device is IIOControl)
                {
                    // Any exception from Close is caught and only logged as a warning, so it does
                    // not replace the status set above.
                    try
                    {
                        ((IIOControl)device).Close();
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning(LogEvent.erase, "Failed to close the device", e);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the definition in configData instead of returning it; the value is null for an
        /// unknown repository, and InitializeSteps checks for that.
        /// </summary>
        private void GetConfigData(string repositoryId)
        {
            IConfigurationAccessLayer accessLayer = Factory.ConfigurationAccessLayer;
            configData = accessLayer.GetRepositoryDefinition(repositoryId);
        }

        private string GetDeviceName()
        {
            string retval = null;
            retval = DAIUtil.GetStringValue(configData, TagConstants.HOME_DIR);
            return retval;
        }
    }
}
