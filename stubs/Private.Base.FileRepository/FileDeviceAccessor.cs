// Stand-in for the platform's storage-device helper: free and total space of the drive or mount that holds a path; format, eject, load and volume label of a device, played by a folder.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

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

        /// <summary>
        /// The folder that plays a device: a drive name ("E:", "E:\") is the folder of the setting
        /// Devices.E, any other name is itself the folder.
        /// </summary>
        private static string FolderOf(string deviceName)
        {
            string name = deviceName.Trim().TrimEnd('\\', '/');
            if (name.Length == 2 && name[1] == ':' && char.IsLetter(name[0]))
            {
                string folder = Wall.RootGetString("Devices", name.Substring(0, 1).ToUpperInvariant(), null);
                if (folder == null) throw new IOException("No folder set for device " + deviceName + " (setting Devices." + name.Substring(0, 1).ToUpperInvariant() + ")");
                return folder;
            }
            return deviceName;
        }

        /// <summary>The file beside the device folder that keeps its volume label.</summary>
        private static string LabelFileOf(string folder)
        {
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + ".label";
        }

        /// <summary>Formats the device: everything in its folder is deleted and the label is kept.</summary>
        public static void DiskFormat(string deviceName, string label)
        {
            string folder = FolderOf(deviceName);
            if (!Directory.Exists(folder)) throw new IOException("Device " + deviceName + " (" + folder + ") not present");
            DirectoryInfo root = new DirectoryInfo(folder);
            foreach (FileInfo file in root.GetFiles()) file.Delete();
            foreach (DirectoryInfo dir in root.GetDirectories()) dir.Delete(true);
            File.WriteAllText(LabelFileOf(folder), label ?? "");
        }

        /// <summary>A device folder that is present can be ejected.</summary>
        public static bool IsDeviceEjectable(string deviceName)
        {
            return Directory.Exists(FolderOf(deviceName));
        }

        /// <summary>Ejecting a folder leaves it as it is; the medium stays readable.</summary>
        public static void EjectDevice(string deviceName)
        {
            if (!IsDeviceEjectable(deviceName)) throw new IOException("Device " + deviceName + " cannot be ejected");
        }

        /// <summary>Loading a folder's medium: the folder is made when it is missing.</summary>
        public static void MediaLoad(string deviceName)
        {
            Directory.CreateDirectory(FolderOf(deviceName));
        }

        /// <summary>The label given at the last format, else the folder's name.</summary>
        public static string GetVolumeLabel(string deviceName)
        {
            string folder = FolderOf(deviceName);
            string labelFile = LabelFileOf(folder);
            return File.Exists(labelFile) ? File.ReadAllText(labelFile) : new DirectoryInfo(folder).Name;
        }
    }
}
