// Stand-in for the platform's storage-device helper: free and total space of the drive or mount that holds a path.
using System;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.FileRepository
{
    public static class FileDeviceAccessor
    {
        private static DriveInfo DriveOf(string path)
        {
            string full = Path.GetFullPath(path);
            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string root = drive.RootDirectory.FullName;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && (best == null || root.Length > best.RootDirectory.FullName.Length))
                    best = drive;
            }
            if (best == null) throw new DriveNotFoundException("No drive holds " + path);
            return best;
        }

        public static long GetFreeDeviceSpace(string path) { return DriveOf(path).AvailableFreeSpace; }
        public static long GetTotalDeviceSpace(string path) { return DriveOf(path).TotalSize; }
    }
}
