// Stand-in for the platform's removable-media (disc drive) service, reached over .NET remoting (ipc://PORT/QStore.MediaService): each drive is a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService;

namespace Zentevik.EvvaVex.Services
{
    /// <summary>
    /// Serves the drives given (drive id to folder) on the channels of the process (DiscStoreService.Start registers the IPC
    /// channel): a drive's letter is its folder, a medium is in it while the folder is there, the tray is always closed.
    /// </summary>
    public class DiscMediaService : MarshalByRefObject, IMediaService
    {
        public const string ServiceName = "QStore.MediaService";

        private static DiscMediaService served;
        private Dictionary<string, string> drives;

        public DiscMediaService(IDictionary<string, string> driveFolders)
        {
            drives = new Dictionary<string, string>(driveFolders);
        }

        /// <summary>Serves the drives; a later call replaces the drives served.</summary>
        public static void Publish(IDictionary<string, string> driveFolders)
        {
            lock (typeof(DiscMediaService))
            {
                if (served != null)
                {
                    served.drives = new Dictionary<string, string>(driveFolders);
                    return;
                }
                served = new DiscMediaService(driveFolders);
                RemotingServices.Marshal(served, ServiceName);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;   // served as long as the process runs
        }

        public string[] GetDriveIDs()
        {
            return new List<string>(drives.Keys).ToArray();
        }

        public QStoreDriveInfo GetDriveInfo(string driveId)
        {
            string folder;
            return driveId != null && drives.TryGetValue(driveId, out folder) ? new QStoreDriveInfo { DriveLetter = folder } : null;
        }

        public QStoreMediaInfo GetMediaInfo(string driveId)
        {
            return IsMediaInserted(driveId) ? new QStoreMediaInfo { DriveID = driveId } : null;
        }

        public bool IsMediaInserted(string driveId)
        {
            string folder;
            return driveId != null && drives.TryGetValue(driveId, out folder) && Directory.Exists(folder);
        }

        public void OpenTray(string driveId)
        {
        }

        public bool IsTrayClosed(string driveId)
        {
            return true;
        }
    }
}
