using System;
using System.Runtime.InteropServices;

using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
    /// <summary>
    /// Title: MOD Device
    /// Description: The MODDevice class provides an MOD device driver connection to a CD-ROM drive. It
    /// provides functionality to Initialize, Close, and Read data. Once initialized, we need to read the
    /// UDF structures to find the connection payload we're looking for. At that point we create a
    /// by-product MODConnection to provide I/O.
    /// </summary>
    public class MODDevice : IOpenMODRead, IEject, IMODDevice, IDevice
    {
        //
        // IDevice implementation

        public const int blockLength = 1024;

        /// <summary>
        /// The count is shared by all instances, because the native driver holds one open handle
        /// for the process.
        /// </summary>
        private static int staticOpenCount = 0;	

        private bool locked = false;	
        private bool opened = false;	
        private bool supportLockUnLock = false;	
        /// <summary>
        /// deviceName is static, so Init on any instance changes the name used by the next native
        /// open.
        /// </summary>
        private static string deviceName;	

        /// <summary>
        /// Opens the specified device but does not lock it. The device must be closed to release it for use by others.
        /// </summary>
        /// <returns>
        /// Native code that will open the Win32 device. If it succeeds, we can talk to the CD drive.
        /// If the operation fails, we have to shut down the device because we could not take a lock.
        /// </returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "OpenNative")]
        public static extern int OpenNative(string deviceName);

        /// <summary>
        /// Locks the previously opened device to prevent other uses.
        /// </summary>
        /// <returns>zero if successful, otherwise an error code</returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "LockNative")]
        public static extern int LockNative();

        /// <summary>
        /// Releases the lock on the previously opened device. Others can use the device.
        /// </summary>
        /// <returns>zero if successful, otherwise an error code</returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "UnlockNative")]
        public static extern int UnlockNative();

        /// <summary>
        /// Ejects the removable media from the previously opened device.
        /// </summary>
        /// <returns> zero if successful, otherwise an error code </returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "EjectNative")]
        public static extern int EjectNative();

        /// <summary>
        /// Reads the specified sector from the previously opened device.
        /// </summary>
        /// <param name="blockNr"> the block to read </param>
        /// <param name="buffer"> the buffer to recieve the block </param>
        /// <returns>zero if successful, otherwise an error code</returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "ReadBlockNative")]
        public static extern int ReadBlockNative(int blockNr, byte[] buffer);

        /// <summary>
        /// Closes the previously opened device and releases the resources.
        /// </summary>
        /// <returns> zero if successful, otherwise an error code </returns>
        [DllImport("Zentevik.EvvaVex.Private.Connectivity.Native.MODAccess.dll", EntryPoint = "CloseNative")]
        public static extern int CloseNative();


        /// <summary>
        /// Nothing is opened here; Init has to be called before any read.
        /// </summary>
        public MODDevice()
        {
        }

        /// <summary>
        /// Checks run before the connection is built, because its constructor reads the first block
        /// at once.
        /// </summary>
        public virtual IByteInputStream OpenMODRead(int addr, int nrOfBlocks)
        {
            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, "MOD - reading: " + addr + ":" + nrOfBlocks);
            }
            if (!(opened))
            {
                throw new System.IO.IOException("MOD Device is not initialized");
            }
            if (addr < 0)
            {
                throw new System.IO.IOException("Invalid address:" + addr);
            }
            // A count of zero passes this check and still results in one block being read.
            if (nrOfBlocks < 0)
            {
                throw new System.IO.IOException("Invalid length:" + nrOfBlocks);
            }
            return new MODConnection(addr, nrOfBlocks, this);
        }

        public virtual void ReadBlock(int sectNr, byte[] buffer)
        {
            // Locks on the type because the native reader is process-wide, so reads from all
            // instances are serialized.
            lock (typeof(MODDevice))
            {
                int code;
                if (!(opened))
                {
                    throw new System.IO.IOException("MOD Device is not initialized");
                }
                if (sectNr < 0)
                {
                    throw new System.IO.IOException("Can't read from negative Address " + sectNr);
                }
                // buffer must hold a full sector; MODConnection passes a 1024-byte array to match
                // blockLength.
                code = ReadBlockNative(sectNr, buffer);
                if (code != 0)
                {
                    throw new System.IO.IOException(GetErrorDesc(code));
                }
            }
        }

        public virtual void Eject()
        {
            if (LogEvent.mediaAccess.isOn)
            {
                Log.LogInfo(LogEvent.mediaAccess, "MOD - eject");
            }
            // first unlock
            Unlock();

            // The drive is unlocked first so the eject is not refused because of an earlier lock.
            int code = EjectNative();
            if (code != 0)
            {
                throw new System.IO.IOException(GetErrorDesc(code));
            }
        }

        public virtual bool CanEject()
        {
            // Without lock support eject is always allowed; with it, eject is allowed only while
            // this instance holds the lock.
            return (!(supportLockUnLock) || locked);
        }

        public virtual void MediaLoad()
        {
        }

        public virtual void Init(string deviceNumber, bool newSupportLockUnLock)
        {
            // deviceNumber is appended to form the physical drive name passed to the native open.
            deviceName = "PHYSICALDRIVE" + deviceNumber;
            this.supportLockUnLock = newSupportLockUnLock;
            Open();
            // Lock does nothing when supportLockUnLock is false.
            Lock();
        }

        public virtual void Init(string deviceNumber, int options)
        {
            // The options value is ignored, so this overload always works without lock support.
            Init(deviceNumber, false);
        }

        public virtual void Lock()
        {
            int code;
            // The locked flag makes repeated calls harmless, and it is set only after the native
            // call succeeds.
            if (supportLockUnLock && (!(locked)))
            {
                if (LogEvent.mediaAccess.isOn)
                {
                    Log.LogInfo(LogEvent.mediaAccess, "MOD - lock");
                }
                // Issue lock
                code = LockNative();
                if (code != 0)
                {
                    throw new System.IO.IOException(GetErrorDesc(code));
                }
                locked = true;
            }
        }

        /// <summary>
        /// Unlock is a no-op when the device is not locked or has no lock support.
        /// </summary>
        public virtual void Unlock()
        {
            int code;
            if (supportLockUnLock && (locked))
            {
                if (LogEvent.mediaAccess.isOn)
                {
                    Log.LogInfo(LogEvent.mediaAccess, "MOD - Unlock");
                }
                // Issue unlock
                code = UnlockNative();
                if (code != 0)
                {
                    throw new System.IO.IOException(GetErrorDesc(code));
                }
                // If the native unlock fails, an exception is thrown and locked stays true.
                locked = false;
            }
        }

        public virtual void Open()
        {
            // The opened flag makes sure each instance adds to the shared open count at most once.
            if (!(opened))
            {
                if (LogEvent.mediaAccess.isOn)
                {
                    Log.LogInfo(LogEvent.mediaAccess, "MOD - Open " + deviceName);
                }
                StaticOpen();
                opened = true;
            }
        }

        public virtual void Close()
        {
            // we must not put this in a finalize() or we'll deadlock in the memory reader
            try
            {
                // Unlock errors are swallowed so the shared close count is still released.
                Unlock();
            }
            catch (System.Exception)
            {
            }
            if (opened)
            {
                if (LogEvent.mediaAccess.isOn)
                {
                    Log.LogInfo(LogEvent.mediaAccess, "MOD - Close");
                }
                // The flag is cleared before StaticClose so that a failing native close cannot
                // lead to a second decrement.
                opened = false;
                StaticClose();
            }
        }

        internal static void StaticOpen()
        {
            lock (typeof(MODDevice))
            {
                int code;
                // The native open happens only on the first reference; later callers just share
                // the handle.
                if (staticOpenCount == 0)
                {
                    // no multiple opens, because of problems under WINNT
                    code = OpenNative(deviceName);
                    if (code != 0)
                    {
                        // A failed open is followed by a native close so the driver is left
                        // unopened, and the count is not raised.
                        CloseNative();
                        throw new System.IO.IOException(GetErrorDesc(code));
                    }
                }
                // Only reached on success, because the throw above skips it.
                staticOpenCount++;
            }
        }

        internal static void StaticClose()
        {
            lock (typeof(MODDevice))
            {
                int code;
                // The decrement happens before the native close, so a failed close still leaves
                // the count lowered.
                staticOpenCount--;
                if (staticOpenCount == 0)
                {
                    code = CloseNative();
                    if (code != 0)
                    {
                        throw new System.IO.IOException(GetErrorDesc(code));
                    }
                }
            }
        }

        /// <summary>
        /// Maps the native driver's nonzero status codes to messages; unknown codes keep their
        /// number in the text.
        /// </summary>
        public static string GetErrorDesc(int code)
        {
            switch (code)
            {
                case 1:
                    return "MOD volume is not mounted";

                case 2:
                    return "Volume has been already mounted";

                case 3:
                    return "Specified device is not found";

                case 4:
                    return "No volume in the removable media";

                case 5:
                    return "Device is not started";

                case 6:
                    return "OS does not support the specified operation";

                case 7:
                    return "Operation cannot be performed due to permissions set";

                case 8:
                    return "Specified device is not a disk";

                case 9:
                    return "Specified buffer is not enough to receive data";

                default:
                    return " Unknown Error Code " + code;
            }
        }

        /// <summary>
        /// This calls Close even though Close warns against running from a finalizer; errors are
        /// swallowed because a finalizer must not throw.
        /// </summary>
        ~MODDevice()
        {
            try
            {
                // close the device before we go away
                Close();
            }
            catch (System.Exception)
            {
            }
        }
    } // class MODDevice
}
