/*
 * Resolves one drive letter from the configured home directory and caches it at initialization,
 * then uses that letter everywhere else. Inserted and Ejected subscriptions are handed to a
 * device-change notification helper together with that letter, with a flag of false for insert and
 * true for eject. Each read of RepositoryInfo builds a new data object from the drive's current
 * state instead of keeping a stored copy. The static builder is internal, so the USB connection
 * class can produce the same device information from its own drive letter.
 */
using System;
using System.IO;
using System.Globalization;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;

using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DataBase Driver for DORLELIO DataBase Type.
    /// It inherits from the PMSDICOMMediaDataRepository and IMediaEvents implementation
    /// allowing to provide events for USB media Drive Insert and Eject.
    /// </summary>
    public class PMSDICOMUSBRepository : PMSDICOMMediaDataRepository, IMediaEvents
    {
        /// <summary>
        /// Cached drive letter; char.MinValue means it has not been resolved yet, and once set it
        /// is never recomputed.
        /// </summary>
        private char driveLetter;
        private IDeviceChangeNotification mediaEventsHelper = new Private.Connectivity.RemovableMediaEvents.MediaEvents();

        /// <summary>
        /// Initializes the object after creation. 
        /// This contains some static configuration data.
        /// </summary>
        /// <param name="initData">Contains the partly filled repository object.</param>
        /// <exception cref="System.ArgumentException" />
        public override void Init(IDataObject initData)
        {
            base.Init(initData);
            // Resolving eagerly here makes a bad HomeDir fail during initialization rather than on
            // the first event subscription or RepositoryInfo read.
            driveLetter = DriveLetter;
        }

        private char DriveLetter
        {
            get
            {
                // Later calls return the cached letter, so the configuration is parsed and
                // validated only once.
                if (driveLetter != char.MinValue)
                {
                    return driveLetter;
                }

                string letter = DICOMHomeDir;
                char[] trimValue = { '\"', ' ' };
                // Only leading and trailing quotes and spaces are removed; for example,
                // "\"e:\\data\" " becomes E:\DATA, which yields 'E'.
                letter = letter.Trim(trimValue).ToUpper(CultureInfo.InvariantCulture);

                // Only values that start with a letter followed by a colon are accepted. A UNC
                // path such as \\server\share fails because its first character is not A to Z, and
                // a bare "E" fails the length check.
                if (letter.Length >= 2 && letter[0] >= 'A' && letter[0] <= 'Z' && letter[1] == ':')
                {
                    driveLetter = letter[0];
                }
                else
                {
                    string repositoryId = DAIUtil.GetStringValue(ConfigurationData, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_ID);
                    string errorMessage = "Only NON-UNC paths are supported for \"HomeDir\" in USB Repositories.Please check the configuartion. RepositoryID = " + repositoryId + " :: HomeDir = " + letter;

                    Log.LogUserRecoverableError(LogEvent.repository, errorMessage);
                    FailException ex = new FailException(errorMessage);
                    // The error was logged just above, so the exception is flagged to keep callers
                    // from logging it a second time.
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
                // The drive letter and the false flag together select insert notifications for
                // this drive.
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
                // The true flag selects eject notifications for the same drive.
                mediaEventsHelper.Subscribe(value, DriveLetter, true);
            }
            remove
            {
                mediaEventsHelper.Unsubscribe(value, DriveLetter, true);
            }
        }

        /// <summary>
        /// Use this property to retrieve repository information dataobject.
        /// This will unconditionally open the container and read the contents.
        /// Set operation is ignored.
        /// </summary>
        /// <remarks>
        /// The repository information must be retrieved by means of reading the 
        /// physical repository, there is no local copy to store the Repository 
        /// Info dataobject.
        /// </remarks>
        public override IDataObject RepositoryInfo
        {
            get
            {
                // The object is rebuilt on every read, so each call reflects whether media is
                // currently present.
                return CreateOnlyDeviceInfoDataObject(DriveLetter);
            }
        }

        internal static IDataObject CreateOnlyDeviceInfoDataObject(char theDriveLetter)
        {
            IDataObject returnValue = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
            // DriveInfo takes the single letter as a string, for example "E".
            DriveInfo info = new DriveInfo(theDriveLetter.ToString());

            // When the drive is not ready, for example because no media is inserted, only the
            // NoMediaPresent status is written and no size, label or format values are added.
            if (info.IsReady)
            {
                DAIUtil.SetStringValue(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_STATUS, "MediaPresent");
                DAIUtil.SetInt64Value(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_SPACE_FREE, info.AvailableFreeSpace);
                DAIUtil.SetInt64Value(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_SPACE_TOTAL, info.TotalSize);
                DAIUtil.SetStringValue(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_LABEL, info.VolumeLabel);
                DAIUtil.SetStringValue(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_TYPE, info.DriveType.ToString());

                string format = info.DriveFormat.ToUpperInvariant();
                // Recognised file system names are kept as they are, and any other name is
                // reported as Other; for example, exFAT becomes EXFAT and then Other.
                switch (format)
                {
                    case null:
                        format = "NOFS";
                        break;
                    case "NTFS":
                    case "FAT32":
                    case "FAT":
                    case "FAT16":
                    case "CDFS":
                    case "UDF":
                        break;
                    default:
                        format = "Other";
                        break;
                }

                DAIUtil.SetStringValue(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_FILE_SYSTEM, format);
            }
            else
            {
                DAIUtil.SetStringValue(returnValue, (uint) DORLELIOConstant.DORLELIO_REPOSITORY_STATUS, "NoMediaPresent");
            }

        	return returnValue;
        }
    }
}
