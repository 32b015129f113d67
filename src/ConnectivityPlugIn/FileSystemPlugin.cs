/*
 * Reports the free space and total capacity of the disk that holds a home directory, and lists
 * every file below that directory as a path relative to it. The home directory is read from the
 * ContextHomeDir tag of ContextData on every call. If that tag or the context is missing, a fixed
 * default path is used and a warning is logged, and a separator is always appended at the end. The
 * two space properties create the directory when it is absent and turn any exception into -1. The
 * file listing returns an empty list on a missing path or an error.
 */
using System;
using System.IO;
using System.Collections;

using Zentevik.EvvaVex.Private.Base.FileRepository;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    /// <summary>
    /// Implementation of IDICOMFileSystem on local host
    /// </summary>
    public class FileSystemPlugin : IDICOMFileSystem, IContextData
    {
        private const string defaultPath = "c:\\DicomMedia\\target_on_server\\";
   
        /// <summary>
        /// Context data holding the server side configuration, e.g. the home directory
        /// </summary>
        private IDataObject contextData;

        /// <summary>
        /// Resolves the home directory anew on each call, so a change to ContextData takes effect
        /// on the next request.
        /// </summary>
        private string GetHomeDirectory()
        {
            string homeDirectory = null;
            if (contextData != null)
            {
                homeDirectory = DAIUtil.GetStringValue(contextData, (uint)DataAccessTags.ContextHomeDir);
            }

            if (homeDirectory == null)
            {
                Log.LogWarning(LogEvent.fileSystemPlugin, "Default path not configured , fallback :" + defaultPath);
                homeDirectory = defaultPath;
            }

            // The trailing separator matters to GetFileList, which cuts homeDirectory.Length
            // characters from each full path. For example, "D:\\Media" becomes "D:\\Media\\", so a
            // listed file comes out as "x.dcm" and not "\\x.dcm".
            if (!homeDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                homeDirectory += Path.DirectorySeparatorChar;
            }
            return homeDirectory;
        }

        #region IDICOMFileSystem Members

        /// <summary>
        /// Get Available Free Space from local disk
        /// </summary>
        /// <returns>-1 for any error</returns>
        public long AvailableFreeSpace
        {
            get
            {
                // Stays 0 only if no exception occurs; any failure replaces it with -1 below.
                long availalbleFreeSpace = 0;

                try
                {
                    Log.LogDebug(LogEvent.fileSystemPlugin, "Request to get available free space arrived");
                    string homeDirectory = GetHomeDirectory();

                    // The device query runs on the home directory path, so the directory is
                    // created first; reading the free space can therefore create a directory on
                    // disk.
                    if (!Directory.Exists(homeDirectory))
                    {
                        Directory.CreateDirectory(homeDirectory);
                    }
                    availalbleFreeSpace = FileDeviceAccessor.GetFreeDeviceSpace(homeDirectory);
                    Log.LogDebug(LogEvent.fileSystemPlugin, "Total available free space retrieved : " + availalbleFreeSpace + " bytes");
                }
                catch (Exception exception)
                {
                    Log.LogFailed(LogEvent.fileSystemPlugin, "Error while retrieving total free space", exception);
                    // -1 marks a failure, which a caller can tell apart from a disk that really
                    // has 0 bytes free.
                    availalbleFreeSpace = -1;
                }
                return availalbleFreeSpace;
            }
        }


        /// <summary>
        /// Get total capacity from local disk
        /// </summary>
        /// <returns>-1 for any error</returns>
        public long Capacity
        {

            get
            {
                long capacity = 0;

                try
                {
                    Log.LogDebug(LogEvent.fileSystemPlugin, "Request to get total capacity on server arrived");
                    string homeDirectory = GetHomeDirectory();

                    // Same create-before-query step as AvailableFreeSpace, so reading Capacity can
                    // also create the directory.
                    if (!Directory.Exists(homeDirectory))
                    {
                        Directory.CreateDirectory(homeDirectory);
                    }
                    capacity = FileDeviceAccessor.GetTotalDeviceSpace(homeDirectory);
                    Log.LogDebug(LogEvent.fileSystemPlugin, "Total capacity retrieved : " + capacity + " bytes");
                }
                catch (Exception exception)
                {
                    Log.LogFailed(LogEvent.fileSystemPlugin, "Error while retrieving total capacity", exception);
                    // -1 marks any failure, including a failure to create the directory.
                    capacity = -1;
                }
                return capacity;
            }
        }

        /// <summary>
        /// Lists all files below the home directory, relative to the home directory
        /// </summary>
        public IList GetFileList(string filePath)
        {
            // Returned in every case. It is empty when the path is missing or an exception occurs
            // before any entry is added.
            ArrayList fileInfos = new ArrayList();

            try
            {
                // Get homedirectory
                string homeDirectory = GetHomeDirectory();

                Log.LogDebug(LogEvent.fileSystemPlugin, "Request to get file list on path " + homeDirectory + " arrived");

                // A path that names an existing file passes this check. Directory.GetFiles then
                // throws on it, and the catch below logs the error and returns the empty list.
                if (!Directory.Exists(homeDirectory) && !File.Exists(homeDirectory))
                {
                    // The path is anonymized before it is logged.
                    Log.LogFailed(LogEvent.fileSystemPlugin, "No such file or directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(homeDirectory));

                    return fileInfos;
                }

                // The search is recursive, so entries from subfolders keep their folder part. For
                // example, home "C:\\m\\" with file "C:\\m\\sub\\a.dcm" gives "sub\\a.dcm".
                string[] filePaths = Directory.GetFiles(homeDirectory, "*", SearchOption.AllDirectories);

                if (filePaths != null)
                {
                    for (int i = 0; i < filePaths.Length; ++i)
                    {
                        //removes/converts the homedirectory path from the filename..i.e make it relative to homedirectory.Ex: if filename is c:\mmc\test.dcm, then removes c:\\mmc to make in Ex: test.dcm
                        fileInfos.Add(filePaths[i].Substring(homeDirectory.Length));
                    }
                }
                else
                {
                    Log.LogFailed(LogEvent.fileSystemPlugin, "Not a directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(homeDirectory));
                }

            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so callers cannot tell an error apart from
                // an empty directory.
                Log.LogFailed(LogEvent.fileSystemPlugin, "Error while listing files", exception);
            }

            return fileInfos;
        }

        #endregion

        #region IContextData Members

        /// <summary>
        /// The context object is only stored here; it is read later, on each call to
        /// GetHomeDirectory.
        /// </summary>
        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }
            set
            {
                contextData = value;
            }
        }


        #endregion
    }
}
