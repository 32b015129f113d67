/*
 * Opens each Windows drive from D through Z and queries its storage device number with
 * DeviceIoControl. CreateMap fills two static tables in one pass: CD-ROM drives get sequential
 * string ids, and disk drives are grouped by device number into comma-separated letter lists.
 * GetDeviceNumber and GetDriveLetter build the tables on first use and only read them afterwards.
 * Drives that appear after that first scan are not seen.
 */
#region Usings

using System;
using System.Collections;
using System.Runtime.InteropServices;
using Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// DeviceInfoHelper
    /// </summary>
    public class DeviceInfoHelper
    {
        //REF: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/base/ioctl_storage_get_device_number.asp
        /// <summary>
        /// Method
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern Int32 DeviceIoControl(Int32 hDevice, Int32 dwIoControlCode,
                                                    [MarshalAs(UnmanagedType.LPArray)] Int32[] lpInBuffer,
                                                    Int32 nInBufferSize,
                                                    [MarshalAs(UnmanagedType.LPStruct)] StorageDeviceNumber lpOutBuffer,
                                                    Int32 nOutBufferSize,
                                                    out UInt32 lpBytesReturned, Int32 lpOverlapped);

        //REF: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/createfile.asp
        private const Int32 ioctlStorageGetDeviceNumber = 0x2D1080;
        /// <summary>
        /// These device-type constants are compared with deviceType from the query; drives of any
        /// other type are left out of both tables.
        /// </summary>
        const int fileDeviceDisk = 7;
        const int fileDeviceCdRom = 2;
        /// <summary>
        /// Compared against the handle from OpenExisting so that drives which cannot be opened are
        /// skipped.
        /// </summary>
        const int invalidHandleValue = -1;

        /// <summary>
        /// Keys are single uppercase letter strings such as "E", and values are ids "1", "2" and so
        /// on, in drive-letter order.
        /// </summary>
        private static Hashtable driveLetterVsDeviceIdMap;
        /// <summary>
        /// Keyed by the queried deviceNumber value, and each value is a letter list such as "D,F"
        /// for two volumes on the same device.
        /// </summary>
        private static Hashtable deviceNumberVsDriveLetter;
        #region Public_Methods_AND_Properties

        private static void CreateMap()
        {
            char driveLetter = 'D';
            int digitalDeviceId = 1;
            
            driveLetterVsDeviceIdMap = new Hashtable(5);
            deviceNumberVsDriveLetter = new Hashtable(5);

            FileAccessor accessor = new FileAccessor();

            // Twenty-three steps starting at 'D' cover D through Z; index 22 is 'Z'.
            for (int index = 0; index < 23; index++)
            {
                string driveName = (@"\\.\" + driveLetter) + ":";
                int driveHandle = accessor.OpenExisting(driveName);

                if (driveHandle != invalidHandleValue)
                {
                    StorageDeviceNumber deviceNumber = new StorageDeviceNumber();
                    UInt32 returnedBytes;

                    int result = DeviceIoControl(driveHandle, ioctlStorageGetDeviceNumber,
                                                 null,
                                                 0,
                                                 deviceNumber,
                                                 Marshal.SizeOf(deviceNumber),
                                                 out returnedBytes, 0);

                    if (result != 0) // if success is done and non zero is returned
                    {
                        //If the device is of type_device_disk then update in existing code of dicom.
                        //Else if device is of type_cd_rom then update in new code.
                        if (deviceNumber.deviceType == fileDeviceCdRom)
                        {
                            // If CD-ROM drives sit at E and G, E gets "1" and G gets "2".
                            driveLetterVsDeviceIdMap[driveLetter.ToString()] = Convert.ToString(digitalDeviceId);
                            digitalDeviceId++;
                        }
                        else if (deviceNumber.deviceType == fileDeviceDisk)
                        {
                            // A letter found for a device number already seen is appended to that
                            // device's list after a comma; the first letter found starts the list.
                            string driveLetters = (string)deviceNumberVsDriveLetter[deviceNumber.deviceNumber];

                            if (driveLetters != null)
                            {
                                deviceNumberVsDriveLetter.Remove(deviceNumber.deviceNumber);
                                driveLetters += "," + driveLetter;
                            }
                            else
                            {
                                driveLetters = new String(driveLetter, 1);
                            }
                            deviceNumberVsDriveLetter[deviceNumber.deviceNumber] = driveLetters;
                        }


                    }
                    // Closes the accessor only when the open succeeded, before moving on to the
                    // next letter.
                    accessor.Close();
                }
                driveLetter++;
            }

        }

        public static string GetDeviceNumber(string driveLetter)
        {
            // Only this table is tested, but CreateMap assigns both, so either getter starts the
            // scan.
            if (driveLetterVsDeviceIdMap == null)
            {
                CreateMap();
            }

            // The key must match exactly, for example "E" and not "e" or "E:". Letters that are
            // not CD-ROM drives return null.
            return (string)driveLetterVsDeviceIdMap[driveLetter];
        }



        public static string GetDriveLetter(int deviceNumber)
        {
            if (deviceNumberVsDriveLetter == null)
            {
                CreateMap();
            }

            // Returns the comma-separated letter list, or null when no disk drive reported this
            // device number.
            return (string)deviceNumberVsDriveLetter[deviceNumber];
        }
        #endregion
    }
}
