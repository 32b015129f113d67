// Stand-in for the platform's file helpers.
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    using Stream = System.IO.Stream;    // not the namespace Private.Base.Utilities.Stream

    public static class FileUtil
    {
        /// <summary>Directory security granting everyone full control; null where the runtime has no Windows ACLs, which leaves default security.</summary>
        public static DirectorySecurity DirSecurityForEveryoneWithFullControl
        {
            get
            {
                try
                {
                    var security = new DirectorySecurity();
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    return security;
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Creates (or truncates) the file and opens it for reading and writing, shared for reading.</summary>
        public static Stream GetFullAccessStreamForWrite(string path)
        {
            return new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        }

        /// <summary>Opens the file in the mode for reading and writing, shared for reading.</summary>
        public static FileStream GetFullAccessStreamForWrite(string path, FileMode mode)
        {
            return GetFullAccessStreamForWrite(path, mode, 0);
        }

        /// <summary>Opens the file in the mode for reading and writing, shared for reading, with a buffer of bufferSize bytes.</summary>
        public static FileStream GetFullAccessStreamForWrite(string path, FileMode mode, int bufferSize)
        {
            return new FileStream(path, mode, FileAccess.ReadWrite, FileShare.Read, bufferSize > 0 ? bufferSize : 4096);
        }
    }
}
