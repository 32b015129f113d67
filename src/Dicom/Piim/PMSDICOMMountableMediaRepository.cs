/*
 * This is the repository-level counterpart of the mountable media connection: it raises insert and
 * eject notifications for one drive and reports whether media is present. The drive letter comes
 * from the repository's DICOM home directory and is cached after the first successful derivation.
 * Every subscription is passed straight to a per-instance device-change helper along with that
 * letter. The repository info object is rebuilt on each read from the drive's current readiness.
 */
using System;
using System.IO;
using System.Globalization;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

using Zentevik.EvvaVex.Private.Connectivity.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.RemovableMediaEvents;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DORLELIO Repository that provides standard import/export services and service 
    /// hook ups for both mounted or mounatble media.
    /// This repository is provide for Moutable Movable media
    /// </summary>
    public class PMSDICOMMountableMediaRepository : PMSDICOMMediaDataRepository, IMediaEvents, IRepositoryInfo
    {
        #region Media events and event delegates
        /// <summary>
        /// Add/remove listeners for media insert events.
        /// </summary>
        public event MediaEventHandler Inserted
        {
            // Handlers go directly to the helper; false requests insert notifications, while
            // Ejected passes true for the same drive.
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
        #endregion

        /// <summary>
        /// There is one helper per repository instance, and it holds the subscriptions, since this
        /// class keeps no listener list of its own.
        /// </summary>
        private IDeviceChangeNotification mediaEventsHelper = new MediaEvents();

        private char driveLetter;
        private char DriveLetter
        {
            get
            {
                if (driveLetter == '\0')
                {
                    // Uses DICOMHomeDir rather than reading configuration directly. While it is
                    // null, '\0' is returned and the derivation is retried on the next access.
                    string homeDir = DICOMHomeDir;
                    if (homeDir != null)
                    {
                        string driveLetterStr = homeDir.ToUpper(CultureInfo.InvariantCulture);
                        char currentChar = '\0';
                        // Stops at the first A–Z character after upper-casing, so "d:\\data" gives
                        // 'D'. With no letter present, the last character scanned is cached
                        // instead.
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

        IDataObject IRepositoryInfo.RepositoryInfo
        {
            get
            {
                // Built anew on each read, so the result reflects whether media is present at call
                // time.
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
            // A drive without ready media reports "NoMediaPresent". Either branch sets the same
            // attribute, so the object carries it in both cases.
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
    }
}
