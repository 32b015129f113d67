/*
 * Exposes a mountable drive as a read-only DICOM media connection that reports media insertion,
 * media ejection and whether media is present. Insert and eject subscriptions go straight to a
 * per-instance device-change helper, keyed by a drive letter. That letter is derived from the
 * configured home directory and cached once found. Repository info is rebuilt on each read by
 * probing that drive, so it reflects the current media state rather than a stored value.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Globalization;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Connectivity.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.RemovableMediaEvents;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;
using Zentevik.EvvaVex.Public.Types;


using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DORLELIO Repository Connection for DICOM media (both mounted or mounatble media) that provides
    /// standard import/export services and service hook ups. This repository is provide mountable media
    /// handling for usage at GR field.
    /// </summary>
    public class PMSDICOMMountableMediaConnection : PMSDICOMReadOnlyMediaDataRepositoryConnection, IMediaEvents, IRepositoryInfo
    {
        #region Media events and event delegates
        /// <summary>
        /// Add/remove listeners for media insert events.
        /// </summary>
        public event MediaEventHandler Inserted
        {
            // No local listener list is kept here. Each handler is handed to the helper together
            // with the drive letter and false, which asks for insert notifications; Ejected
            // differs only by passing true.
            add
            {
                mediaEventsHelper.Subscribe(value, DriveLetter, false);
            }
            remove
            {
                mediaEventsHelper.Unsubscribe(value, DriveLetter, false);
            }
        }

        /// <summary>
        /// Add/remove listeners for media ejection events.
        /// </summary>
        public event MediaEventHandler Ejected
        {
            add
            {
                mediaEventsHelper.Subscribe(value, DriveLetter, true);
            }
            remove
            {
                mediaEventsHelper.Unsubscribe(value, DriveLetter, true);
            }
        }

        /// <summary>
        /// Created with the instance, so each connection owns its own helper rather than sharing
        /// the MediaEventsHelperForMod singleton used by the MOD classes.
        /// </summary>
        private IDeviceChangeNotification mediaEventsHelper = new MediaEvents();

        #endregion

 

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PMSDICOMMountableMediaConnection()
        {
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMMountableMediaConnection()");
            }
        }

        private char driveLetter;
        private char DriveLetter
        {
            get
            {
                // '\0' marks a letter not yet derived. While the home directory is null nothing is
                // cached, so the derivation repeats on every access and '\0' is returned.
                if (driveLetter == '\0')
                {
                    string homeDir = HomeDirFromConfig;
                    if (homeDir != null)
                    {
                        // Takes the first A–Z character of the upper-cased path: "e:\\dicom"
                        // yields 'E' and "\\\\srv\\x" yields 'S'. When no letter occurs, the loop
                        // ends holding the last character, which is then cached; an empty string
                        // leaves '\0'.
                        string driveLetterStr = homeDir.ToUpper(CultureInfo.InvariantCulture);
                        char currentChar = '\0';
                        for (int index = 0; index < driveLetterStr.Length; index++)
                        {

                            currentChar = driveLetterStr[index];
                            if (currentChar >= 'A' && currentChar <= 'Z')
                            {
                                break;
                            }
                        }
                        driveLetter = currentChar;
                    }
                }
                return driveLetter;
            }
        }

        private string HomeDirFromConfig
        {
            get
            {
                string homeDirFromConf = null;
                // The attribute is checked first so that a missing attribute gives null, which
                // DriveLetter treats as no drive. The value is re-read on every call and is not
                // cached.
                if (ConfigurationData.HasAttribute(805376036u))
                {
                    homeDirFromConf = DAIUtil.GetStringValue(ConfigurationData, 805376036u);
                }
                return homeDirFromConf;
            }
        }
        #region IRepositoryInfo Members

        IDataObject IRepositoryInfo.RepositoryInfo
        {
            get
            {
                // A new data object is built on each read, so callers see the media state at the
                // moment of the call.
                return CreateOnlyDeviceInfoDataObject();
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Method to create deviceInfoDataObject which contains the DeviceId attribute
        /// where DeviceId is initialized to "NoMediaPresent" or "MediaPresent", else the high level repos will not
        /// know about the existence of device
        /// </summary>
        /// <returns></returns>
        private IDataObject CreateOnlyDeviceInfoDataObject()
        {
            IDataObject repoInfo = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
            DriveInfo dInfo = new DriveInfo(DriveLetter.ToString());
            // IsReady is false when the drive holds no readable media, so an empty drive gives
            // "NoMediaPresent". Either branch sets the same attribute.
            if (dInfo.IsReady)
            {
                DAIUtil.SetStringValue(repoInfo, 1073831943u, "MediaPresent");
            }
            else
            {
                DAIUtil.SetStringValue(repoInfo, 1073831943u, "NoMediaPresent");
            }
            return repoInfo;
        }
        #endregion

    }
}
