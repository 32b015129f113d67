// Stand-in for the platform's native file accessor: opens an existing file or device and gives its handle.
using System;
using System.Runtime.InteropServices;

namespace Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities
{
    public class FileAccessor
    {
        private const int InvalidHandle = -1;
        private int handle = InvalidHandle;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Opens path (for example \\.\E:) without read or write access, as a device query needs.
        /// Returns -1 when it cannot be opened, which is always so where kernel32 is missing.
        /// </summary>
        public int OpenExisting(string path)
        {
            Close();
            try
            {
                IntPtr opened = CreateFile(path, 0, 3 /* share read and write */, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
                handle = opened.ToInt32();
            }
            catch (Exception)
            {
                handle = InvalidHandle;
            }
            return handle;
        }

        public void Close()
        {
            if (handle != InvalidHandle)
            {
                CloseHandle(new IntPtr(handle));
                handle = InvalidHandle;
            }
        }
    }
}
