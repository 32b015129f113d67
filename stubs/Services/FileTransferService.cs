// Stand-in for the remote file-transfer server (WCF) that the remote file plug-ins talk to: serves one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Zentevik.EvvaVex.Private.Base.FileRepository;

namespace Zentevik.EvvaVex.Services
{
    /// <summary>
    /// Serves a folder at http://127.0.0.1:port/FileTransferService (or another scheme given by the
    /// binding). A client's homeDir is a folder below the served one (null: the served folder
    /// itself). One instance serves all calls, one at a time, and keeps the files open for reading
    /// and writing by file name.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public class FileTransferService : IFileTransferAccess, IFileTransferStore, IFileTransferDelete, IFileTransferFileSystem
    {
        public const string ServiceName = "FileTransferService";
        private const int ContextHomeDirTag = 805376036;

        private static readonly object hostLock = new object();
        private static ServiceHost host;

        private readonly string root;

        private readonly Dictionary<string, FileStream> readers = new Dictionary<string, FileStream>();
        private readonly Dictionary<string, FileStream> writers = new Dictionary<string, FileStream>();

        public FileTransferService(string folder)
        {
            root = Path.GetFullPath(folder);
        }

        /// <summary>Serves folder on 127.0.0.1:port over http, with the binding settings the plug-ins use by default.</summary>
        public static void Start(string folder, int port)
        {
            Start(folder, port, CreateBinding());
        }

        /// <summary>Serves folder on 127.0.0.1:port over the given binding (net.tcp or http).</summary>
        public static void Start(string folder, int port, Binding binding)
        {
            lock (hostLock)
            {
                Stop();
                Directory.CreateDirectory(folder);
                string address = binding.Scheme + "://127.0.0.1:" + port + "/" + ServiceName;
                ServiceHost newHost = new ServiceHost(new FileTransferService(folder));
                newHost.AddServiceEndpoint(typeof(IFileTransferAccess), binding, address);
                newHost.AddServiceEndpoint(typeof(IFileTransferStore), binding, address);
                newHost.AddServiceEndpoint(typeof(IFileTransferDelete), binding, address);
                newHost.AddServiceEndpoint(typeof(IFileTransferFileSystem), binding, address);
                newHost.Open();
                host = newHost;
            }
        }

        public static void Stop()
        {
            lock (hostLock)
            {
                if (host != null)
                {
                    try { host.Close(); } catch (Exception) { host.Abort(); }
                    host = null;
                }
            }
        }

        /// <summary>WSHttpBinding without security or reliable session, with 16 MB messages and long timeouts.</summary>
        private static Binding CreateBinding()
        {
            WSHttpBinding binding = new WSHttpBinding(SecurityMode.None);
            binding.ReliableSession.Enabled = false;
            binding.MaxReceivedMessageSize = 16 * 1024 * 1024;
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxArrayLength = 16 * 1024 * 1024;
            quotas.MaxBytesPerRead = 0x080000;
            quotas.MaxStringContentLength = 0x080000;
            binding.ReaderQuotas = quotas;
            TimeSpan timeout = new TimeSpan(100, 0, 0);
            binding.OpenTimeout = binding.CloseTimeout = binding.SendTimeout = binding.ReceiveTimeout = timeout;
            return binding;
        }

        private string HomeOf(string homeDir)
        {
            string home = root;
            if (!string.IsNullOrEmpty(homeDir))
            {
                string relative = homeDir.Replace('\\', '/');
                if (relative.Length > 1 && relative[1] == ':')
                {
                    relative = relative.Substring(2);
                }
                home = Path.Combine(root, relative.Trim('/').Replace('/', Path.DirectorySeparatorChar));
            }
            Directory.CreateDirectory(home);
            return home;
        }

        private string PathOf(string fileName, string homeDir)
        {
            return Path.Combine(HomeOf(homeDir), fileName.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        private static FaultException Fault(string what, Exception e)
        {
            return new FaultException(what + ": " + e.Message);
        }

        #region IRemoteDataAccess

        public int ReadBytes(string fileName, ref byte[] buffer, int offset, int count, bool useZipCompression, ref long length, string homeDir)
        {
            return ReadChunk(fileName, ref buffer, offset, count, useZipCompression, -1, ref length, homeDir);
        }

        public int ReadBytesFromOffset(string fileName, ref byte[] buffer, int count, bool useZipCompression, long streamOffset, ref long length, string homeDir)
        {
            return ReadChunk(fileName, ref buffer, 0, count, useZipCompression, streamOffset, ref length, homeDir);
        }

        public int[] ReadBytesFromFiles(string[] fileNames, ref byte[][] buffers, int count, bool useZipCompression, ref long[] lengths, string homeDir)
        {
            int[] counts = new int[fileNames.Length];
            buffers = new byte[fileNames.Length][];
            lengths = new long[fileNames.Length];
            for (int i = 0; i < fileNames.Length; i++)
            {
                counts[i] = ReadChunk(fileNames[i], ref buffers[i], 0, count, useZipCompression, -1, ref lengths[i], homeDir);
            }
            return counts;
        }

        /// <summary>
        /// Reads up to count bytes from the file's open position (or from streamOffset when not
        /// negative). A read that reaches the end releases the file, so the next read starts again
        /// at its beginning. Zipped, buffer becomes the gzipped bytes and their count is returned.
        /// </summary>
        private int ReadChunk(string fileName, ref byte[] buffer, int offset, int count, bool useZipCompression, long streamOffset, ref long length, string homeDir)
        {
            try
            {
                FileStream reader;
                if (!readers.TryGetValue(fileName, out reader))
                {
                    reader = new FileStream(PathOf(fileName, homeDir), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    readers[fileName] = reader;
                }
                if (streamOffset >= 0)
                {
                    reader.Seek(streamOffset, SeekOrigin.Begin);
                }
                length = reader.Length;

                byte[] target = buffer;
                int start = offset;
                if (useZipCompression || target == null || target.Length < offset + count)
                {
                    target = new byte[count];
                    start = 0;
                }
                int total = 0;
                int n;
                while (total < count && (n = reader.Read(target, start + total, count - total)) > 0)
                {
                    total += n;
                }
                if (total < count)
                {
                    Close(fileName);
                }

                if (!useZipCompression)
                {
                    buffer = target;
                    return total;
                }
                MemoryStream zipped = new MemoryStream();
                using (GZipStream zip = new GZipStream(zipped, CompressionMode.Compress, true))
                {
                    zip.Write(target, 0, total);
                }
                buffer = zipped.ToArray();
                return buffer.Length;
            }
            catch (Exception e)
            {
                Close(fileName);
                throw Fault("Cannot read " + fileName, e);
            }
        }

        public void Close(string fileName)
        {
            FileStream reader;
            if (readers.TryGetValue(fileName, out reader))
            {
                readers.Remove(fileName);
                reader.Dispose();
            }
        }

        #endregion

        #region IRemoteDataStore

        /// <summary>Creates DICOM/FF_nnnn (first free number) in the home directory given as entry 805376036.</summary>
        public string GenerateFileName(IDictionary<int, string> indicativeFileInfo)
        {
            string homeDir = null;
            if (indicativeFileInfo != null)
            {
                indicativeFileInfo.TryGetValue(ContextHomeDirTag, out homeDir);
            }
            try
            {
                string home = HomeOf(homeDir);
                Directory.CreateDirectory(Path.Combine(home, "DICOM"));
                for (int number = 1; ; number++)
                {
                    string name = "DICOM" + Path.DirectorySeparatorChar + "FF_" + number.ToString("0000");
                    string fullPath = Path.Combine(home, name);
                    if (File.Exists(fullPath) || writers.ContainsKey(name))
                    {
                        continue;
                    }
                    writers[name] = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    return name;
                }
            }
            catch (Exception e)
            {
                throw Fault("Cannot create a file", e);
            }
        }

        public int WriteBytesToFile(string fileName, byte[] buffer, int offset, int count)
        {
            FileStream writer;
            if (!writers.TryGetValue(fileName, out writer))
            {
                return -1;
            }
            try
            {
                writer.Write(buffer, offset, count);
                return count;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public string FinalizeStream(string fileName)
        {
            FileStream writer;
            if (writers.TryGetValue(fileName, out writer))
            {
                writers.Remove(fileName);
                writer.Dispose();
            }
            return fileName;
        }

        #endregion

        #region IRemoteFileDelete

        /// <summary>Deletes the file; false when it is missing or cannot be deleted.</summary>
        public bool DeleteFile(string filePath, string homeDir)
        {
            Close(filePath);
            string fullPath = PathOf(filePath, homeDir);
            if (!File.Exists(fullPath))
            {
                return false;
            }
            try
            {
                File.SetAttributes(fullPath, FileAttributes.Normal);
                File.Delete(fullPath);
                return !File.Exists(fullPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region IRemoteFileSystem

        public long GetAvailableFreeSpace(string homeDir)
        {
            return FileDeviceAccessor.GetFreeDeviceSpace(HomeOf(homeDir));
        }

        public long GetCapacity(string homeDir)
        {
            return FileDeviceAccessor.GetTotalDeviceSpace(HomeOf(homeDir));
        }

        /// <summary>All files below filePath (or the whole home directory), relative to the home directory.</summary>
        public string[] GetFileList(string filePath, string homeDir)
        {
            string home = HomeOf(homeDir);
            string folder = string.IsNullOrEmpty(filePath) ? home : PathOf(filePath, homeDir);
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            string prefix = home.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = files[i].Substring(prefix.Length);
            }
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        #endregion
    }
}
