using System;
using System.Globalization;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Public.Types;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// Dicom implementation of a connection to data Repository on USB Pen Drive.
    /// It is derived from the PMSDICOMMediaDataRepositoryConnection and IMediEvents
    /// interface to raise events on data repository insert and eject.
    /// </summary>
    /// 
    public class PMSDICOMUSBConnection : PMSDICOMMediaDataRepositoryConnection, IMediaEvents, IRepositoryInfo
    {
        private char driveLetter;
        private IDeviceChangeNotification mediaEventsHelper = new Private.Connectivity.RemovableMediaEvents.MediaEvents();

        /// <summary>
        /// Initializes the object after creation.
        /// </summary>
        /// <param name="repository">Repository to which the connection belongs</param>
        /// <param name="dictionary">Data dictionary to use for operations on remote peer</param>
        /// <param name="nativeLevel">The native level in the repository connection, to delegate from</param>
        /// <param name="newBrokerContext">Native broker context string. QC and Dicom do not define it, MediaStore does</param>
        /// <param name="config">The configuration data</param>
        /// <exception cref="System.ArgumentException">An argument was not as required</exception>
        public override void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext, IDataObject config)
        {
            base.Init(repository, dictionary, nativeLevel, newBrokerContext, config);
            // Reading the property here checks the HomeDir at Init time, so a bad configuration
            // fails early instead of on the first event subscription.
            driveLetter = DriveLetter;
        }

        private char DriveLetter
        {
            get
            {
                // char.MinValue is the 'not yet resolved' marker; after one successful parse the
                // configuration is not read again.
                if (driveLetter != char.MinValue)
                {
                    return driveLetter;
                }

                string letter = DAIUtil.GetStringValue(ConfigurationData, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_HOME_DIR);
                char[] trimValue = { '\"', ' ' };
                // Quotes and spaces are trimmed and the text upper-cased, so "\"e:\\data\""
                // resolves to 'E'.
                letter = letter.Trim(trimValue).ToUpper(CultureInfo.InvariantCulture);


                // Only a drive-letter path passes: two or more characters, A-Z, then a colon. UNC
                // paths and relative paths are rejected.
                if (letter.Length >= 2 && letter[0] >= 'A' && letter[0] <= 'Z' && letter[1] == ':')
                {
                    driveLetter = letter[0];
                }
                else
                {
                    string repositoryId = DAIUtil.GetStringValue(ConfigurationData, (uint)DORLELIOConstant.DORLELIO_REPOSITORY_ID);
                    string errorMessage = "Only NON-UNC paths are supported for \"HomeDir\" in USB Repositories.Please check the configuartion. RepositoryID = " + repositoryId + " :: HomeDir = " + letter;

                    Log.LogUserRecoverableError(LogEvent.repository, errorMessage);
                    FailException ex = new FailException(errorMessage);
                    // Marked as already logged, since the error was just written as a
                    // user-recoverable error.
                    ex.AlreadyLogged = true;
                    throw ex;
                }

                return driveLetter;
            }
        }
        ///<inherit-doc />
        public event MediaEventHandler Inserted
        {
            add
            {
                // The final argument is false for insert notifications and true for eject
                // notifications on this drive letter.
                mediaEventsHelper.Subscribe(value, DriveLetter, false);
            }
            remove
            {
                mediaEventsHelper.Unsubscribe(value, DriveLetter, false);
            }
        }

        ///<inherit-doc />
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
        /// Gets or sets the repository information dataobject.
        /// The set operation will not effect the changes on the USB Pen Drive, beacause only the device information is available on USB repository 
        /// and the device is plug-n-play device. Any changes on device information will be overwritten by USB Pen info.
        /// </summary>
        /// <remarks>
        /// the repository information must be retrieved by means of reading the physical repository,
        /// there is no local copy to store the Repository Information dataobject
        /// </remarks>
        public IDataObject RepositoryInfo
        {
            get
            {
                // A fresh object is built from the live drive on every read, so no cached state
                // can go stale.
                return PMSDICOMUSBRepository.CreateOnlyDeviceInfoDataObject(DriveLetter);
            }
            set
            {
                // Writes are dropped on purpose; only a log entry records them.
                if (LogEvent.repository.IsOn)
                {
                    Log.LogInfo(LogEvent.repository, "Ignoring :: Setting of repository info is NOT allowed for USB Repositories.");
                }
            }
        }
    }
}
