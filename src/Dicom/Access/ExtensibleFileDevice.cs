using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services;
using Zentevik.EvvaVex.Private.Base.FileRepository;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    /// <summary>
    /// The Extensible File Device class allows access, store and delete of Repository objects 
    /// </summary>
    public class ExtensibleFileDevice : IDevice, IOpenFileRead, IOpenFileReadEx, IOpenFileWrite,
                                        IContextAccess, IDICOMFileGenerateInfo, IFileSystem, IDICOMHomeDir, IMediaStatus, IConfiguration
    {
        /// <summary>
        /// Tags for the configuration attributes and context keys read below. DicomHomeDirTag and
        /// ObjectLocationTag are also sent to plugins as context keys.
        /// </summary>
        private const uint DicomHomeDirTag = 805376036u;
        private const uint DicomDirFileNameTag = 805377198u;
        private const uint PluginReferencesTag = 805377201u;
        private const uint PluginContextTag = 805377202u;
        private const uint PluginAliasNameTag = 805377203u;
        private const uint ObjectLocationTag = 805377263u;
        private const uint DeviceIdentifierTag = 805377264u;

        private String deviceName;
        private IDataObject configurationData;

        private IDICOMFileAccess accessPlugin;
        private IDICOMFileStore storePlugin;
        private IDICOMFileDelete deletePlugin;
        private IDICOMFileSystem fileSystemPlugin;

        private UIntKeyArrayHashtable contextObjects;
        private String dicomHomeDir;
        private bool isAccessAllowed;
        private bool isStoreAllowed;
        private bool isDeleteAllowed;
        private bool isFileSystemAllowed;

        // the default file name
        private String dicomDirFileName = "DICOMDIR";

        /// <summary>
        /// Null until assigned through FileInfo. It is passed as-is to store connections.
        /// </summary>
        private IDictionary<int, String> fileInfo = null;

        #region Private methods

        /// <summary>
        /// Method to delete local instance
        /// </summary>
        /// <param name="filePath">local instance path</param>
        private void DeleteLocalFile(String filePath)
        {
            if (File.Exists(filePath))
            {
                //check whether this is a ReadOnly file
                if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // A read-only file is refused before any delete is attempted. The
                    // "directory"/"file" wording depends on whether the home directory exists, not
                    // on what filePath is.
                    throw new FileNotWritableException((Directory.Exists(dicomHomeDir) ? "directory: " : "file: ") + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath) + " cannot be written.");
                }

                try
                {
                    // remove the file using system call
                    File.Delete(filePath);

                    // for successful completion
                    Log.LogDebug(LogEvent.extFileDevice, "successfully deleted file: " + filePath);
                }
                catch (Exception ex)
                {
                    // can not delete last file
                    throw new IOException(("Couldn't remove " + (Directory.Exists(dicomHomeDir) ? "directory: " : "file: ") + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath)), ex);
                }
            }
            else
            {
                // A missing file is an error, not a silent no-op.
                throw new FileNotFoundException("Specified path cannot be found : " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
            }
        }


        /// <summary>
        /// Method to Open DICOM File connection
        /// </summary>
        /// <param name="filePath">local file path</param>
        /// <param name="forWrite">flag to indicate whether to open the file for write</param>
        /// <returns></returns>
        private FileConnection OpenFileConnection(string filePath, bool forWrite)
        {
            // some exceptions would have been handled by the FileConnection

            // check for the full path, if not make the file path absolute
            if (!Path.IsPathRooted(filePath) && !filePath.StartsWith(dicomHomeDir))
            {
                // Relative paths are joined to the home directory with a backslash. A path that
                // already begins with the home directory text is left unchanged, so it is not
                // prefixed twice.
                filePath = dicomHomeDir + "\\" + filePath;
            }

            return new FileConnection(filePath, forWrite);
        }

        /// <summary>
        /// Method to Read the Plugin configuration
        /// </summary>
        /// <param name="connPlugin">plugin configuration</param>
        /// <param name="pluginAlias">plugin Alias</param>
        /// <param name="pluginConfig">plugin Configuration containing any application specific settings</param>
        private void ReadPluginConfig(IDataObject connPlugin, out String pluginAlias, out String pluginConfig)
        {
            pluginAlias = null;
            pluginConfig = null;
            // read alias
            String[] aliases = DAIUtil.GetStringArrayValue(connPlugin, PluginAliasNameTag);
            // Only the first alias is used. An empty first entry counts as not configured.
            if (aliases != null && aliases.Length > 0 && !String.IsNullOrEmpty(aliases[0]))
            {
                pluginAlias = aliases[0];
            }
            else
            {
                // The context string is read only to name the failing entry in the message.
                String repositoryName = DAIUtil.GetStringValue(connPlugin, PluginContextTag);
                String exceptionMessage = "Improper Configuration, Plugin Alias not configured, for context access : " + repositoryName;
                Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                throw new FailException(exceptionMessage);
            }

            // This may be null. Callers pass it to plugins without checking it.
            pluginConfig = DAIUtil.GetStringValue(connPlugin, ObjectLocationTag);
        }

        /// <summary>
        /// Method to notify the plugins of the context to be associated for every connection
        /// </summary>
        /// <param name="tag">notification tag</param>
        /// <param name="value">notification value</param>
        private void InitPluginContext(uint tag, object value)
        {
            IContextAccess contextPluginAccess = null;
            contextPluginAccess = accessPlugin as IContextAccess;
            if (contextPluginAccess != null)
            {      // it is optional to support this interface, quietly ignore if not present
                // Plugins may ignore context values. Support for IContextAccess is optional for
                // each plugin.
                contextPluginAccess.set_ContextObject(tag, value);
            }

            contextPluginAccess = storePlugin as IContextAccess;
            if (contextPluginAccess != null)
            {      // it is optional to support this interface, quietly ignore if not present
                contextPluginAccess.set_ContextObject(tag, value);
            }

            contextPluginAccess = deletePlugin as IContextAccess;
            if (contextPluginAccess != null)
            {      // it is optional to support this interface, quietly ignore if not present
                contextPluginAccess.set_ContextObject(tag, value);
            }
            contextPluginAccess = fileSystemPlugin as IContextAccess;
            if (contextPluginAccess != null)
            {      // it is optional to support this interface, quietly ignore if not present
                contextPluginAccess.set_ContextObject(tag, value);
            }
        }

        #endregion

        #region Public methods (IOpenRead)

        /// <summary>
        /// method to open a local file for read
        /// </summary>
        /// <param name="filePath">local absolute file path</param>
        /// <returns>Input Stream</returns>
        public virtual IByteInputStream OpenFileRead(String filePath)
        {
            // return variable
            IByteInputStream newDICOMObject = null;

            Log.LogDebug(LogEvent.extFileDevice, "File - reading: " + filePath);

            // check for DICOMDIR file access
            // Not sure if the application makes any check for presence of DICOMDIR
            // hence sending FileConnection as it supports functionalities required.
            if (filePath.StartsWith(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                newDICOMObject = OpenFileConnection(filePath, false);
            }
            else if (isAccessAllowed)
            {
                // open read-only connection
                newDICOMObject = new ExtensibleFileConnection(accessPlugin);
                ((ExtensibleFileConnection)newDICOMObject).InitForRead(filePath);
            }
            else
            {
                // raise the notsupported exception
                String msg = "Access functionality not supported for this repository";
                Log.LogFailed(LogEvent.extFileDevice, msg);
                throw new NotSupportedException(msg);
            }

            return newDICOMObject;
        }

        /// <summary>
        /// method to open multiple files for read
        /// </summary>
        /// <param name="filePaths">array of absolute file paths</param>
        /// <param name="readChunkSize">chunk size to read</param>
        /// <returns>Array of Input Streams</returns>
        public IByteInputStream[] OpenMultipleFilesForRead(string[] filePaths, int readChunkSize)
        {
            // A null array throws here. An empty array yields an empty result only when the plugin
            // supports multi-file reads.
            int numFilesToOpen = filePaths.Length;
            IByteInputStream[] newDICOMObjects = new IByteInputStream[numFilesToOpen];
            IDICOMFileAccessEx exAccessPlugin = accessPlugin as IDICOMFileAccessEx;
            if (exAccessPlugin != null)
            {
                // The plugin must return one stream per path, in the same order, because streams
                // are paired with paths by index. A shorter array throws IndexOutOfRangeException
                // partway through, after some connections have been created.
                Stream[] multipleReadableStreams = ((IDICOMFileAccessEx) accessPlugin).GetMultipleReadableStreams(filePaths, readChunkSize);
                for (int fileIndex = 0; fileIndex < filePaths.Length; fileIndex++)
                {
                    Log.LogDebug(LogEvent.mediaAccess, "File - reading: " + filePaths[fileIndex]);
                    // open read-only connection
                    newDICOMObjects[fileIndex] = new ExtensibleFileConnection(accessPlugin);
                    ((ExtensibleFileConnection)newDICOMObjects[fileIndex]).InitForRead(filePaths[fileIndex],
                                                                                         multipleReadableStreams[fileIndex]);
                }
            }
            else
            {
                throw new IOException("underlying plugin does not support reading multiple files");
            }
            return newDICOMObjects;
        }
        #endregion

        #region Public methods (IDevice)

        /// <summary>
        /// The name set here is overwritten whenever DICOMHomeDir is assigned, including during
        /// ConfigurationData.
        /// </summary>
        public virtual void Init(String deviceNumber, int options)
        {
            deviceName = deviceNumber;
        }

        #endregion

        #region Public methods (IOpenFileWrite)

        /// <summary>
        /// method to open a local file for write
        /// </summary>
        /// <param name="filePath">local absolute file path</param>
        /// <returns>Output Stream</returns>
        public virtual IByteOutputStream OpenFileWrite(String filePath)
        {
            // return variable
            IByteOutputStream newDICOMObject = null;

            Log.LogDebug(LogEvent.extFileDevice, "File - writing: " + filePath);

            // check for DICOMDIR file access
            if (filePath.StartsWith(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                newDICOMObject = OpenFileConnection(filePath, true);
            }
            else if (isStoreAllowed)
            {
                // open write-only connection
                newDICOMObject = new ExtensibleFileConnection(storePlugin);
                ((ExtensibleFileConnection)newDICOMObject).InitForWrite(filePath, fileInfo);
            }
            else
            {
                // raise the notsupported exception
                String msg = "Store functionality not supported for this repository";
                Log.LogFailed(LogEvent.extFileDevice, msg);
                throw new NotSupportedException(msg);
            }

            return newDICOMObject;
        }

        #endregion

        #region Public methods (IConfiguration)

        /// <summary>
        /// Property to set configuration data
        /// </summary>
        public IDataObject ConfigurationData
        {
            get
            {
                return configurationData;
            }
            set
            {
                bool isDataObjectContained;
                // The DICOMDIR name is replaced only when the attribute is present. If it is
                // absent, "DICOMDIR" is kept. If it is present but empty, configuration fails,
                // because every DICOMDIR routing check depends on this name.
                String val = DAIUtil.GetStringValue(value, DicomDirFileNameTag, out isDataObjectContained);
                if (isDataObjectContained)
                {
                    if (String.IsNullOrEmpty(val))
                    {
                        throw new FailException("DicomDir filename attribute specified but empty, do not know which DicomDir to use");
                    }
                    dicomDirFileName = val;
                }

                // assign member variable
                configurationData = value;
                // The home directory must be set before the plugin loop below, because each plugin
                // that accepts context data is given dicomHomeDir from this value.
                DICOMHomeDir = DAIUtil.GetStringValue(value, DicomHomeDirTag);

                // Get the children
                IDataObjectArray array = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(value, PluginReferencesTag, false);

                // only process if the children have some info.
                if (array != null)
                {
                    // Walk through childrens
                    IDataObject childData = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
                    for (int index = 0; index < array.NrOfElements; index++)
                    {
                        // get the context
                        String pluginContext = ConfigUtil.GetConfigStringValue(array[index], PluginContextTag, false);
                        // Every plugin entry must name a context. One entry without a context
                        // aborts the whole configuration, and plugins assigned earlier in the loop
                        // stay assigned.
                        if (pluginContext != null)
                        {
                            // Read plugin config
                            String pluginAlias, pluginConfig;

                            // Read plugin configuration
                            ReadPluginConfig(array[index], out pluginAlias, out pluginConfig);

                            // ReadPluginConfig has already thrown if the alias is missing, so the
                            // alias is non-null here. A context name that matches none of the
                            // branches below still creates the instance, but the instance is then
                            // dropped.
                            object newPlugin = Factory.CreateInstance(pluginAlias);

                            // Check if the plugin supports work on context then
                            // set context data
                            if (newPlugin is IContextData)
                            {
                                DAIUtil.SetStringValue(childData, DicomHomeDirTag, dicomHomeDir);
                                ((IContextData)newPlugin).ContextData = childData;
                            }

                            // Context names are compared ordinally and ignoring case. A later
                            // entry with the same context replaces the earlier plugin.
                            if (pluginContext.Equals("Access", StringComparison.OrdinalIgnoreCase))
                            {
                                // Assign to Access Plugin
                                accessPlugin = (IDICOMFileAccess)newPlugin;
                                isAccessAllowed = true;

                                // Check if the plugin supports work on context then
                                // set context data
                                IContextAccess contextPluginAccess = accessPlugin as IContextAccess;
                                if (contextPluginAccess != null)
                                {
                                    // The plugin-specific location string may be null when
                                    // ObjectLocationTag is absent. It is passed on unchanged.
                                    contextPluginAccess.set_ContextObject(ObjectLocationTag, pluginConfig);
                                }

                                // Read the optional id tag
                                if (((IDataObjectReadAccess)array[index]).HasAttribute(DeviceIdentifierTag))
                                {
                                    // The identifier is read as a 16-bit value and widened to int.
                                    // It is only forwarded when the plugin accepts context
                                    // objects.
                                    int deviceId = DAIUtil.GetUInt16Value(array[index], DeviceIdentifierTag);
                                    // Check if the plugin supports work on context then
                                    // set context data
                                    if (contextPluginAccess != null)
                                    {
                                        contextPluginAccess.set_ContextObject(DeviceIdentifierTag, deviceId);
                                    }
                                }
                            }
                            else if (pluginContext.Equals("Store", StringComparison.OrdinalIgnoreCase))
                            {
                                // Assign to Store Plugin
                                storePlugin = (IDICOMFileStore)newPlugin;
                                isStoreAllowed = true;

                                // Check if the plugin supports work on context then
                                // set context data
                                IContextAccess contextPluginAccess = storePlugin as IContextAccess;
                                if (contextPluginAccess != null)
                                {
                                    contextPluginAccess.set_ContextObject(ObjectLocationTag, pluginConfig);
                                }

                                // Read the optional id tag
                                if (((IDataObjectReadAccess)array[index]).HasAttribute(DeviceIdentifierTag))
                                {
                                    int deviceId = DAIUtil.GetUInt16Value(array[index], DeviceIdentifierTag);
                                    // Check if the plugin supports work on context then
                                    // set context data
                                    if (contextPluginAccess != null)
                                    {
                                        contextPluginAccess.set_ContextObject(DeviceIdentifierTag, deviceId);
                                    }
                                }
                            }
                            else if (pluginContext.Equals("RepositoryDelete", StringComparison.OrdinalIgnoreCase))
                            {
                                // Assign to Delete Plugin
                                deletePlugin = (IDICOMFileDelete)newPlugin;
                                isDeleteAllowed = true;

                                // Check if the plugin supports work on context then
                                // set context data
                                IContextAccess contextPluginAccess = deletePlugin as IContextAccess;
                                if (contextPluginAccess != null)
                                {
                                    contextPluginAccess.set_ContextObject(ObjectLocationTag, pluginConfig);
                                }
                            }
                            else if (pluginContext.Equals("FileSystem", StringComparison.OrdinalIgnoreCase))
                            {
                                // Assign to File System Plugin
                                fileSystemPlugin = (IDICOMFileSystem)newPlugin;
                                isFileSystemAllowed = true;

                                // Check if the plugin supports work on context then
                                // set context data
                                IContextAccess contextPluginAccess = fileSystemPlugin as IContextAccess;
                                if (contextPluginAccess != null)
                                {
                                    contextPluginAccess.set_ContextObject(ObjectLocationTag, pluginConfig);
                                }
                            }
                        } // end if pluginContext
                        else
                        {
                            String exceptionMessage = "Improper Configuration , Plugin Context not configured properly";
                            Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                            throw new FailException(exceptionMessage);
                        }
                    } // end for
                } // end if
                else
                {
                    String exceptionMessage = "Improper Configuration , plugins not configured";
                    Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                    throw new FailException(exceptionMessage);
                }
            }
        }
        #endregion

        #region Public methods (IContextAccess)

        /// <summary>
        /// indexer property to get or put contextual information
        /// </summary>
        public virtual object this[uint tag]
        {
            get
            {
                // return null if contextObjects is not yet created
                if (contextObjects == null) return null;

                // return the contextObject based on tag
                return contextObjects[tag];
            }
            set
            {
                // initialize contextobjects if not created
                if (contextObjects == null)
                {
                    // The store is created lazily on the first set, so getters must tolerate null
                    // before that.
                    contextObjects = new UIntKeyArrayHashtable(8);
                }

                // put contextObject based on tag
                contextObjects[tag] = value;

                // Send notification to plugins
                InitPluginContext(tag, value);
            }
        } // indexer tag, value

        /// <summary>
        /// method to unloads a specific context object
        /// </summary>
        /// <param name="tag">tag for contextual information</param>
        public virtual void Remove(uint tag)
        {
            if (contextObjects != null)
            {   // actually delete
                // Removal affects only this device's own store. Plugins keep whatever value they
                // were last sent.
                Object obj = contextObjects[tag];
                contextObjects.Remove(tag);
            }
        }

        /// <summary>
        /// method to unloads all context objects
        /// </summary>
        public virtual void Clear()
        {
            // release all context objects
            if (contextObjects != null)
            {
                // Clearing also does not notify plugins.
                contextObjects.Clear();
            }
        }

        /// <summary>
        /// property to Get number of context objects
        /// </summary>
        public virtual int Count
        {
            get
            {
                if (contextObjects == null) return 0;
                return contextObjects.Count;
            }
        }

        /// <summary>
        /// property to get all contextual tags
        /// </summary>
        public virtual uint[] Tags
        {
            get
            {
                // With no entries this returns null rather than an empty array, so callers must
                // check for null.
                if (contextObjects == null || contextObjects.Count == 0) return null;

                int cnt = contextObjects.Count;
                uint[] result = new uint[cnt];
                contextObjects.GetKeys(result);
                return result;
            }
        }

        /// <summary>
        /// property to get all contextual values
        /// </summary>
        public virtual object[] Objects
        {
            get
            {
                // Null, not an empty array, when there are no entries.
                if (contextObjects == null || contextObjects.Count == 0) return null;

                int cnt = contextObjects.Count;
                object[] result = new object[cnt];
                contextObjects.CopyTo(result, 0);
                return result;
            }
        }

        /// <summary>
        /// method to check if contextual tag exists
        /// </summary>
        /// <param name="tag">tag for contextual information</param>
        /// <returns>bool</returns>
        public virtual bool ContainsTag(uint tag)
        {
            if (contextObjects == null) return false;
            return contextObjects.ContainsKey(tag);
        }

        /// <summary>
        /// method to check if contextual value exists
        /// </summary>
        /// <param name="theObject">object containing the contextual information</param>
        /// <returns>bool</returns>
        public virtual bool ContainsObject(Object theObject)
        {
            if (contextObjects == null) return false;
            return contextObjects.ContainsValue(theObject);
        }

        /// <summary>
        /// gets the contextual information through the interface
        /// </summary>
        /// <param name="tag">tag for contextual information</param>
        /// <returns>contextual object</returns>
        object IContextAccess.get_ContextObject(uint tag)
        {
            return this[tag];
        }

        /// <summary>
        /// puts the contextual information through the interface
        /// </summary>
        /// <param name="tag">tag for contextual information</param>
        /// <param name="value">contextual object</param>
        void IContextAccess.set_ContextObject(uint tag, object value)
        {
            this[tag] = value;
        }

        #endregion

        #region Public Methods (IDICOMFileGenerateInfo)

        /// <summary>
        /// DICOM File Generate Info
        /// </summary>
        public IDictionary<int, String> FileInfo
        {
            get { return fileInfo; }
            // The dictionary is handed to each write connection when it is opened, so later
            // changes only affect writes opened afterwards.
            set { fileInfo = value; }
        }


        /// <summary>
        /// property to get the available free space to store new instance on the device.
        /// </summary>
        public long AvailableFreeSpace
        {
            get
            {
                return MediaFreeSpace();
            }
        }

        /// <summary>
        /// property to get the total Capacity of the device.
        /// </summary>
        public long Capacity
        {
            get
            {
                return MediaCapacity();
            }
        }

        #endregion

        #region Public Methods (IFileSystem)

        /// <summary>
        /// Method to check if path or file exists
        /// </summary>
        /// <param name="path">path to the file or directory</param>
        /// <returns>true indicates file or path exists</returns>
        public bool FileExists(String path)
        {
            bool exists = false;
            // only does check for DICOMDIR
            if (path.Equals(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                // check for rooted path, file may get returned without full path
                if (!Path.IsPathRooted(path))
                {
                    path = dicomHomeDir + "\\" + path;
                }
                exists = File.Exists(path);
            }
            else
            {
                String exceptionMessage = "File : " + PatientAnonymization.AnonymizePatientInfoForDeployment(path) + " is not a DICOMDIR file, fileExists check not supported";
                Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                throw new FailException(exceptionMessage);
            }

            return exists;
        }

        /// <summary>
        /// Property to get the mounted/logged file system
        /// status of the device medium like CDROM
        /// </summary>
        public int FileSystemStatus
        {
            get
            {
                int status = 0;
                // 2 is reported when the media is writable, otherwise 0. Writability failures are
                // already swallowed by WritableMedia, so this never throws.
                if (WritableMedia) status = 2;
                return status;
            }
        }

        /// <summary>
        /// method to query whether any file system information has changed
        /// </summary>
        /// <returns>true if file system information has changed; else false</returns>
        public bool IsDirty()
        {
            // Always true, so callers can never rely on cached file system information from this
            // device.
            return true;
        }

        /// <summary>
        /// Method to List the files in the given path
        /// </summary>
        /// <param name="filePath">path to list the files</param>
        /// <returns>array list of files</returns>
        public ArrayList Ls(String filePath)
        {
            ArrayList files = null;
            if (isFileSystemAllowed)
            {
                Log.LogDebug(LogEvent.extFileDevice, "Retrieving file list : " + filePath);
                IList fileList = fileSystemPlugin.GetFileList(filePath);
                // An empty listing is treated the same as a missing directory and throws
                // DirectoryNotFoundException.
                if (fileList != null && fileList.Count > 0)
                {
                    files = new ArrayList(fileList);
                }
                else
                {
                    String exceptionMessage = "Directory not exist in specified path : " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath);
                    Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);

                    throw new DirectoryNotFoundException(exceptionMessage);
                }
            }
            else
            {
                // raise the access error exception
                String msg = "FileSystem functionality not supported for this repository";
                Log.LogFailed(LogEvent.extFileDevice, msg);
                throw new NotSupportedException(msg);
            }
            return files;
        }

        /// <summary>
        /// method to create a directory
        /// </summary>
        /// <param name="filePath">absolute local path</param>
        public void MkDir(String filePath)
        {
            // check for full path
            if (!Path.IsPathRooted(filePath))
            {
                filePath = dicomHomeDir + "\\" + filePath;
            }

            // create new sub directory and return its DirecotryInfo
            DirectoryInfo newDir = null;
            try
            {
                // The directory is created with full control for everyone. If the directory
                // already exists, CreateDirectory returns it without error.
                newDir = Directory.CreateDirectory(filePath, FileUtil.DirSecurityForEveryoneWithFullControl);
                // for successful completion
                if (newDir == null)
                {
                    throw new IOException("Couldn't create directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));
                }
            }
            catch (Exception)
            {
                Log.LogFailed(LogEvent.extFileDevice, "Couldn't create directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath));

                // The bare throw keeps the original exception and its stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// method to rename a file
        /// </summary>
        /// <param name="oldFilePath">local absolute path of the file to rename</param>
        /// <param name="newFilePath">new local absolute path</param>
        public void Move(String oldFilePath, String newFilePath)
        {
            // support move only for DICOMDIR
            if (oldFilePath.StartsWith(dicomDirFileName, StringComparison.InvariantCultureIgnoreCase))
            {
                // check for rooted path, file may get returned without full path
                if (!Path.IsPathRooted(oldFilePath))
                {
                    oldFilePath = dicomHomeDir + "\\" + oldFilePath;
                }

                // check if the file really exists
                if (!File.Exists(oldFilePath) && !Directory.Exists(oldFilePath))
                {
                    throw new IOException("No such file or directory: " + PatientAnonymization.AnonymizePatientInfoForDeployment(oldFilePath));
                }

                // check for rooted path, file may get returned without full path
                if (!Path.IsPathRooted(newFilePath))
                {
                    // The destination is resolved against the home directory separately, so a
                    // relative target lands there even when the source was rooted.
                    newFilePath = dicomHomeDir + "\\" + newFilePath;
                }

                // File.Move throws if the destination already exists.
                File.Move(oldFilePath, newFilePath);
            }
            else
            {
                String exceptionMessage = "File : " + PatientAnonymization.AnonymizePatientInfoForDeployment(oldFilePath) + " is not a DICOMDIR file, move not supported";
                Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                throw new FailException(exceptionMessage);
            }
        }

        /// <summary>
        /// method to remove a file
        /// </summary>
        /// <param name="filePath">local absolute path of the file to remove</param>
        public void Rm(String filePath)
        {
            Log.LogDebug(LogEvent.extFileDevice, "File - deleting: " + filePath);

            // check for DICOMDIR
            if (filePath.Contains(dicomDirFileName))
            {
                // check for rooted path, file may get returned without full path
                if (!Path.IsPathRooted(filePath))
                {
                    filePath = dicomHomeDir + "\\" + filePath;
                }

                // do local removal
                DeleteLocalFile(filePath);
            }
            else
            {
                // do nothing just delete file from the server
                if (isDeleteAllowed)
                {
                    // A false return from the plugin is turned into a FailException. The plugin is
                    // not expected to throw for an ordinary failure.
                    Boolean isDeleted = deletePlugin.DeleteFile(filePath);
                    if (!isDeleted)
                    {
                        String exceptionMessage = ("Error occured while deleting file :" + PatientAnonymization.AnonymizePatientInfoForDeployment(filePath) + " on the server");
                        Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                        throw new FailException(exceptionMessage);
                    }

                    // For successful completion
                    Log.LogDebug(LogEvent.extFileDevice, "successfully deleted file: " + filePath);
                }
                else
                {
                    // raise the notsupported exception
                    String msg = "Delete functionality not supported for this repository";
                    Log.LogFailed(LogEvent.extFileDevice, msg);
                    throw new NotSupportedException(msg);
                }
            }
        }

        /// <summary>
        /// Property to get or set the Dicom Home Directory is
        /// required to support some file system methods. 
        /// Here its useful to move the local dicomdir file
        /// </summary>
        public virtual String DICOMHomeDir
        {
            get
            {
                return dicomHomeDir;
            }

            set
            {
                dicomHomeDir = value;

                // The device name used for capacity, free space and writability checks is derived
                // here, so it replaces any name given to Init. A null home directory throws on
                // IndexOf. With a drive colon, the name is the drive root: "D:\images" has the
                // colon at 1 and gives "D:\".
                int pos = dicomHomeDir.IndexOf(":");

                // Device Name details , not present, try to fake it.
                if (pos == -1)
                {
                    String dummyHomeDir = dicomHomeDir;
                    pos = dummyHomeDir.IndexOf(":");

                    // drive name, still not present, simply use the home directory name as device name
                    if (pos == -1)
                    {
                        // With no colon, the whole home directory string becomes the device name,
                        // for example "images" stays "images". Local space queries and the
                        // writability check then run against that relative path.
                        deviceName = dicomHomeDir.ToString();
                    }
                    else
                    {
                        deviceName = dummyHomeDir.Substring(0, pos + 1);
                    }
                }
                else
                {
                    // get drive and device if possible
                    deviceName = dicomHomeDir.Substring(0, pos + 1) + "\\";
                }
            }
        }
        #endregion

        #region Public Methods (IDICOMHomeDir)

        /// <summary>
        /// Sets the DICOM Home Directory, only required if dicom parsing is done in role mode.
        /// </summary>
        public virtual DICOMDirContext DICOMDirOpenContext
        {
            // The setter always throws. Callers must not assign this on this device.
            set { throw new NotImplementedException("The method is not implemented as it is not applicable in this context."); }


        }

        #endregion

        #region Public Methods (IMediaStatus)

        /// <summary>
        /// method to get total media capacity
        /// </summary>
        /// <returns> total media capacity</returns>
        public long MediaCapacity()
        {
            long mediaCapacity;
            if (isFileSystemAllowed)
            {
                Log.LogDebug(LogEvent.extFileDevice, "Finding total Capacity");
                mediaCapacity = fileSystemPlugin.Capacity;
                // The plugin reports failure as -1 rather than throwing. That value is converted
                // here so callers never see a negative capacity.
                if (mediaCapacity == -1)
                {
                    String exceptionMessage = ("Error occured while accessing file system on server");
                    Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                    throw new FailException(exceptionMessage);
                }
            }
            else
            {
                String msg =
                    "FileSystem plugin not configured, Hence falling back to local FileSystem";
                Log.LogWarning(LogEvent.extFileDevice, msg);
                // Without a file system plugin, the local figure is taken from deviceName, which
                // is derived from the home directory.
                mediaCapacity = FileDeviceAccessor.GetTotalDeviceSpace(deviceName);
            }
            return mediaCapacity;
        }

        /// <summary>
        /// method to get free media capacity
        /// </summary>
        /// <returns> free media capacity</returns>
        public long MediaFreeSpace()
        {
            long mediaFreeSpace;
            if (isFileSystemAllowed)
            {
                Log.LogDebug(LogEvent.extFileDevice, "Finding total free space");
                mediaFreeSpace = fileSystemPlugin.AvailableFreeSpace;
                // -1 is the plugin's failure value, as for capacity.
                if (mediaFreeSpace == -1)
                {
                    String exceptionMessage = ("Error occured while accessing file system on server");
                    Log.LogFailed(LogEvent.extFileDevice, exceptionMessage);
                    throw new FailException(exceptionMessage);
                }
            }
            else
            {
                String msg =
                    "FileSystem plugin not configured, Hence falling back to local FileSystem";
                Log.LogWarning(LogEvent.extFileDevice, msg);
                // Same local fallback as MediaCapacity, using the derived device name.
                mediaFreeSpace = FileDeviceAccessor.GetFreeDeviceSpace(deviceName);
            }
            return mediaFreeSpace;
        }

        /// <summary>
        /// method to test media status
        /// </summary>
        public void TestMediaStatus()
        {
            // do nothing as doesnt require any kind of status checking
        }

        /// <summary>
        /// Method to check whether w(write) permission is available for the media.
        /// This function checks whether the device is not marked read-only
        /// </summary>
        /// <returns>true if media supports</returns>
        public bool WritableMedia
        {
            get
            {
                bool isWritable = false;
                try
                {
                    // A missing device or any exception gives false. The exception is only logged,
                    // so this property never throws.
                    if (Directory.Exists(deviceName))
                    {
                        // This reads the read-only attribute of the device root itself, not the
                        // attribute of individual files.
                        isWritable = !((File.GetAttributes(deviceName)& FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
                    }
                    else
                    {
                        throw new DriveNotFoundException("No readable media on '" + deviceName + "'.");
                    }
                }
                catch (Exception e)
                {
                    Log.LogFailed(LogEvent.extFileDevice, e.Message);
                }
                return isWritable;
            }
        }

        #endregion

    }
}
