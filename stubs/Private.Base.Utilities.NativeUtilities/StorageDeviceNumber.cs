// Stand-in for the platform's native type: STORAGE_DEVICE_NUMBER as returned by IOCTL_STORAGE_GET_DEVICE_NUMBER.
using System.Runtime.InteropServices;

namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    [StructLayout(LayoutKind.Sequential)]
    public class StorageDeviceNumber
    {
        public int deviceType;
        public int deviceNumber;
        /// <summary>Last field of the native layout, so Marshal.SizeOf gives its 12 bytes.</summary>
        public int partitionNumber;
    }
}
