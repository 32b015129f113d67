/*
 * Formats a removable-media drive as a job performer. InitializeSteps reads the repository ID and
 * medium label from InParameters, loads that repository's definition into configData and takes its
 * HomeDir as the device name; a missing ID, definition or HomeDir fails the job with
 * completionBadData. ExecuteStep then gets an IDevice and an IDataRepository from the broker
 * context chosen by configData, opens a repository connection, initializes the device, formats it
 * with the label and, for DICOM media connections, resets the administrative data to empty.
 * ExecuteStep depends on configData, deviceName and label, which InitializeSteps sets.
 */
using System;

using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Factory = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    using Performer = Zentevik.EvvaVex.Private.Base.Job.Performer.Performer;
    /// <summary>
    /// A Performer that formats a drive, converting the follows:
    /// 1) mediumID -> device
    /// 2) mediumLabel -> label
    /// </summary>
    public sealed class FormatPerformer: Performer
    {
        private const string DVDRepository = "DICOMDVDRepository";
        private string deviceName;
        private string label;
        /// <summary>
        /// Repository definition found by GetConfigData; it also selects the broker context and
        /// initializes the repository in ExecuteStep.
        /// </summary>
        private Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject configData;

        /// <summary>
        /// default constructor.  sets name.
        /// </summary>
        public FormatPerformer()
        {
            this.name = "FormatPerformer";
            // Success is the starting completion; each failure path below calls FailExecution with
            // its own completion code.
            this.SetCompletion(completionSuccess); 
        }

        /// <summary>
        /// validates the in params and resolves the device name and label
        /// </summary>
        protected override void InitializeSteps()
        {
            this.VerifyInParametersOk();

            string repositoryID = DAIUtil.GetStringValue(InParameters, REPOSITORY_ID);
            // Without a repository ID there is no definition to look up, so the job fails before
            // any configuration access.
            if (repositoryID == null)
            {
                Log.LogUserRecoverableError(LogEvent.format, "missing REPOSITORY ID");
                this.FailExecution(completionBadData);
                return;
            }

            string mediumLabel = DAIUtil.GetStringValue(InParameters, MEDIUM_LABEL);
            // A missing label is not an error: it is only logged, and label is passed to Format as
            // null.
            if (mediumLabel == null)
            {
                // The info message is written only when the format log category is switched on.
                if (LogEvent.format.isOn)
                {
                    Log.LogInfo(LogEvent.format, "missing mediumLabel");
                }
            }

            // GetConfigData stores its result in the configData field rather than returning it, so
            // the check below reads the field.
            GetConfigData(repositoryID);
            if (configData == null)
            {
                Log.LogUserRecoverableError(LogEvent.format,
                                     "repositoryID not found: " + repositoryID);
                this.FailExecution(completionBadData);
                return;
            }

            // This local hides the field of the same name; the field is set only at the end, once
            // every check has passed.
            string deviceName = GetDeviceName();

            // An empty HomeDir counts as missing, so a value of "" fails the same way as an absent
            // one.
            if (deviceName == null || deviceName.Length == 0)
            {
                Log.LogUserRecoverableError(LogEvent.format, "missing or invalid HomeDir: " +
                                     SystemConstants.eol + configData);
                this.FailExecution(completionBadData);
                return;
            }

            this.deviceName = deviceName;
            this.label = mediumLabel;
        }

        /// <summary>
        /// Executes the performer - called by base class.
        /// </summary>
        protected override void ExecuteStep()
        {            
            IDevice deviceInterface = (IDevice)Broker.GetBroker(ConfigUtil.DetermineNativeBrokerContext(configData)).CreateInstance("IDevice");

            // A device without format support ends the job with completionOfficiallyDone instead
            // of an error code; no repository connection is open yet, so nothing needs closing.
            if (!(deviceInterface is IFormat))
            {
                Log.LogNonRecoverableError(LogEvent.format, "Repositry " + deviceName +
                                    "does not support Format.");
                FailExecution(completionOfficiallyDone);
                return;
            }
            
            IDataRepository deviceRepository = (IDataRepository)Broker.GetBroker(ConfigUtil.DetermineNativeBrokerContext(configData)).
            											      CreateInstance("IDataRepository");
            deviceRepository.Init(configData);
            IDataRepositoryConnection deviceRepositoryConnection = deviceRepository.ConnectToRepository();

            // The as-cast gives null for connections that are not DICOM media, and the admin reset
            // below is then skipped.
            DICOMMediaDataRepositoryConnection NativeDeviceRepositoryConnection = deviceRepositoryConnection as DICOMMediaDataRepositoryConnection;
            try
            {
                deviceInterface.Init(deviceName, -1);
            }
            catch (Exception ex)
            {
                // If device Init throws, the repository connection opened above is closed before
                // returning.
                Log.LogNonRecoverableError(LogEvent.format, "Formatting failed", ex);
                FailExecution(completionInternalError);
                deviceRepositoryConnection.CloseRepositoryConnection();
                return;
            }

            try
            {
                Log.LogInfo(LogEvent.format, "Formatting " + deviceName +
                                    " with label " + label);

                ((IFormat)deviceInterface).Format(deviceName, label);

                // Do this just after formatting, rather than waiting till
                // the next time someone tries to do something with it.
                // If this stuff fails, the format is compromised.
                if (NativeDeviceRepositoryConnection != null)
                {
                    NativeDeviceRepositoryConnection.InitAdminEmpty();
                }
                // The connection is closed inside the try, so a failure to close it is also
                // handled as a failed format.
                deviceRepositoryConnection.CloseRepositoryConnection();

            }
            catch (Exception ex)
            {
                // Any exception from Format, InitAdminEmpty or the close ends the job with
                // completionInternalError.
                Log.LogUserRecoverableError(LogEvent.format, "Formatting failed", ex);
                FailExecution(completionInternalError);
                // The close is tried again in its own try block, so a second failure only logs a
                // warning and does not hide the original error.
                try
                {
                    deviceRepositoryConnection.CloseRepositoryConnection();
                }
                catch (Exception closeEx)
                {
                    Log.LogWarning(LogEvent.format, "Failed to close the repository connection", closeEx);
                }
                return;
            }
            finally
            {
                // The finally block runs on success and also after the catch block returns, and it
                // closes the device only if it implements IIOControl.
                if (deviceInterface is IIOControl)
                {
                    try
                    {
                        ((IIOControl)deviceInterface).Close();
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning(LogEvent.format, "Failed to close the device", ex);
                        // ignore - OK to close multiple times
                    }
                }
            }            
        }

        /// <summary>
        /// GetConfigData
        /// - finds &lt;configuration> for repositoryID
        /// </summary>
       
        private void GetConfigData(string repositoryId)
        {
            IConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            // configData stays null when the ID has no definition, and InitializeSteps checks for
            // that.
            configData = cal.GetRepositoryDefinition(repositoryId);
        }

        /// <summary>
        /// GetDeviceName
        /// - finds &lt;HomeDir> (does no validity checking)
        /// </summary>

        private string GetDeviceName()
        {
            string deviceName = null;
            // The HomeDir value is returned as read; InitializeSteps rejects a null or empty
            // result.
            deviceName = DAIUtil.GetStringValue(configData, HOME_DIR);
            return deviceName;
        }
    }
}
