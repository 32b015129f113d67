/*
 * Collects, copies and moves files on local disk, streams single files into a target repository
 * connection, and reads media status from that connection's repository info.
 * InitializeTransferAdditionalFiles gathers matching file paths and their total byte size through
 * the recursive ExtractAdditionalFiles, and TransferFile streams one file into the repository
 * under a home directory according to a write policy. CopyDICOMViewer reads the viewer's source
 * folder, file list and output folder from the local system configuration and passes them to
 * CopyFiles, which copies recursively and skips files already present. The media helpers return
 * false or 0 whenever the connection or its info is missing. DirectoryMoveToDifferentVolume moves
 * a tree depth-first and deletes each emptied source directory. Every method is static and the
 * class keeps no state between calls.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Runtime.InteropServices;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// This File is used to write files to stream or copy files from source to destination. 
    /// </summary>
    public class FileCopyUtils
    {
        /// <summary>
        /// To support the long paths, we decided to go with shortnames of the paths and filenames.
        /// </summary>
        /// <param name="inPath">Path to convert</param>
        /// <param name="newString">Receives the short path</param>
        /// <param name="bufferLength">Size of the buffer</param>
        [DllImport("Kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Ansi)]
        public static extern int GetShortPathName(String inPath,
                                          StringBuilder newString, int bufferLength);
        /// <summary>
        /// Transfer additional files function
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="fileNames"></param>
        public static void InitializeTransferAdditionalFiles(string sourceDir, string[] filePattern, out IList fileNames, out long additionalFilesSize)
        {
            // Both outputs are set before any check, so a null or unreachable source directory
            // still gives the caller an empty list and a size of 0.
            additionalFilesSize = 0;
            fileNames = new ArrayList();

            // A trailing backslash makes DirectoryInfo name the folder itself; a null sourceDir
            // skips all work and leaves the outputs empty.
            if ((null != sourceDir) && (!sourceDir.EndsWith("\\")))
                sourceDir = sourceDir + "\\";
            if (sourceDir != null)
            {
                DirectoryInfo dirInfo = null;
                try
                {
                    // The FailException thrown for a missing directory is caught right below
                    // together with any path error, so both cases are handled the same way.
                    dirInfo = new DirectoryInfo(sourceDir);
                    if (!dirInfo.Exists)
                        throw new FailException("Directory does not exist!");
                }
                catch (Exception dirNotExists)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.fileCopyUtils, 
                        "Source directory is not accessible/does not exist. Additional files will not be transferred", dirNotExists);
                    // Clearing sourceDir here is what stops the collection step below from running
                    // after the failure.
                    sourceDir = null;
                }
                if (sourceDir != null)
                {
                    if ((null != sourceDir) && sourceDir.EndsWith("\\"))
                        sourceDir = sourceDir.Substring(0, sourceDir.Length - 1);
                    
                    // The list and the running size are passed by reference so that each recursive
                    // call appends to the same collection and adds to the same total.
                    ExtractAdditionalFiles(dirInfo, filePattern, ref fileNames, ref additionalFilesSize);
                }
			}
		}

        /// <summary>
        /// Adds the full path and byte length of every file in dirInfo that matches any pattern,
        /// then recurses into subdirectories when the pattern flag is set. A failure on one file or
        /// one pattern is logged as a warning and the loop goes on. A file matched by two patterns
        /// is added twice and its size is counted twice.
        /// </summary>
        private static void ExtractAdditionalFiles(DirectoryInfo dirInfo, string[] filePattern, ref IList fileNames, ref long additionalFilesSize)
        {
            // The flag is overwritten on each pass, so it ends up holding the result for the last
            // pattern whose GetFiles call succeeded; for {"*.txt", "readme"} it is false and
            // nothing recurses, for {"readme", "*.txt"} it is true.
            bool isPattern = false;
            for (int fpi = 0; fpi < filePattern.Length; ++fpi)
            {
                try
                {

                    FileInfo[] fileInfo = dirInfo.GetFiles(filePattern[fpi]);
                    // A pattern counts as a wildcard if it contains '*' or '?', for example
                    // "*.dcm" or "img?.txt".
                    isPattern = (filePattern[fpi].IndexOf('*') != -1) || (filePattern[fpi].IndexOf('?') != -1);
                    for (int i = 0; i < fileInfo.Length; i++)
                    {
                        try
                        {
                            fileNames.Add(fileInfo[i].FullName);
                            if (LogEvent.fileCopyUtils.IsOn)
                                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.fileCopyUtils,
                                    "Additional file to be transferred: " + fileInfo[i].FullName);
                            additionalFilesSize = additionalFilesSize + fileInfo[i].Length;
                        }
                        catch (Exception ignoreFileExceptions)
                        {
                            Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogWarning(LogEvent.fileCopyUtils,
                                "Error in accessing additional file, skipping the file", ignoreFileExceptions);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogWarning(LogEvent.fileCopyUtils,
                            "Error in accessing the directory, Caught exception: " + exc.GetType().FullName, exc);
                }
            }

            // When recursion runs, the whole pattern list is applied again in every subdirectory,
            // so an exact name such as "readme" is also matched at every depth.
            if (isPattern)
            {
                try
                {
                    DirectoryInfo[] dirs = dirInfo.GetDirectories();
                    foreach (DirectoryInfo dir in dirs)
                    {
                        // The recursive call covers the full subtree, because each level checks
                        // the flag again on its own.
                        ExtractAdditionalFiles(dir, filePattern, ref fileNames, ref additionalFilesSize);
                    }

                }
                catch (Exception exc)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogWarning(LogEvent.fileCopyUtils,
                            "Error in accessing the directory, Caught exception: " + exc.GetType().FullName, exc);
                }               
            }

		}

        /// <summary>
        /// Encapsulates the replacement policy code.
        /// </summary>
        /// <param name="targetConnection"></param>
        /// <param name="homeDir"></param>
        /// <param name="sourceDir"></param>
        /// <param name="targetDir"></param>
        /// <param name="writePolicy"></param>
        /// <param name="fileName"></param>
        /// <param name="writingToCD"></param>
        public static void TransferFile(IDataRepositoryConnection targetConnection, string homeDir, string sourceDir,
                                         string targetDir, string writePolicy, string fileName, bool writingToCD)
        {
            // targetDir is the only optional argument; any other null is logged as a
            // user-recoverable error and nothing is written.
            if (targetConnection == null || homeDir == null || sourceDir == null || writePolicy == null || fileName == null)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogUserRecoverableError(LogEvent.fileCopyUtils,
                            "Invalid parameters for Transfer file");
                return; //ERROR CONDITION... so return
            }

            // The target directory is made relative: a trailing backslash is added and any drive
            // prefix is cut off, and a null value becomes an empty string.
            if (targetDir != null)
            {
                if (targetDir.EndsWith("\\") == false)
                    targetDir = targetDir + '\\';

                // Cuts the drive letter, the colon and the character after the colon; for example
                // "D:\Data\" has ':' at index 1, so Substring(3) gives "Data\".
                if (targetDir.IndexOf(':') != -1) //If it has the drive letter, strip it off
                    targetDir = targetDir.Substring(targetDir.IndexOf(':') + 2);
            }
            else
                targetDir = "";

            // sourceDir must end in a backslash so that its length covers the separator when the
            // relative name is cut out of fileName below.
            if (sourceDir.EndsWith("\\") == false)
                sourceDir = sourceDir + '\\';

            StringBuilder sb;
			// For CD output both fileName and sourceDir are converted to Win32 short (8.3) names,
			// so they stay in the same form and the prefix strip below still lines up.
			if (writingToCD)
			{
				sb = new StringBuilder(200);

				// The StringBuilder holds up to 200 characters, and the ANSI call fills it in
				// place.
				GetShortPathName(fileName, sb, 200);
				fileName = sb.ToString();

				//Remove all the characters and set it to the sourceDir.
				sb.Remove(0, sb.Length);
				GetShortPathName(sourceDir, sb, 200);
				sourceDir = sb.ToString();
			}
			else if (fileName.Length >= 256)
			{
				// Outside CD mode, names of 256 characters or more are rejected here, before any
				// stream is opened; a 260-character name is logged and skipped.
				Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogUserRecoverableError(LogEvent.fileCopyUtils,
							"Unable to write " + fileName + "Length of File name is greater than 256 character.");
				return;
			}

            System.IO.Stream fileStream = null;
            try
            {
                // If opening fails, the warning is logged and the method carries on with
                // fileStream left null.
                fileStream = Zentevik.EvvaVex.Private.Base.Utilities.Stream.ResourceUtil.GetResourceAsStream(fileName, null);
            }
            catch (Exception e)
            {
                 // ignore the file and continue
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogWarning(LogEvent.fileCopyUtils, "Error in accessing additional file: " + fileName + ", Skipping the same", e);
            }
             
            // The adapter wraps the stream in the byte input form that WriteStream takes below.
            Zentevik.EvvaVex.Private.Base.Utilities.IO.StreamToByteInputStreamConverter fileAdapter = new
                                    Zentevik.EvvaVex.Private.Base.Utilities.IO.StreamToByteInputStreamConverter(fileStream);

            // Makes the name relative by dropping the sourceDir prefix and turning '/' into '\';
            // for example "C:\src\" with "C:\src\sub/a.txt" gives "sub\a.txt". fileName must start
            // with sourceDir.
            fileName = fileName.Substring(sourceDir.Length).Replace('/', '\\');
            String destFileName = null;
            string irmURLData = null;

            // destFileName is the absolute local path used for the existence and timestamp checks,
            // while irmURLData is the same path relative to the home directory and is what the
            // repository receives; for example homeDir "E:\" with targetDir "Data\" gives
            // "E:\Data\sub\a.txt" and "Data\sub\a.txt".
            if (string.IsNullOrEmpty(targetDir))
            {
                destFileName = homeDir + fileName;
                irmURLData = fileName;
            }
            else
            {
                destFileName = homeDir + targetDir + fileName;
                irmURLData = targetDir + fileName;
            }

            try
            {
                bool bWrite = true;
                // The policy is matched without regard to case through the invariant culture, so
                // "OverwriteIfLatest" selects the OVERWRITEIFLATEST case.
                switch (writePolicy.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "OVERWRITEALWAYS":
                        break;
                    // An existing destination is left untouched under this policy.
                    case "DONOTOVERWRITE":
                        if (File.Exists(destFileName))
                            bWrite = false;
                        break;
                    // The write is skipped only when the destination exists and its last-write
                    // time is later than the source's; equal timestamps still overwrite.
                    case "OVERWRITEIFLATEST":
                        string sourceFileName = sourceDir + SystemConstants.fileSeparator + fileName;
                        if (File.Exists(destFileName) &&
                            DateTime.Compare(File.GetLastWriteTime(sourceFileName),
                                File.GetLastWriteTime(destFileName)) < 0)
                            bWrite = false;
                        break;
                    // Any unknown policy is logged and then handled exactly like DONOTOVERWRITE.
                    default:
                        if (LogEvent.fileCopyUtils.isOn)
                                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.fileCopyUtils,
                                "Incorrect WritePolicy value '" + writePolicy + "' specified in performer inParameter. using default 'DoNotOverWrite'");
                        if (File.Exists(destFileName)) //Since by default in DoNotOverWrite mode
                            bWrite = false;
                        break;

                }

                // Before overwriting, the existing copy is removed through the native connection's
                // file system by its relative path. If that connection does not expose
                // IFileSystem, nothing is removed and the write goes ahead.
                if (bWrite)
                {
                    if (File.Exists(destFileName))
                    {
						// Direct casts: targetConnection must implement
						// IGetNativeRepositoryConnection here and IStreamURLOutput below,
						// otherwise an InvalidCastException is raised, and the IOException handler
						// does not catch it.
						IDataRepositoryConnection nativeConnection = ((IGetNativeRepositoryConnection)targetConnection).NativeRepositoryConnection;
                        IFileSystem fileSystemInfo = nativeConnection as IFileSystem;

                        if (fileSystemInfo != null)
                            fileSystemInfo.Rm(irmURLData);
                    }

                    try
                    {
                        ((IStreamURLOutput)targetConnection).WriteStream(irmURLData, fileAdapter);
                    }
                    catch (Exception e)
                    {
                        // A failed write is logged at info level with the name passed through
                        // patient anonymization, and the method returns normally.
                        Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.fileCopyUtils, "Some error while Transfering " + 
                            PatientAnonymization.AnonymizePatientInfoForDeployment(fileName)+ ". So Skipping this file", e);
                        // ignore the file and continue
                    }
                }
            }
            catch (IOException e)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.
                    LogUserRecoverableError(LogEvent.fileCopyUtils,
                                    "Transfer of additional(non-DICOM) files to CD or DVD repository failed, Caught exception: "
                                     + e.GetType().FullName, e);
            }
            finally
            {
                // The source stream is closed on every path once the try block has been entered,
                // including after a skipped or failed write.
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// Check whether media is inserted or not
        /// </summary>
        /// <param name="targetConnection"></param>
        /// <returns></returns>
        public static bool MediaPresent(IDataRepositoryConnection targetConnection)
        {
            // Reads the string attribute from the repository info and returns true only for an
            // exact, case-sensitive "MediaPresent"; a missing interface, info object or value
            // gives false. IsMediaPresent performs the same check.
            bool bMediaPresent = false;
            IRepositoryInfo _repositoryInfo = targetConnection as IRepositoryInfo;
            if (null != _repositoryInfo)
            {
                IDataObject repositoryInfo = _repositoryInfo.RepositoryInfo;
                if (repositoryInfo != null)
                {
                    String media = DAIUtil.GetStringValue(repositoryInfo, 1073831943);

                    if ((!String.IsNullOrEmpty(media)) && media.Equals("MediaPresent"))
                        bMediaPresent = true;
                }
            }

            return bMediaPresent;
        }

        /// <summary>
        /// This function checks if we have a inserted media of TYPE CD
        /// </summary>
        /// <param name="targetConnection"></param>
        /// <returns></returns>
        public static bool InsertedMediaIsCD(IDataRepositoryConnection targetConnection)
        {
            // Returns true only when the first entry of the string array starts with "CD",
            // ignoring case; for example "cd-r" gives true and "DVD" gives false. Later entries
            // are never looked at.
            bool bCD = false;
            IRepositoryInfo _repositoryInfo = targetConnection as IRepositoryInfo;
            if (null != _repositoryInfo)
            {
                IDataObject repositoryInfo = _repositoryInfo.RepositoryInfo;
                if (repositoryInfo != null)
                {
                    string[] media = DAIUtil.GetStringArrayValue(repositoryInfo, 536870960);
                    if (media != null && (media.Length > 0))
                    {
                        if (media[0].StartsWith("CD", /*ignoreCase=*/true, CultureInfo.InvariantCulture))
                            bCD = true;
                    }
                }
            }
            return bCD;
        }

        /// <summary>
        /// Check if media is write able or not
        /// </summary>
        public static bool IsWritableMedia(IDataRepositoryConnection targetConnection)
        {
            // Returns true if any entry of the string array equals "Writable", ignoring case; for
            // example {"ReadOnly", "WRITABLE"} gives true.
            bool bWritable = false;
            IRepositoryInfo _repositoryInfo = targetConnection as IRepositoryInfo;
            if (null != _repositoryInfo)
            {
                IDataObject repositoryInfo = _repositoryInfo.RepositoryInfo;
                if (repositoryInfo != null)
                {
                    string[] media = DAIUtil.GetStringArrayValue(repositoryInfo, 1073831936);
                    if (media != null)
                    {
                        for (int i = 0; i < media.Length; i++)
                        {
                            if (media[i].Equals("Writable", StringComparison.InvariantCultureIgnoreCase))
                                bWritable = true; 
                        }
                    }
                }
            }
            return bWritable;
        }

        /// <summary>
        /// Check whether media is inserted or not
        /// </summary>
        /// <param name="targetConnection"></param>
        /// <returns></returns>
        public static bool IsMediaPresent(IDataRepositoryConnection targetConnection)
        {
            // Same logic and attribute as MediaPresent: false unless the value is exactly
            // "MediaPresent".
            bool bMediaPresent = false;
            IRepositoryInfo repositoryInfo = targetConnection as IRepositoryInfo;
            if (null != repositoryInfo)
            {
                IDataObject repositoryInfoDataObject = repositoryInfo.RepositoryInfo;
                if (repositoryInfoDataObject != null)
                {
                    String media = DAIUtil.GetStringValue(repositoryInfoDataObject, 1073831943);

                    if ((!String.IsNullOrEmpty(media)) && (media.Equals("MediaPresent")))
                        bMediaPresent = true;
                }
            }

            return bMediaPresent;
        }
        ///<summary>
        /// Get the amount of free space left on the medium.
        /// Returns 0 if it is not known.
        ///</summary>
        public static long FreeSpace(IDataRepositoryConnection targetConnection)
        {
            // Only the first element of the 64-bit array is used; a missing interface, info object
            // or array, or an empty array, leaves the result at 0.
            long nLeft = 0;
            IRepositoryInfo repositoryInfo = targetConnection as IRepositoryInfo;
            if (null != repositoryInfo)
            {
                IDataObject repositoryInfoDataObject = repositoryInfo.RepositoryInfo;
                if (repositoryInfoDataObject != null)
                {
                    long[] freeSpace = DAIUtil.GetInt64ArrayValue(repositoryInfoDataObject, 1073831940);
                    if (freeSpace != null && (freeSpace.Length > 0))
                        nLeft = freeSpace[0];
                }
            }
            return nLeft;
        }

        /// <summary>
        /// Copies the viewer files named in the local system's viewing settings to a folder under
        /// targetBaseLocation. It does nothing, without a log entry, if either settings object is
        /// missing.
        /// </summary>
        public static void CopyDICOMViewer(string targetBaseLocation)
        {
            if (string.IsNullOrEmpty(targetBaseLocation))
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.
                    Log.LogWarning(LogEvent.fileCopyUtils, "Home dir of the Target location is null or empty. Please check the target configuration");
                return;
            }

            if (!targetBaseLocation.EndsWith("\\"))
                targetBaseLocation += @"\";

			// The configuration path goes from the local system object to its included system
			// settings and then to the viewing settings, and each level may be null.
			ConfigurationAccessLayer configurationAccessLayer = Factory.ConfigurationAccessLayer;
			IDataObject localSystem = configurationAccessLayer.LocalSystem;

			IDataObject includedSystemSettings = DAIUtil.GetDataObjectValue(localSystem, 805377103);

			if (includedSystemSettings != null)
			{
				IDataObject viewingSettings = DAIUtil.GetDataObjectValue(includedSystemSettings, 805377104);

				if (viewingSettings != null)
				{
					string dicomViewerInputLocation = null;
					string[] dicomViewerFileList = null;
					string dicomViewerOutputLocation = null;

					dicomViewerInputLocation = DAIUtil.GetStringValue(viewingSettings, 805377109);
					dicomViewerFileList = DAIUtil.GetStringArrayValue(viewingSettings, 805377189);
					dicomViewerOutputLocation = DAIUtil.GetStringValue(viewingSettings, 805377190);

					// With no input location configured, files are taken from the install
					// directory instead.
					if (string.IsNullOrEmpty(dicomViewerInputLocation))
					{
						dicomViewerInputLocation = Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities.NativeConfiguration.InstallDir;

						if (dicomViewerFileList != null && (dicomViewerFileList.Length > 0))
						{
							for (int i = 0; i < dicomViewerFileList.Length; i++)
							{
								// A "*" or "*.*" entry would copy the whole install directory, so
								// that combination is refused and the copy is abandoned; the
								// comparison is exact, so "*.DLL" passes.
								if (0 == String.Compare(dicomViewerFileList[i], "*") ||
										0 == String.Compare(dicomViewerFileList[i], "*.*"))
								{
									Zentevik.EvvaVex.Private.Base.Utilities.Logging.
											Log.LogWarning(LogEvent.fileCopyUtils, "Wrong combination of DICOMViewerInputLocation and DICOMViewerFileList in system configuration. " +
											"*.* in DICOMViewerFileList is not allowed " +
											" when DICOMViewerInputLocation is null or blank." +
											"Skipping the DICOMViewer copy ");
									return;
								}
							}
						}
					}


					// The configured output folder is relative to the target base; for example
					// "E:\" with "Viewer" gives "E:\Viewer\", and a null value leaves just the
					// base folder.
					dicomViewerOutputLocation = targetBaseLocation + dicomViewerOutputLocation;
					if (!dicomViewerOutputLocation.EndsWith("\\"))
						dicomViewerOutputLocation += "\\";

					// The copy runs only when the file list has at least one entry; the final true
					// strips the read-only attribute, which files copied from CD sources may
					// carry.
					if (!string.IsNullOrEmpty(dicomViewerInputLocation) && !string.IsNullOrEmpty(dicomViewerOutputLocation)
						&& dicomViewerFileList != null && (dicomViewerFileList.Length > 0))
						CopyFiles(dicomViewerInputLocation, dicomViewerOutputLocation, dicomViewerFileList, true);
				}
			}
        }

        /// <summary>
        /// This function can be used to recursively copy all the files or some files(filepattern) matching
        /// a specified pattern from source path to target path.
        /// </summary>
        public static void CopyFiles(string sourceDirectory, string targetDirectory, string[] filePattern, bool removeReadOnlyAttribute)
        {
            // Copies files that match each pattern from sourceDirectory into targetDirectory. A
            // pattern that matches no files is tried as a directory name, and that directory is
            // copied in full.
            if (sourceDirectory != null && !sourceDirectory.EndsWith(SystemConstants.fileSeparator))
                sourceDirectory = sourceDirectory + SystemConstants.fileSeparator;

            // A missing source is logged and the call returns before the target directory is
            // created.
            DirectoryInfo dirInfo = new DirectoryInfo(sourceDirectory);
            if (!dirInfo.Exists)
            {
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.
                            Log.LogWarning(LogEvent.fileCopyUtils, "Source directory is not exists");
                return;
            }

            if (targetDirectory != null && !targetDirectory.EndsWith(SystemConstants.fileSeparator))
                targetDirectory = targetDirectory + SystemConstants.fileSeparator;

            // The target is created with the directory security from FileUtil when it does not
            // exist yet.
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory, Zentevik.EvvaVex.Private.Base.Utilities.IO.FileUtil.DirSecurityForEveryoneWithFullControl);

			// Unlike ExtractAdditionalFiles, this flag changes only for patterns that matched
			// files, so it keeps the value of the last such pattern.
			bool isPattern = false;

            for (int i = 0; i < filePattern.Length; i++)
            {
                // GetFiles sits outside any try, so an error listing the source directory
                // propagates to the caller.
                FileInfo[] fileInfo = dirInfo.GetFiles(filePattern[i]);
                if (fileInfo != null && fileInfo.Length > 0) //If file exists...copy it
                {
                    isPattern = (filePattern[i].IndexOf('*') != -1) || (filePattern[i].IndexOf('?') != -1);
                    for (int fileCount = 0; fileCount < fileInfo.Length; fileCount++)
                    {
                        try
                        {
                            string file = targetDirectory + fileInfo[fileCount].Name;
                            // Existing target files are never overwritten; the copy, and the
                            // removal of the read-only attribute, happen only for new files.
                            if (!File.Exists(file))
                            {
                                fileInfo[fileCount].CopyTo(file);

                                // set the file attributes to readOnly flag off, if it has readOnly attribute set
                                if (removeReadOnlyAttribute)
                                    File.SetAttributes(file, (File.GetAttributes(file) & ~FileAttributes.ReadOnly));
                            }
                        }
                        catch (Exception ignoreFileExceptions)
                        {
                            Zentevik.EvvaVex.Private.Base.Utilities.Logging.
                                Log.LogWarning(LogEvent.fileCopyUtils, "Error in accessing the additional file, skipping the file", ignoreFileExceptions);
                        }
                    }
                }
                else //Else look for the directory..recurisvely call the CopyFiles function for that directory
                {
                    // A pattern that matched no files is tried as a directory name, and each
                    // directory found is copied in full with the "*" pattern.
                    DirectoryInfo[] dirInfos = dirInfo.GetDirectories(filePattern[i]);
                    if (dirInfos.Length > 0)
                    {
                        for (int j = 0; j < dirInfos.Length; j++)
                        {
                            // The subdirectory is copied into a folder of the same name under the
                            // target, for example "Viewer\bin" into "Out\bin".
                            CopyFiles(dirInfos[j].FullName, targetDirectory + dirInfos[j].Name,
                                        new string[1] { "*" }, removeReadOnlyAttribute);
                        }
                    }
                    else
					{
                        //ignore if not found
						Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogInfo(LogEvent.fileCopyUtils, "Skipping the copy of " + filePattern[i] + " to target location. Reason: File is not present.");
					}
                }
            }

            // For wildcard patterns, every subdirectory is processed with the same pattern list,
            // and its target folder is created only if it holds a matching file or directory.
            if (isPattern)
            {
                try
                {
                    DirectoryInfo[] dirs = dirInfo.GetDirectories();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        CopyFiles(dirs[i].FullName, targetDirectory + dirs[i].Name, filePattern, 
                                                                    removeReadOnlyAttribute);
                    }

                }
                catch (Exception exc)
                {
                    Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogWarning(LogEvent.fileCopyUtils,
                            "Error in accessing the directory, Caught exception: " + exc.GetType().FullName, exc);
                }               
            }
        }

        /// <summary>
        /// This function can be used to move a directory from one volume to another volume.
        /// </summary>
        public static void DirectoryMoveToDifferentVolume(string sourcePath, string targetPath)
        {
            // Moves subdirectories first, then files, and deletes the source last; it works from
            // the bottom up so that each Delete call sees an empty directory.
            DirectoryInfo sourceDirInfo = new DirectoryInfo(sourcePath);
            DirectoryInfo[] subDirInfo = sourceDirInfo.GetDirectories();

            if (!targetPath.EndsWith(SystemConstants.fileSeparator))
                targetPath += SystemConstants.fileSeparator;

            // Each target subdirectory is created before the recursive call, which in turn moves
            // its contents and deletes the source subdirectory.
            for(int count=0;count<subDirInfo.Length;count++)
            {
                String newTargetDir = targetPath + subDirInfo[count].Name + SystemConstants.fileSeparator;
                Directory.CreateDirectory(newTargetDir, Zentevik.EvvaVex.Private.Base.Utilities.IO.FileUtil.DirSecurityForEveryoneWithFullControl);

                string subDirCurrentPath = subDirInfo[count].FullName.EndsWith(SystemConstants.fileSeparator) ? subDirInfo[count].FullName : subDirInfo[count].FullName + SystemConstants.fileSeparator;
                // The path gets a trailing separator so that the child call builds target paths
                // the same way.
                DirectoryMoveToDifferentVolume(subDirCurrentPath, newTargetDir);
            }

            // This call creates targetPath when the source has no subdirectories, because nothing
            // above has created it yet.
            if (!Directory.Exists(targetPath))
                Directory.CreateDirectory(targetPath, Zentevik.EvvaVex.Private.Base.Utilities.IO.FileUtil.DirSecurityForEveryoneWithFullControl);

            FileInfo[] fileInfoArray = sourceDirInfo.GetFiles();
            for (int count = 0; count < fileInfoArray.Length; count++)
            {
                // Files are moved one by one into the flat target path; FileInfo.MoveTo throws if
                // a file with that name already exists there.
                fileInfoArray[count].MoveTo(targetPath + fileInfoArray[count].Name);
            }

            // The non-recursive Delete succeeds only because the recursive calls and the file
            // moves above have already emptied the directory.
            sourceDirInfo.Delete();
        }
    }
}
