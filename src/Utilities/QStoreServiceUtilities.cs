namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.JobService;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.MediaService;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StatisticsService;
    using Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.Job.Service;
    using Zentevik.EvvaVex.Public.Services.Foundation.Remoting;
    using Zentevik.EvvaVex.Public.Types.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Types.Job.Service;


    /// <summary>
    /// Utility class 
    /// </summary>
    public class QStoreServiceUtilities
    {
        #region Static Constructor
        /// <summary>
        /// Static constructor takes care of initializing the class 
        /// like initializing Channel etc
        /// </summary>
        static QStoreServiceUtilities()
        {
            // Both static caches are always created. Channel registration happens only when no
            // channel of this name is registered yet.
            mediaRepositories = new Dictionary<string, string>(3);
            repIdVsConfig = new Dictionary<string, IDataObject>(3);
            if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel("QStoreClientChannel") == null)
            {
				ChannelProperties channel = new IPCChannelProperties();
				((IPCChannelProperties)channel).PortName = "QStoreClientChannel";
				channel.ChannelName = "QStoreClientChannel";
				channel.IsSecured = false;
				ChannelUtility.RegisterChannel(channel);
            }
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Registers the repository with this QStore Client 
        /// </summary>
        /// <param name="repositoryId">Repository Id for QStore</param>
        /// <returns>
        /// true if successful in registering 
        /// false otherwise
        /// </returns>
        public static bool RegisterDrive(string repositoryId)
        {
            if (!mediaRepositories.ContainsKey(repositoryId))
            {
				IMediaService mediaService = GetMediaService(repositoryId);
                string homeDir = GetHomeDir(repositoryId);

                try
                {
                    if (mediaService != null)
                    {
                        // Register the Drive
                        string[] driveIDs = mediaService.GetDriveIDs();
                        for (int i = 0; i < driveIDs.Length; i++)
                        {
                            QStoreDriveInfo driveInfo = mediaService.GetDriveInfo(driveIDs[i]);
                            // In case of external drive (DVD) homedir holds the QStore drive name, not the drive letter
							if (IsExternalDrive(repositoryId))
							{
								// For an external drive the home dir is the QStore drive name,
								// such as "D_QSTORE_DRIVE", so the reported drive letter is
								// searched for that name. For a local drive the test below runs
								// the other way round.
								if (driveInfo.DriveLetter.Contains(homeDir))
								{
									// Only the first matching drive is registered. A repository
									// already in the map is skipped at the top, so Add never sees
									// a duplicate key.
									mediaRepositories.Add(repositoryId, driveIDs[i]);
									return true;
								}
							}
							else
							{
								string driveLetter = driveInfo.DriveLetter;
								// A local home dir is a full path, and it matches when it contains
								// the drive's letter, e.g. "E:\" matches "E:\Data\Media".
								if (homeDir.Contains(driveLetter))
								{
									mediaRepositories.Add(repositoryId, driveIDs[i]);
									return true;
								}
							}
                        }
                        // This is reached when no reported drive matched, including when the
                        // service reports no drives at all.
                        Log.LogFailed(LogEvent.hardwareNotConnected, homeDir + " Drive is not connected to the Box");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogFailed(LogEvent.serviceFailure, ex.GetType().FullName);
                }
				// Also reached when no service URL could be built, or after any exception from the
				// remote calls.
				return false;
            }
            // A repository that is already registered counts as success without contacting the
            // service again.
            return true;
        }

        /// <summary>
        /// Checks if the drives are registered with this QStore Client or not
        /// </summary>
        /// <param name="repositoryId">Repository id of the medium 
        /// expected registration for QStore</param>
        /// <returns>
        /// true if works
        /// false otherwise
        /// </returns>
        public static bool IsRegistered(string repositoryId)
        {
            if (mediaRepositories.ContainsKey(repositoryId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the Temporary Directory where all the stores are going to happen
        /// When multiple stores occur, this is the common directory across
        /// different stores
        /// </summary>
        /// <param name="service">The service for which the RootDirectory of stores needs to be obtained</param>
        /// <param name="jobInfo">Job for which the Root directory of stores needs to be obtained</param>
        /// <returns>The directory where all the stores happen</returns>
        public static string GetRootDirectoryOfStores(IJobService service, JobInfo jobInfo)
        {
            // Get the Staging repository id
			string rootDirectory = "";
            ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            IList repDefs = cal.GetRepositoryDefsOfType("DICOMRemovableMediaRepository");
            int repDefCount = (repDefs == null) ? 0 : repDefs.Count;

            for (int i = 0; i < repDefCount; i++)
            {
                IDataObject repDef = (IDataObject)repDefs[i];
                if (repDef != null)
                {
                    string repId = DAIUtil.GetStringValue(repDef, DAI.RepositoryId);

                    // Get the Home directory from repository definiton
                    if (!IsExternalDrive(repId))
                    {
                        // The attribute is read by its raw numeric key. Only the root of the path
                        // is kept, e.g. "E:\Data\Media" gives "E:\".
                        string repPath = DAIUtil.GetStringValue(repDef, 805377168u);
                        rootDirectory = Path.GetPathRoot(repPath);
                        // Only the first non-null definition is examined; the loop ends on either
                        // branch. With no definitions the result is an empty string.
                        break;
                    }
					rootDirectory = GetExternalBoxHostName(repId);
                    break;
                }
            }
            return rootDirectory;
        }

        /// <summary>
        /// Get the MediaRepository Config Data object from the repository Definition
        /// on request.
        /// </summary>
        /// <param name="repositoryId">RepositoryId for which the definition object needs
        /// to be sought</param>
        /// <returns>Null in case of no definition found </returns>
        public static IDataObject GetMediaRepositoryConfig(string repositoryId)
        {
            IDataObject repConfig;
            // A cached null is treated like a cache miss, so repositories without a definition are
            // looked up on every call.
            repIdVsConfig.TryGetValue(repositoryId, out repConfig);

            if (repConfig == null)
            {
                ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;

                repConfig = cal.GetRepositoryDefinition(repositoryId);
                if (repConfig != null)
                {
                    // For an unregistered id, such as a virtual one, the config of the registered
                    // repository that maps to it is used instead, when one exists.
                    if (!IsRegistered(repositoryId))
                    {
                        foreach (string repId in mediaRepositories.Keys)
                        {
                            // This call re-enters GetMediaRepositoryConfig for each registered id
                            // and may add those ids to the cache.
                            string MappedId = GetVirtualRepositoryId(repId);
                            if (MappedId == repositoryId)
                            {
                                repConfig = cal.GetRepositoryDefinition(repId);
                                break;
                            }
                        }
                    }
                    // Only non-null configs are cached, and each id is added once, because a hit
                    // skips this branch.
                    repIdVsConfig.Add(repositoryId, repConfig);
                }
            }
            return repConfig;
        }

        public static string GetRepositoryIdFromDriveId(string driveId)
        {
            // This is a linear scan that returns the first repository mapped to the drive, or null
            // when none is.
            foreach (KeyValuePair<string, string> kv in mediaRepositories)
            {
                if (kv.Value == driveId)
                {
                    return kv.Key;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the virtual Repository Id for the given repository
        ///  </summary>
        /// <remarks>
        /// The function looks for the MappedRepositoryId attribute in the 
        /// config data object of the repository. If the attribute is absent 
        /// the function returns null
        /// </remarks>
        /// <param name="repositoryId">Repository Id for QStore</param>
        /// <returns>Virtual Repository Id, if successful in locating
        /// null otherwise
        /// </returns>
        public static string GetVirtualRepositoryId(string repositoryId)
        {
            IDataObject config = GetMediaRepositoryConfig(repositoryId);

            if (config != null)
            {
                string mappedRepId = DAIUtil.GetStringValue(config, DAI.MappedRepositoryId);
                // An empty mapped id is treated the same as an absent one.
                if (mappedRepId != null && mappedRepId.Length > 0)
                {
                    return mappedRepId;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Gets the StorageId for the given repository Id
        /// </summary>
        /// <param name="repositoryId">Any repositoryId</param>
        /// <returns>Storage Id for the given repository Id.  
        /// If one is not, found returns null </returns>
        public static string GetStorageId(string repositoryId)
        {
            string storageId = null;
            string aliasRepId = repositoryId;

            if (IsRegistered(repositoryId))
            {
                // QStore Service does not know about virtual repository 
                // so the alias repository is required for its API calls.
                IDataObject config = GetMediaRepositoryConfig(repositoryId);
                // A registered repository is swapped for its mapped virtual id when a mapping is
                // configured; otherwise its own id is kept.
                string virtualRepId = GetVirtualRepositoryId(repositoryId);
                if (virtualRepId != null)
                {
                    aliasRepId = virtualRepId;
                }
            }

            ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            IDataObject repDef = cal.GetRepositoryDefinition(aliasRepId);

            storageId = ConfigUtil.GetConfigStringValue(repDef, DAI.StorageId, true);
            return storageId;

        }

        /// <summary>
        /// Gets the Overflow StorageId for the given repository Id
        /// </summary>
        /// <param name="repositoryId">Any repositoryId</param>
        /// <returns>Overflow Storage Id for the given repository Id.  
        /// If one is not found returns null </returns>
        public static string GetOverFlowStorageId(string repositoryId)
        {
            string storageId = null;

            string aliasRepId = repositoryId;

            if (IsRegistered(repositoryId))
            {
                // QStore Service does not know about virtual repository 
                // so the alias repository is required for its API calls.
                IDataObject config = GetMediaRepositoryConfig(repositoryId);
                // The same aliasing as in GetStorageId applies, so both ids resolve through the
                // same definition.
                string virtualRepId = GetVirtualRepositoryId(repositoryId);
                if (virtualRepId != null)
                {
                    aliasRepId = virtualRepId;
                }
            }

            ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            IDataObject repDef = cal.GetRepositoryDefinition(aliasRepId);

            storageId = ConfigUtil.GetConfigStringValue(repDef, DAI.OverflowStorageId, true);
            return storageId;

        }

        /// <summary>
        /// Gets the External box name (case of DVD (markup))
        /// </summary>
        /// <param name="repositoryId">RepositoryId for a given repository</param>
        /// <returns>The name of the external box. in case 
        /// repository is not DVD
        /// 'localhost' is returned
        /// </returns>
        public static string GetExternalBoxHostName(string repositoryId)
        {
            IDataObject config = GetMediaRepositoryConfig(repositoryId);
            string host = "localhost";
            if (config != null && IsExternalDrive(repositoryId))
            {
                // For an external drive the host comes from the configured endpoint IP. Every
                // other case keeps "localhost".
                host = DAIUtil.GetStringValue(config, DAI.EndPointIP);
            }
            return host;
        }

        /// <summary>
        /// Gets the External Box Port Number (case of DVD (markup))
        /// </summary>
        /// <param name="repositoryId">RepositoryId for a given repository</param>
        /// <returns>The Port number to connect on to .0 is returned
        /// in case it cannot be located in the configInfo
        /// </returns>
        public static uint GetExternalBoxPortNumber(string repositoryId)
        {
            IDataObject config = GetMediaRepositoryConfig(repositoryId);
            uint port = 0;

            if (config != null)
            {
                // The port is 0 when there is no config. GetQStoreURL refuses to build a TCP URL
                // with port 0.
                port = DAIUtil.GetUInt32Value(config, DAI.ListeningPort);
            }
            return port;
        }

        /// <summary>
        /// Gets the Home Directory associated with this repository
        /// </summary>
        /// <returns>Home directory associated with this repostory</returns>
        public static string GetHomeDir(string repositoryId)
        {
            IDataObject config = GetMediaRepositoryConfig(repositoryId);
            string homeDir = null;

            if (config != null)
            {
                homeDir = DAIUtil.GetStringValue(config, DAI.RepositoryPath);
                if (IsExternalDrive(repositoryId))
                {
                    // For an external drive only the first character of the home directory
                    // is kept, followed by the QStore drive suffix
                    homeDir = homeDir.Substring(0, 1);
                    homeDir = homeDir + "_QSTORE_DRIVE";
                }
            }
            return homeDir;
        }

        /// <summary>
        /// Gets the Home Directory Path associated with this repository
        /// </summary>
        /// <returns>Home directory associated with this repostory
        /// For an external drive in the format "//MyDVDBOX/_QSTORE_DRIVE/"</returns>
        public static string GetHomeDirPath(string repositoryId)
        {
            IDataObject config = GetMediaRepositoryConfig(repositoryId);
            string homeDir = null;

            if (config != null)
            {
                homeDir = DAIUtil.GetStringValue(config, DAI.RepositoryPath);
                if (IsExternalDrive(repositoryId))
                {
                    // Homedir for external drive is built in the format "//MyDVDBOX/_QSTORE_DRIVE/"
                    System.Text.StringBuilder homeDirBuilder = new System.Text.StringBuilder();
                    // Two separators come first so the result forms a network share path on the
                    // external box.
                    homeDirBuilder.Append(SystemConstants.fileSeparator);
                    homeDirBuilder.Append(SystemConstants.fileSeparator);
                    homeDirBuilder.Append(GetExternalBoxHostName(repositoryId));
                    homeDirBuilder.Append(SystemConstants.fileSeparator);
                    homeDirBuilder.Append("_QSTORE_DRIVE");
                    homeDirBuilder.Append(SystemConstants.fileSeparator);
                    homeDir = homeDirBuilder.ToString();
                }
            }
            return homeDir;
        }

        /// <summary>
        /// Locates the drive letter of the QStore Drive for the given 
        /// repository
        /// </summary>
        /// <param name="repositoryId">Repository id of the QStore drive</param>
        /// <returns>the DriveLetter of the drive
        /// For eg. c:\"
        /// </returns>
        public static string GetDriveLetter(string repositoryId)
        {
            // This throws when the repository is not registered or has no service URL, because the
            // drive id or the service is then null.
            return GetQStoreDriveInfo(repositoryId).DriveLetter;
        }

        /// <summary>
        /// Determines of the drive is a DVD
        /// </summary>
        /// <param name="repositoryId"> The repository for which Drive Type is 
        /// to be determined</param>
        /// <returns>true if the repository is a markup (DVD)
        /// </returns>
        public static bool IsExternalDrive(string repositoryId)
        {
            IDataObject repObj = GetMediaRepositoryConfig(repositoryId);
            if (repObj != null)
            {
                ushort driveType = DAIUtil.GetUInt16Value(repObj, DAI.RemovableMediaDriveType);
                if (driveType == (ushort)DataAccess.RemovableMediaDriveType.External)
                {
                    return true;
                }
            }
            return false;
        }

        private static string GetQStoreURL(string repositoryId)
        {
            string url = null;

            uint port = GetExternalBoxPortNumber(repositoryId);
            if (!IsExternalDrive(repositoryId))
            {
                url = "ipc://" + port;
            }
            else
            {
                // This is a markup case
                string boxName = GetExternalBoxHostName(repositoryId);
                // Check the flags and format the URL accordingly
                if ((boxName != null) && (port != 0))
                    url = "tcp://" + boxName + ":" + port;
            }
            // The result is null for an external drive with no host or a zero port. The service
            // getters then return null.
            return url;
        }


        public static IRecordJobService GetRecordJobService(string repositoryId)
        {
            string QStoreServiceURL = GetQStoreURL(repositoryId);

            if (QStoreServiceURL != null)
            {
                string jobServiceURL = QStoreServiceURL + "/" + "QStore.JobService";
                // Activator.GetObject builds a remote proxy without contacting the server, so
                // connection failures surface only on the first call.
                IRecordJobService recJobService = (IRecordJobService)Activator.GetObject
                                                        (typeof(IRecordJobService), jobServiceURL);
                if (recJobService == null)
                {
                    string message = " : Unable to get IRecordJobService using Activator";
                    Log.LogNonRecoverableError(LogEvent.serviceFailure, message);
                    throw new FailException(message);
                }
                return recJobService;
            }
            return null;
        }

        public static IStoreService GetStoreService(string repositoryId)
        {
            string QStoreServiceURL = GetQStoreURL(repositoryId);

            if (QStoreServiceURL != null)
            {
                string storeServiceURL = QStoreServiceURL + "/" + "QStore.StoreService";
                IStoreService storeService = (IStoreService)Activator.GetObject(typeof(IStoreService), storeServiceURL);
                if (storeService == null)
                {
                    string message = " : Unable to get IStoreService using Activator";
                    Log.LogNonRecoverableError(LogEvent.serviceFailure, message);
                    throw new FailException(message);
                }
                return storeService;
            }
            return null;
        }

        public static IMediaService GetMediaService(string repositoryId)
        {
            string QStoreServiceURL = GetQStoreURL(repositoryId);

            if (QStoreServiceURL != null)
            {
                string mediaServiceURL = QStoreServiceURL + "/" + "QStore.MediaService";
                IMediaService mediaService = (IMediaService)Activator.GetObject(typeof(IMediaService), mediaServiceURL);
                if (mediaService == null)
                {
                    string message = " : Unable to get IMediaService using Activator";
                    Log.LogNonRecoverableError(LogEvent.serviceFailure, message);
                    throw new FailException(message);
                }
                return mediaService;
            }
            return null;
        }

        public static IStatisticsService GetStatisticsService(string repositoryId)
        {
            string QStoreServiceURL = GetQStoreURL(repositoryId);

            if (QStoreServiceURL != null)
            {
                string statisticsServiceUrl = QStoreServiceURL + "/" + "QStore.StatisticsService";

                IStatisticsService statsService = (IStatisticsService)Activator.GetObject(typeof(IStatisticsService), statisticsServiceUrl);
                if (statsService == null)
                {
                    string message = " : Unable to get IStatisticsService using Activator";
                    Log.LogNonRecoverableError(LogEvent.unknown, message);
                    throw new FailException(message);
                }
                return statsService;
            }
            return null;
        }

        /// <summary>
        /// Gets the registered driveId
        /// </summary>
        /// <param name="repositoryId">Repository id for which driveId is required</param>
        /// <returns>the driveId mapping to this repository</returns>
        public static string GetDriveId(string repositoryId)
        {
            string driveId;
            if (mediaRepositories.TryGetValue(repositoryId, out driveId))
            {
                return driveId;
            }
            return null;
        }

        /// <summary>
        /// The capacity is fixed at 629145600 bytes, which is 600 × 1024 × 1024.
        /// </summary>
        public static long CDSpace
        {
            get
            {
                return cdSpace;
            }
        }

        /// <summary>
        /// The capacity is fixed at 4294967296 bytes, which is 4 × 1024³.
        /// </summary>
        public static long DVDSpace
        {
            get
            {
                return dvdSpace;
            }
        }

        public static QStoreMediaInfo GetQStoreMediaInfo(string repositoryId)
        {
            IMediaService mediaService = GetMediaService(repositoryId);
            string driveId = GetDriveId(repositoryId);
            // The drive id is null for an unregistered repository, and the result is then whatever
            // the service returns for null.
            return mediaService.GetMediaInfo(driveId);
        }

        public static QStoreDriveInfo GetQStoreDriveInfo(string repositoryId)
        {
            IMediaService mediaService = GetMediaService(repositoryId);
            string driveId = GetDriveId(repositoryId);
            return mediaService.GetDriveInfo(driveId);
        }

        public static BinaryDataObject GetRepositoryInfo(string repositoryId)
        {
            // This will throw exception if the repId is incorrect
            GetQStoreDriveInfo(repositoryId);

            IDataObject info = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
            QStoreMediaInfo mediaInfo = GetQStoreMediaInfo(repositoryId);
            QStoreMediaType type = mediaInfo.MediaType;
            string volumeLabel = mediaInfo.VolumeLabel;

            DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositorySupportedMediaType, new string[] { type.ToString() });
            // A missing or empty volume label is reported as blank media, and any label as
            // readable.
            if (string.IsNullOrEmpty(volumeLabel))
            {
                DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositoryMediaState, new string[] { "Blank" });
            }
            else
            {
                DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositoryMediaState, new string[] { "Readable" });
            }

            string driveid = mediaInfo.DriveID;
            if (GetMediaService(repositoryId).IsMediaInserted(driveid))
            {
                DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositoryMediaPresence, new string[] { "MediaPresent" });
            }
            else
            {
                DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositoryMediaPresence, new string[] { "NoMediaPresent" });
            }
            
            // The object is copied through read access before serialization. A null copy gives a
            // null result.
            IDataObject infoReadObj = DataItemsFactoryUtil.CopyDataObjectViaReadAccess(info, null, "DEFAULT");
            if (infoReadObj != null)
            {
                return DAIStreamUtil.GetBinaryData(infoReadObj);
            }
            return null;
        }

        public static string GetVolumeLabel(string repositoryId)
        {
            QStoreMediaInfo mediaInfo = GetQStoreMediaInfo(repositoryId);
            return mediaInfo.VolumeLabel;
        }

        public static bool IsReadable(string repositoryId)
        {
            string driveId = GetDriveId(repositoryId);
            QStoreDriveInfo driveInfo = GetMediaService(repositoryId).GetDriveInfo(driveId);
            QStoreMediaType[] mediaTypes = driveInfo.SupportedReadMedia;
            // A drive counts as readable when it supports at least one read media type.
            if (mediaTypes.Length > 0)
            {
                return true;
            }
            return false;
        }

        public static bool IsWritable(string repositoryId)
        {
            string driveId = GetDriveId(repositoryId);
            QStoreDriveInfo driveInfo = GetMediaService(repositoryId).GetDriveInfo(driveId);
            QStoreMediaType[] mediaTypes = driveInfo.SupportedWriteMedia;
            // A drive counts as writable when it supports at least one write media type.
            if (mediaTypes.Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ejects the drive
        /// </summary>
        /// <param name="repositoryId">The repository id to which the drive belongs</param>
        /// <returns>true if the tray was opened, false if no drive is registered</returns>
        public static bool EjectDrive(string repositoryId)
        {
            string driveId = GetDriveId(repositoryId);
            IMediaService mediaService = GetMediaService(repositoryId);
            // The media service is resolved before the check, so an unreachable service can throw
            // even for an unregistered repository.
            if (!string.IsNullOrEmpty(driveId))
            {
                mediaService.OpenTray(driveId);
                return true;
            }
            return false;
        }
        #endregion;

        #region Private static members

        // Map for all the connected repository and their data access
        private static IDictionary<string, string> mediaRepositories;
        // Repository Configuration cache
        private static IDictionary<string, IDataObject> repIdVsConfig;

        // Size of a CD in bytes
        private const long cdSpace = 629145600;

        // Size of a DVD in bytes
        private const long dvdSpace = 4294967296;

        #endregion;


    }
}
