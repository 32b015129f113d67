using System;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Management;
using System.Text;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;

using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
    /// <para>
	///	The DICOMMediaDataRepository Class implements the public DataRepository class of the access level, 
	///	to DICOM Media.
	///	It encapsulates all logic to connect to a DICOM Media (DICOMDIR, File, NIFile, USB)
	///	and acts as a factory object for the corresponding native Repository-Connection class.
	///	<br><br>
	///	This means that a DataRepository supports the IDataRepository RepositoryConnection interface.
	/// </para>
    /// </summary>
	public class DICOMMediaDataRepository
														: IDataRepository, IGetDataDictionary, IDataSink,
														  IVerifyUsability, ISetUsageContext, IBrokerContext,
														  IDICOMMedia, IDICOMHomeDir, IConfiguration,
														  IGetVolumeLabel, IMediaEvents, IMediaNotify, ISessionID, IContextAccess
	{
		// configuration data tags
		private const uint dicomHomeDirPathTag				= 805376036u;
		private const uint targetPlatformNameTag			= 805376037u;
		private const uint typeTag							= 805376068u;
		private const uint readAllowedTag					= 805376069u;
		private const uint writeAllowedTag					= 805376070u;
		private const uint machineTag						= 805376089u;
		private const uint repositoryTypeTag				= 805376096u;
		private const uint mediaTag							= 805376123u;
		private const uint deleteDICOMDirTag				= 805377083u;
		private const uint dataTranslationSectionTag		= 805377155u;
		private const uint dicomDirAttributeTag				= 805377198u;

		// error codes
		private const int noErrorCode						= 0;
		private const int failedCode						= 1;
		private const int hardwareFailureCode				= 3;
		private const int internalErrorCode					= 4;
		private const int invalidDataCode					= 6;
		private const int mediaNotAvailableCode				= 7;
		private const int configurationDataCode				= 4096;
		private const int incompleteDataCode				= 4097;
		private const int alreadyInitializedCode			= 4098;
		private const int mediaNotCorrectCode				= 4100;

		private const int fileSystemWriteFlag				= 2;
		private const int insertEventType					= 1;

		private string      className   = "DICOMMediaDataRepository";

		private PropertyBundle								properties;												// native repository's configuration data
		private IDataObject									configurationData;										// native repository's configuration data
		private IDataObject									actualMedium;											// The 'Medium' item that was identified as actual DICOM medium 

		private IDataDictionary								dataDictionary;											// native repository's DataDictionary: media supported by this repository
		private IDataDictionary								exportTargetDictionary;									// the target Dictionary of an ExportCommand

		private IDICOMConnection							dicomConnection;										// The networkconnection or MediaConnection used by the native repository
		private string										dicomHomeDir;											// the home directory on the target file system (at the end of "\")
		private DICOMDirContext								dicomDirContext;										// Repository open mode

		private UIntKeyArrayHashtable						contextObjects;											// Contextinformation as passed by the ContextManager

		private string      dicomDirName							= "DICOMDIR";											// The name of DICOMDIR file
		private IBroker     contextBroker;											// The brokers that brokers native components within this DataRepository

		private bool preferRandomOverStream						= Wall.RootGetBoolean("DICOMMediaDataRepository", "preferRandomOverStream_Default", true);
		private bool isImport;
		protected string sessionStoreID;
		private bool readAllowed			= true;											// Configuration data and/or medium may prevent read (reading entries, images)
		private bool writeAllowed			= true;											// Configuration data and/or medium may prevent write/update access
		private string brokerContext		= "DICOM_FILE";

		private ArrayList mediaEjectEventListenerList			= new ArrayList(5);	// List of Eject Event Listeners for the underlying access level connection.
		private ArrayList mediaInsertEventListenerList			= new ArrayList(5);	// List of Insert Event Listeners for the underlying access level connection.
		private static Hashtable repositoryAdminMap				= new Hashtable();			// Keeps references to administrations shared across repositories...

		/// <summary>
		/// Constructor for  DICOMMediaDataRepository
		/// </summary>
		public DICOMMediaDataRepository()
		{
			LoadProperties();

			BrokerContext = brokerContext;
		}

		# region IDataRepository

		/// <summary>
		///  Defined in the <see cref="Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository">IDataRepository</see> interface.
		/// </summary>
		/// <param name="initData"> The IDataObject that contains the data needed by the repository to connect.</param>
		public virtual void Init(IDataObject initData)
		{
			// Init may be called again with the same object, but not with a different one. Null is
			// rejected only after this check.
			if (configurationData != null && configurationData != initData)
			{
				string message      = className + " has already been initialized with a different identity.";
				FailException ex    = new FailException(message, (Exception)null, internalErrorCode, alreadyInitializedCode);
				Log.LogNonRecoverableError(LogEvent.dicomMedia, message, ex);

				throw ex;
			}

			if (initData == null)
			{
				string message      = className + " initialization with incomplete data.";
				FailException ex    = new FailException(message, (Exception)null, internalErrorCode, incompleteDataCode);
				Log.LogNonRecoverableError(LogEvent.dicomMedia, message, ex);

				throw ex;
			}

			// set the broker context
			string ctx = ConfigUtil.DetermineNativeBrokerContext(initData);
			if (ctx != null)
			{
				BrokerContext = ctx;
			}

			string homeDirName = ConfigUtil.GetConfigStringValue(initData, dicomHomeDirPathTag, false);                // Get the DICOMHomeDir that was set in the config tree
			string machine     = ConfigUtil.GetConfigStringValue(initData, machineTag, false);                        // Get the machine that was set in the config tree in case we have to set homeDir
			// The configured home dir is set first. For a removable-media repository it is then
			// replaced by the service's path for the configured machine.
			if (homeDirName != null)																					// if we actually have a home dir
			{
				DICOMHomeDir = homeDirName;																				// assume a valid value was found
				if (initData.IsKindOfType("DICOMRemovableMediaRepository"))
				{
					DICOMHomeDir = QStoreServiceUtilities.GetHomeDirPath(machine);
				}
			}
			bool use = true;
			homeDirName = DAIUtil.GetStringValue(initData, dicomDirAttributeTag, out use);                          // Get the DICOMDIR's name that was set in the config tree
			// If the DICOMDIR name attribute is present, it must not be empty. If it is absent,
			// the name from the property bundle or the default "DICOMDIR" is kept.
			if (use)
			{
				if(String.IsNullOrEmpty(homeDirName))
				{
					throw new FailException("DicomDir filename attribute specified but empty, do not know which DicomDir to use");
				}
				dicomDirName = homeDirName;																				// assume a valid value was found
			}

			configurationData = initData;
		}

		/// <summary>
		///  Defined in the <see cref="Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepository">IDataRepository</see> interface.
		/// </summary>
		public virtual IDataRepositoryConnection ConnectToRepository()
		{
			// Without init data, an empty hierarchical data object is used so that later
			// configuration lookups have something to work on.
			if (configurationData == null)																// repositories without initData (eg ExportData, ...)
			{
                IDataObject localSettingsIDataObject = (IDataObject)contextBroker.CreateInstance("IHierarchicalDataObject");
				localSettingsIDataObject.Init((string)null);
				Init(localSettingsIDataObject);
			}

			// Check what kind of platform we are reading from, and act accordingly
			// This is based on the configuration
			string platformName = null;
			if (ContainsTag(targetPlatformNameTag))
			{
				platformName = (string)this[targetPlatformNameTag];
			}

            // For the "MARS" target platform this repository takes a property bundle of its own that
            // allows duplicate SOP instances and skips the media write safety check. The shared
            // bundle is left as it is for the other users of it.
            if (!String.IsNullOrEmpty(platformName) && platformName.Equals("MARS", StringComparison.InvariantCultureIgnoreCase))
			{
                properties = (PropertyBundle)Activator.CreateInstance(properties.GetType());
                properties.InitializeContents();
                properties["allowDuplicateSOPInstance"] = true;   
                properties["safetyCheckMediaWrite"] = false;   
			}

			IDataRepositoryConnection dataRepositoryConnection = (IDataRepositoryConnection)contextBroker.CreateInstance("IDataRepositoryConnection");
			if (dataRepositoryConnection is ISessionID && sessionStoreID != null)
			{
				((ISessionID)dataRepositoryConnection).SessionID = sessionStoreID;
			}
			CreateDataDictionary();																						// create the dictionary
			((ISetDictionary)dataRepositoryConnection).Dictionary = dataDictionary;

			// Check the administration for that DICOMMedia, retrieve if already present, create if not.
            IDICOMMediaAdministration dicomMedia = CreateDICOMAdministration(this);

			if (dicomConnection is IFileSystem)																			// this platform can tell 'what it is'
			{
				int fileSystemStatus = 0;
				try
				{
					fileSystemStatus = ((IFileSystem)dicomConnection).FileSystemStatus;
				}
				catch (MediaNotPresentException ex)
				{
					// A medium that disappears after the administration was built gives back the
					// reference taken just above. Any error from giving it back is ignored so the
					// media-not-available failure is the one that gets reported.
					try
					{
						DecrementAdminReference(dicomHomeDir, configurationData);
					}
					catch(Exception)
					{
					}
					
					ThrowFailException("Error while connecting to repository.", mediaNotAvailableCode, ex);
				}
				catch (Exception ex)
				{
					Log.LogWarning(LogEvent.dicomMedia, "getFileSystemStatus failed, Caught exception: " + ex.GetType().FullName, ex);
				}

				// Configuration can only narrow write access here, never widen it. Bit 2 of the
				// file system status must be set for writing to stay allowed.
				if (writeAllowed && (fileSystemStatus & fileSystemWriteFlag) != fileSystemWriteFlag)
				{
					writeAllowed = false;
					if (LogEvent.dicomMedia.isOn)
					{
						Log.LogInfo(LogEvent.dicomMedia, "Config allows write but acutal medium is read-only");
					}
				}
			}

			if (writeAllowed && dicomConnection is IDICOMHomeDir)
			{
				string location = string.Empty;
				// A rooted DICOMDIR name is used as it is; a relative name is placed under the
				// connection's home directory.
				if (!Path.IsPathRooted(dicomDirName))
				{
					location = ((IDICOMHomeDir)dicomConnection).DICOMHomeDir + SystemConstants.fileSeparator;
				}
				location += dicomDirName;

				FileInfo digest = new System.IO.FileInfo(location);
			
				if (File.Exists(digest.FullName) && (File.GetAttributes(digest.FullName) & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
				{
					writeAllowed = false;
					if (LogEvent.dicomMedia.isOn)
					{
						Log.LogInfo(LogEvent.dicomMedia, "Config allows write but " + digest.FullName + " is read-only");
					}
				}
			}
			
			((IDICOMMediaDataRepositoryConnection)dataRepositoryConnection).Init(this, dicomConnection, dicomMedia, readAllowed, writeAllowed);				// initialize the DataRepository_DICOMMedia_IDataRepositoryConnection class

			((IConfiguration)dataRepositoryConnection).ConfigurationData = configurationData;		// pass on the configuration data
			
			return dataRepositoryConnection;
		}
		#endregion IDataRepository

		#region IGetDataDictionary

		public virtual string DataDictionaryIdIssuer
		{
			get
			{
				CreateDataDictionary();
				return dataDictionary.DataDictionaryIdIssuer ;
			}
		}
		
		public virtual string DataDictionaryIdModality
		{
			get
			{
				CreateDataDictionary();
				return dataDictionary.DataDictionaryIdModality ;
			}
		}

		public virtual string DataDictionaryIdVersion
		{
			get
			{
				CreateDataDictionary();
				return dataDictionary.DataDictionaryIdVersion ;
			}
		}

		public virtual IDataDictionary Dictionary
		{
			get
			{
				CreateDataDictionary();
				return dataDictionary;
			}
		}
		#endregion IGetDataDictionary
	
		#region IDataSink

		public virtual IDataSinkConnection ConnectToSink()
		{
			return (IDataSinkConnection) ConnectToRepository() ;
		}
		#endregion IDataSink
	
		#region IVerifyUsability

		/// <summary>
		/// Determines if the configured medium can work with the this repository.
		/// </summary>
		/// <param name="statusCode">the retrieved status code.</param>
		/// <param name="statusText">the retrieved status text.</param>
		/// <returns>operational within working context or not.</returns>
		public virtual bool VerifyUsability(out uint statusCode, out string statusText)
		{                                                                           // in case of continuation of file-set a previous repository might be needed
			IDataRepositoryConnection dataRepositoryConnection = null;
			statusText = "";
			statusCode = failedCode;

			try
			{
				dataRepositoryConnection = (IDataRepositoryConnection)contextBroker.CreateInstance("IDataRepositoryConnection");

				CreateDataDictionary();																						// need to create the dictionary for the repository connection (interface)

				((ISetDictionary)dataRepositoryConnection).Dictionary = dataDictionary;
			}
			catch (Exception ex)
			{
				statusCode = failedCode;
				statusText = ex.Message;
				return false;
			}
			try
			{																													// check the mediums/repositories configuration content with the actual medium
				EstablishDICOMConnection();
			}
			catch (Exception ex)
			{
				// A FailException passes on its own error code as the status code; any other
				// exception gives failedCode.
				if (ex is FailException)
				{
					statusCode = (uint) ((McsException)ex).ErrorCode;
				}
				else
				{
					statusCode = failedCode;
				}
				statusText = ex.Message;
				return false;
			}

			bool result = true;																						// optimistic attitude
			try
			{
                string meDir = "./";
				if (dicomConnection is IDICOMHomeDir)
				{
					meDir = ((IDICOMHomeDir)dicomConnection).DICOMHomeDir + "/";
				}

				statusCode = noErrorCode;

				// The listing is taken relative to the connection's current directory, and the
				// DICOMDIR name is compared ignoring case. Finding no file set still returns true
				// with status 0; only the status text changes.
				ArrayList files = ((IFileSystem)dicomConnection).Ls(".");
				bool fileSetPresent = false;
				StringBuilder statusTextSB = new StringBuilder("");
				for (int i = 0; i < files.Count && !fileSetPresent; i++)
				{
					if (((string)files[i]).ToUpper(CultureInfo.InvariantCulture).Equals(dicomDirName.ToUpper(CultureInfo.InvariantCulture)))
					{
						fileSetPresent = true;
						statusTextSB.Append("File-set with '");
					}
				}
				if (!fileSetPresent)
				{
					statusTextSB.Append("No File-set on medium: no '");
				}
				statusTextSB.Append(meDir);
				statusTextSB.Append(dicomDirName);
				statusTextSB.Append("' file.");

				statusText = statusTextSB.ToString();
			}
			catch (MediaNotPresentException ex)
			{
				statusCode = mediaNotAvailableCode;
				statusText = ex.Message;
				result = false;
			}
			catch (IOException ex)
			{
				statusCode = hardwareFailureCode;
				statusText = ex.Message;
				result = false;
			}
			catch (DllNotFoundException ex)
			{
				statusCode = hardwareFailureCode;
				statusText = ex.Message;
				result = false;
			}
			catch (Exception ex)
			{
				statusCode = failedCode;
				statusText = ex.Message;
				result = false;
			}
			
			dataRepositoryConnection = null;			// release resources
			
			return result;
		}
        #endregion IVerifyUsability

        #region ISetUsageContext

        public virtual void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData)
        {
            exportTargetDictionary = targetDataDictionary;
                                                            // DataAccess level has no n/w and model until this context, so reset NM2 switch
	        preferRandomOverStream = Wall.RootGetBoolean("DICOMMediaDataRepository", "preferRandomOverStream_ACPImport", true);
	        isImport = true;
			// A connection that already exists picks up the import preference immediately;
			// otherwise it is applied when the connection is created.
			if (dicomConnection != null)
			{
			    dicomConnection.PreferRandomOverStream = preferRandomOverStream;
			}

			// If the dictionary already exists, the export target is added to it as a secondary
			// dictionary. Otherwise CreateDataDictionary applies the export target when it builds
			// the dictionary.
			if (dataDictionary != null)
			{
				((IMultiDataDictionary)dataDictionary).AddSecondaryDataDictionary(exportTargetDictionary);
			}
		}

        #endregion

        #region IBrokerContext

        public virtual string BrokerContext
        {
            get
            {
                return brokerContext;
            }
            set
            {
                brokerContext = value;
                contextBroker = Broker.GetBroker(brokerContext);
            }
        }
        #endregion IBrokerContext

        #region IDICOMMediaDataRepository
        /// <summary>
        /// Sets the home directory of this DICOM media
        /// </summary>
        public virtual string DICOMHomeDir
		{
			get
			{
				return dicomHomeDir;
			}
			set
			{
				dicomHomeDir = value;
				if (dicomConnection != null && dicomConnection is IDICOMHomeDir)
				{
					((IDICOMHomeDir)dicomConnection).DICOMHomeDir = dicomHomeDir;
				}
			}
		}

		/// <summary>
		/// Ex/(pli)cit indicates the call context for opening the DICOMDIR
		/// </summary>
		public virtual DICOMDirContext DICOMDirOpenContext
		{
			set
			{
				dicomDirContext = value;
				if (dicomConnection != null && dicomConnection is IDICOMHomeDir)
				{
					((IDICOMHomeDir)dicomConnection).DICOMDirOpenContext = value;
				}
			}
		}

		/// <summary>
		/// The ConfigurationData used to construct the accompaning native access level object model.
		/// </summary>
		public virtual IDataObject ConfigurationData
		{
			get
			{
				return configurationData;
			}
			set
			{
				configurationData = value;
				// Configuration data of type "FOREIGN" skips medium detection.
				if (configurationData.Type != "FOREIGN")																//special DataObject containing the whole ConfigurationData used for DICOM Import/Export
				{
					DetermineMedium(configurationData);																// This DataRepository is expanded onto a configuration-data-hierarchy-level, now we need to do some ducking and weaving to adapt to that
				}
			}
		}

		/// <summary>
		/// Get the volumelabel of the media.
		/// </summary>
		public virtual string VolumeLabel
		{
			get
			{
				EstablishDICOMConnection();
				string volumeLabel;
				if (dicomConnection is IGetVolumeLabel)
				{
					volumeLabel = ((IGetVolumeLabel)dicomConnection).VolumeLabel;
		
				}
				else
				{
					volumeLabel = "<unknown>";
				}

				return volumeLabel;
			}
		}

		/// <summary>
		/// Fires when the media is inserted 
		/// </summary>
		public event MediaEventHandler Inserted
		{
			add
			{
				if (dicomConnection == null)
				{
					EstablishDICOMConnection();
				}

				if (dicomConnection is IMediaEvents)
				{
					// The repository subscribes to the connection only once, on the first
					// listener, and passes events on to all its own listeners. If
					// EstablishDICOMConnection throws, the listener is not added.
					if (mediaInsertEventListenerList.Count == 0)
					{
						((IMediaEvents)dicomConnection).Inserted += new MediaEventHandler(MediaEvent);
					}
					mediaInsertEventListenerList.Add(value);
				}
				else
				{
					if (LogEvent.dicomMedia.isOn)
					{
						Log.LogWarning(LogEvent.dicomMedia, "access level repository doesn't support IMediaEvents");
					}
				}
			}
			remove
			{
				if (dicomConnection != null && dicomConnection is IMediaEvents)
				{
					mediaInsertEventListenerList.Remove(value);
					// The repository unsubscribes from the connection when the last listener is
					// removed. Adding a new MediaEventHandler for MediaEvent removes the earlier
					// subscription, because delegates compare by target and method.
					if (mediaInsertEventListenerList.Count == 0)
					{
						((IMediaEvents)dicomConnection).Inserted -= new MediaEventHandler(MediaEvent);
					}
				}
			}
		}

		/// <summary>
		/// Fires when the media is ejected
		/// </summary>
		public event MediaEventHandler Ejected
		{
			add
			{
				if (dicomConnection == null)
				{
					EstablishDICOMConnection();
				}

				if (dicomConnection is IMediaEvents)
				{
					if (mediaEjectEventListenerList.Count == 0)
					{
						((IMediaEvents)dicomConnection).Ejected += new MediaEventHandler(MediaEvent);
					}
					mediaEjectEventListenerList.Add(value);
				}
				else
				{
					if (LogEvent.dicomMedia.isOn)
					{
						Log.LogWarning(LogEvent.dicomMedia, "access level repository doesn't support IMediaEvents");
					}
				}
			}
			remove
			{
				if (dicomConnection != null && dicomConnection is IMediaEvents)
				{
					mediaEjectEventListenerList.Remove(value);
					if (mediaEjectEventListenerList.Count == 0)
					{
						((IMediaEvents)dicomConnection).Ejected -= new MediaEventHandler(MediaEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires a media event.
		/// Called by the underlying access level.
		/// </summary>
		/// <param name="sender">the event sender.</param>
		/// <param name="eventType">the fired event type.</param>
		public virtual void MediaEvent(object sender, int eventType)
		{
			ArrayList eventListenerList = null;
			// Any event type other than 1 is treated as an eject event.
			if (eventType == insertEventType)
			{
				eventListenerList = mediaInsertEventListenerList;
			}
			else
			{
				eventListenerList = mediaEjectEventListenerList;
			}
			
			int size;
			// Listeners are called while the list is locked. Add and remove do not take this lock.
			lock (eventListenerList)
			{
				size = eventListenerList.Count;
				for (int i = 0; i < size; i++)
				{
					MediaEventHandler mediaEventHandler = (MediaEventHandler)eventListenerList[i];
					mediaEventHandler(this, eventType);
				}
			}
		}
        #endregion IDICOMMediaDataRepository

        #region Private

        private IDataObject[] SupportedMedia
		{
			get
			{
				IDataObject[] supportedMedia = null;

				try
				{
					if (configurationData.HasAttribute(mediaTag))
					{
						supportedMedia = DAIUtil.GetDataObjectArrayValue(configurationData, mediaTag);
					}
				}
				catch (NotPresentException)
				{
				}
				if (supportedMedia == null && LogEvent.dicomMedia.isOn)
				{
					Log.LogInfo(LogEvent.dicomMedia, "No SupportedMedia " + Tag.ToString(mediaTag) + " present in Configuration Data");
				}

				return supportedMedia;
			}
		}

		/// <summary>
		/// Create the DataDictionary if not yet allocated.
		/// </summary>
		/// <exception cref= Zentevik.EvvaVex.Public.Exceptions.FailException> if the DataDictionary couldn't be allocated.</exception>
		private void CreateDataDictionary()
		{
			if (dataDictionary == null)
			{
				IGetDataDictionary getDocumentModelInterface = (IGetDataDictionary)contextBroker.CreateInstance("IGetDataDictionary");
				string      configType = DAIUtil.GetStringValue(configurationData, repositoryTypeTag);					// check the repository type, if MemoryRepository do not build up a dictionary
				// For a MemoryRepository the factory is not given media or translation items, and
				// its default dictionary is used.
				if (configType != "MemoryRepository")																// any other type
				{
					IDataObject[]    supportedMedia              = SupportedMedia;													// first check supported media for possible profile accelerator
					IDataObjectArray localDataTranslationSection = (IDataObjectArray)ConfigUtil.GetAttributeValueInParent(configurationData, "System", dataTranslationSectionTag, false);				// search for translation section in any direction, should be local 
					IDataObject[]    dataTranslationItems        = null;
					if(localDataTranslationSection != null)
					{
						// All elements are taken, from index 0 up to the last one.
						dataTranslationItems = localDataTranslationSection.GetElementsRange(0, ((IDataAttributeValue)localDataTranslationSection).NrOfElements - 1);
					}

					((IDICOMDataDictionaryFactory)getDocumentModelInterface).InitMedia(supportedMedia, dataTranslationItems);	// make dictionary for those media
					if (exportTargetDictionary != null)
					{
						((ISetUsageContext)getDocumentModelInterface).SetACPImportContext(exportTargetDictionary, null);	// make dictionary for export on those media
					}

				}
				dataDictionary = getDocumentModelInterface.Dictionary;
			}
		}

		/// <summary>
		/// Establish a connection to the actual native DICOM repository. Chosen implementation is defined by the 'dicomConnection' object in the broker context.
		/// </summary>
		/// <exception cref= Zentevik.EvvaVex.Public.Exceptions.FailException> if the connect to the medium fails (medium not available for connect with current configuration).</exception>
		private void EstablishDICOMConnection()
		{
            // The whole connect sequence runs under a lock on this object. The connection is
            // created only once, but Init and the media status test run again on every call.
            lock (this)
            {
                if (dicomConnection == null)
				{
					dicomConnection = (IDICOMConnection)contextBroker.CreateInstance("IDICOMConnection");
					((IConfiguration)dicomConnection).ConfigurationData = configurationData;
					dicomConnection.PreferRandomOverStream = preferRandomOverStream;
				}
				try
				{															// check the media is the one that is expected
					dicomConnection.Init();
					if (dicomConnection is IMediaStatus)
					{
						((IMediaStatus)dicomConnection).TestMediaStatus();
					}
				}
				catch (MediaNotPresentException ex)
				{
                    dicomConnection = null;
					ThrowFailException(ex.Message, mediaNotAvailableCode, ex);
				}
				catch (MediaChangedException ex)
				{
					ThrowFailException(ex.Message, internalErrorCode, ex);
				}
				catch (IOException ex)
				{
                    dicomConnection = null;
					ThrowFailException("Error while creating Connection with Media, Caught exception: " + ex.GetType().FullName, hardwareFailureCode, ex);
				}
				catch (FailException ex)
				{
                    dicomConnection = null;
					ThrowFailException("Unable to establish connection as initialization failed, Caught exception: " + ex.GetType().FullName, hardwareFailureCode, ex);
				}

				// The home dir is pushed to the connection after every successful connect, because
				// a newly created connection does not know it yet.
				if (dicomHomeDir != null && dicomConnection is IDICOMHomeDir)
				{
					((IDICOMHomeDir)dicomConnection).DICOMHomeDir = dicomHomeDir;
				}
			}
		}
        
		/// <summary>
		/// Initialize the controller for DICOMDIR generation with the passed on properties.
		/// </summary>
		/// <param name="nativeRepository">this DICOMMedia Repository object</param>
		private IDICOMController InitDicomDirGenerateController(DICOMMediaDataRepository nativeRepository)
		{
			DICOMDirGenerateController dicomDirGenerateController = new DICOMDirGenerateController();
			dicomDirGenerateController.ConfigurationData = nativeRepository.configurationData;
			dicomDirGenerateController.Dictionary        = nativeRepository.dataDictionary;
			dicomDirGenerateController.Connection        = nativeRepository.dicomConnection;
			return dicomDirGenerateController;
		}
        
        /// <summary>
		/// create a new DICOMMedia administration or retrieve the required DICOMMedia administration from the repositories administration map.
		/// </summary>
		/// <param name="nativeRepository">this DICOMMedia Repository object</param>
		/// <returns>the required DataRepository_DICOMMedia_DICOMMedia that represents the report file.</returns>
		/// <exception cref= Zentevik.EvvaVex.Public.Exceptions.FailException> if the report file couldn't be found.</exception>
        private IDICOMMediaAdministration CreateDICOMAdministration(DICOMMediaDataRepository nativeRepository)
		{
			DICOMMediaAdministration dicomMedia = null;

			string homeDir = nativeRepository.DICOMHomeDir;										// get possibly set home directory
			if (homeDir == null)
			{
				homeDir = DAIUtil.GetStringValue(nativeRepository.configurationData, dicomHomeDirPathTag);
				if (homeDir == null)
				{
					homeDir = DAIUtil.GetStringValue(nativeRepository.configurationData, machineTag);
				}
			}

			string confDelDICOMDir = DAIUtil.GetStringValue(nativeRepository.configurationData, deleteDICOMDirTag);
			// The comparison ignores case, and a null value counts as false.
			bool deleteDICOMDir = string.Compare(confDelDICOMDir, "TRUE", true) == 0;
			
			lock (repositoryAdminMap)
			{
				if (isImport)
				{
					homeDir = "ForImport_" + homeDir;
				}
				homeDir = homeDir + "_" + dicomDirName;

				// Administrations are shared per key through weak references. The key is the home
				// dir, or failing that the configured home path or machine, plus "_" and the
				// DICOMDIR name, with "ForImport_" in front for import use. An entry whose target
				// has been collected reads as null and a new administration is built.
				WeakReference counter = (WeakReference)repositoryAdminMap[homeDir];
				if (counter != null)																// something stored, read it
				{
					// When deleteDICOMDir is set, the shared entry is dropped and a fresh
					// administration is built and never stored, so each such use is one-shot.
					if (deleteDICOMDir)																// we should delete existing admin? 
					{
						repositoryAdminMap.Remove(homeDir);											// then do not attempt reuse
					}
					else
					{
						dicomMedia = (DICOMMediaAdministration)counter.Target;						// get it from the weak reference
					}
				}

				if (dicomMedia == null)																// nonesuch stored
				{
					nativeRepository.EstablishDICOMConnection();										// open native repository connection
					// A one-element array gives the administration and the controller a shared
					// mutable cell, so both hold the same lock value.
					short[]  readWriteLock = new short[] {0};										// 'pointer' sized value to pass to the read/write controller
					dicomMedia = CreateNewAdministration(nativeRepository.properties, readWriteLock);	// create new (inmemory) administration
                    ((IConfiguration)dicomMedia).ConfigurationData = nativeRepository.configurationData;
                    ((ISetDictionary)dicomMedia).Dictionary = nativeRepository.dataDictionary;
					((IDICOMMediaAdministration)dicomMedia).CreateInMemoryDicomdir = deleteDICOMDir;

					// DetermineMedium has to run before Medium is assigned and before the
					// controller is given readAllowed and writeAllowed, because it may change
					// those flags.
					if (nativeRepository.configurationData.Type != "FOREIGN")							//special DataObject containing the whole ConfigurationData used for DICOM Import/Export
					{
						nativeRepository.DetermineMedium(nativeRepository.configurationData);									// This DataRepository is expanded onto a configuration-data-hierarchy-level, now we need to do some ducking and weaving to adapt to that
					}
					dicomMedia.Medium = nativeRepository.actualMedium;

					DICOMMediaReadWriteController readWriteController = CreateController(readWriteLock);
					readWriteController.Init(
						nativeRepository.properties,
						nativeRepository.readAllowed,
						nativeRepository.writeAllowed,
						nativeRepository,
						dicomMedia);
					readWriteController.ConfigurationData = nativeRepository.configurationData;
					readWriteController.Dictionary        = nativeRepository.dataDictionary;
					readWriteController.Connection        = nativeRepository.dicomConnection;

					try
					{
						if (deleteDICOMDir)
						{
							dicomMedia.InitAdminEmpty(readWriteController);
							IDICOMController dicomDirGenerateController = InitDicomDirGenerateController(nativeRepository);
							((DICOMDirGenerateController)dicomDirGenerateController).Init(
								nativeRepository.readAllowed,
								nativeRepository.writeAllowed,
								nativeRepository,
								dicomMedia);
							((IDICOMDirGenerate)dicomDirGenerateController).DicomDirGenerate("", null);
						}
						else
						{
							if (!nativeRepository.readAllowed)											// no sense to go on
							{
								string message = "Cannot read: repository configuration and/or media protection set to ReadAllowed=" +
									nativeRepository.readAllowed + " and WriteAllowed=" + nativeRepository.writeAllowed + ".";
								Log.LogUserRecoverableError(LogEvent.dicomMedia, message);
								FailException ex = new FailException(message);
								ex.ErrorCode = mediaNotCorrectCode;
								ex.AlreadyLogged = true;
								throw ex;
							}

							IFileSystem fs = nativeRepository.dicomConnection as IFileSystem;
							// An explicit open context, or a file system that lacks the DICOMDIR,
							// starts an empty administration instead of reading the file. A
							// connection that is not an IFileSystem always tries to read it.
							if (this.dicomDirContext == DICOMDirContext.Explicit || 
								(fs != null && fs.FileExists(nativeRepository.dicomDirName) == false))
							{
								Log.LogDebug(LogEvent.dicomdir, "DICOMDIR Not Found. Creating new DICOMDIR");
								dicomMedia.InitAdminEmpty(readWriteController);
							}
							else
							{
								readWriteController.ReadDicomDir(nativeRepository.dicomDirName);
							}
						}
					}
					catch(FileNotFoundException ex)
					{
						Log.LogDebug(LogEvent.dicomdir, "DICOMDIR Not Found. Creating new DICOMDIR", ex);
						dicomMedia.InitAdminEmpty(readWriteController);
					}
					catch (MediaNotPresentException ex)
					{
                        dicomMedia = null;
						Log.LogUserRecoverableError(LogEvent.dicomMedia, ex.Message, ex);
						throw new FailException(nativeRepository.dicomDirName, ex, mediaNotAvailableCode);
					}
					catch (Exception ex)
					{
						string message = "Error while reading DICOMDIR, Caught Exception: " + ex.GetType().FullName;
						// An IOException while releasing resources is added to the message so the
						// original failure is still reported. Any other exception from the release
						// replaces the original one.
						try
						{
							dicomMedia.ReleaseResources();
						}
						catch (IOException innerException)
						{
							message += " and " + innerException.GetType().FullName;		// need to keep added exception
						}
                        dicomMedia = null;
                        Log.LogNonRecoverableError(LogEvent.dicomMedia, message, ex);
						throw new FailException(nativeRepository.dicomDirName + " " + message, ex, hardwareFailureCode);
					}

					readWriteController.StartMonitor();												//attend events
					// Only repository-use administrations are stored, and only after reading has
					// succeeded. A failed attempt never leaves an entry in the map.
					if (!deleteDICOMDir)															// if this admin is not one-shot, but repository-use:
					{
						repositoryAdminMap[homeDir] = new WeakReference(dicomMedia);				// store it in the Adapter hashtable
					}
				}
				else
				{																					// else repositories administration already created
					// A repository that reuses a shared administration borrows that
					// administration's connection when it has none of its own. That connection is
					// then reconfigured with this repository's configuration data.
					if (nativeRepository.dicomConnection == null)									// there is already an administration available to whom we have to connect...
					{
						IDICOMController readWriteController = dicomMedia.ReadWriteController;
						nativeRepository.dicomConnection = readWriteController.Connection;
						((IConfiguration)nativeRepository.dicomConnection).ConfigurationData = configurationData;
					}
					nativeRepository.dicomConnection.Init();									//  restore request, media availability may have been checked?
                }

				// Every successful Create adds one reference, whether the administration was new
				// or reused. DecrementAdminReference must be called once for each Create so the
				// count reaches 0 and resources are released.
				int refCount = dicomMedia.ReferenceCount + 1;
				dicomMedia.ReferenceCount = refCount;
			}

			return dicomMedia;																		// done!
		}

		protected virtual DICOMMediaAdministration CreateNewAdministration(PropertyBundle property, short[] readWriteLock)
		{
			return new DICOMMediaAdministration(property, readWriteLock);
		}

		protected virtual DICOMMediaReadWriteController CreateController(short[] readWriteLock)
		{
			return new DICOMMediaReadWriteController(readWriteLock);
		}

		/// <summary>
		/// This builds the same map key as CreateDICOMAdministration, so isImport and dicomDirName
		/// must match the values used at creation time. Otherwise the entry is not found and the
		/// count is not lowered.
		/// </summary>
		internal void DecrementAdminReference(string homeDir, IDataObject configurationData)
		{
			if (homeDir == null)
			{
				homeDir = DAIUtil.GetStringValue(configurationData, dicomHomeDirPathTag);
				if (homeDir == null)
				{
					homeDir = DAIUtil.GetStringValue(configurationData, machineTag);
				}
			}

			lock(repositoryAdminMap)
			{
				DICOMMediaAdministration dicomMedia = null;

				if (isImport)
				{
					homeDir = "ForImport_" + homeDir;
				}

				homeDir = homeDir + "_" + dicomDirName;

				WeakReference counter = (WeakReference)repositoryAdminMap[homeDir];
				if (counter != null)																// something stored, read it
				{
					dicomMedia = (DICOMMediaAdministration)counter.Target;							// get it from the weak reference
				}

				if (dicomMedia != null)
				{
					int refCount = dicomMedia.ReferenceCount - 1;
					dicomMedia.ReferenceCount = refCount;
					// When the count reaches 0, resources are released and the entry is removed.
					// The finally block makes sure the entry is removed even if the release
					// throws.
					if (refCount == 0)																// last referrer was removed
					{
						try
						{
							dicomMedia.ReleaseResources();
						}
						finally
						{
							repositoryAdminMap.Remove(homeDir);
						}
					}
				}
			}
		}

		private void LoadProperties()
		{
			string bundleName = "Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media.Properties.DICOMMediaNativeLevelBundle";
			try
			{
				properties = PropertyBundle.GetBundle(bundleName);
			}
			catch (InitializationException ex)
			{
				ThrowFailException("Failed to access propertyBundle '" + bundleName + "': " + ex.Message, internalErrorCode, ex);
			}
						
			try
			{
				// A "dicomDirName" value in the bundle replaces the default name. Init can replace
				// it again from configuration.
				object bundleEmbeddedDirName   = properties["dicomDirName"];
				if (bundleEmbeddedDirName != null)
				{
					dicomDirName = (String)bundleEmbeddedDirName;
				}
			}
			catch (Exception ex)
			{
				ThrowFailException("Illegal or incomplete contents of propertyBundle '" + bundleName + "', Caught Exception: " + ex.GetType().FullName, internalErrorCode, ex);
			}
		}

		private void DetermineMedium(IDataObject configData)
		{
			// If the configuration has no Medium items, no detection is done and readAllowed and
			// writeAllowed stay as they are.
			IDataObject[] mediumItems = DAIUtil.GetDataObjectArrayValue(configData, mediaTag);			// check if we are supposed to check actual medium type
			if (mediumItems == null || mediumItems.Length == 0)
			{
				return;																										// configuration overrules detection: no actions, configuration stands
			}

			string               mediumType           = null;
            if (configData.IsKindOfType("DICOMFileRepository") || configData.IsKindOfType("DICOMUSBRepository"))
            {
                mediumType = "FILE";
            }
            else if (configData.IsKindOfType("DICOMRemovableMediaRepository"))
            {
				try
				{
					String machine = DAIUtil.GetStringValue(configData, machineTag);
					IMediaManagementService mediaSvc = (IMediaManagementService) ServiceCreation.GetService(this.GetType().Name,"RemovableMediaService");
					if (mediaSvc != null)
					{
						// The removable-media service decides read access, and write access is
						// always turned off. Returning here skips the Medium item lookup, so
						// actualMedium stays unset.
						readAllowed = mediaSvc.IsReadAllowed( machine );
						writeAllowed = false;
						return;
					} 
				}
				catch (Exception ex)
				{
						// If the service cannot be obtained, the exception is logged and
						// swallowed, and the read and write flags are left unchanged.
						Log.LogInfo(LogEvent.dicomMedia, "Could not create removableMediaService: ", ex );
						return;
				}
            }
            else if (configData.IsKindOfType("DICOMMODRepository"))
            {
	            // The capacity query needs a live connection, so a MOD repository has to be
	            // connected before DetermineMedium reaches this point.
	            if (dicomConnection == null)
	            {
		            ThrowFailException("No DICOM Access level connection established yet when trying to determine medium type.", configurationDataCode, null);
	            }

	            long capacity = 0;
	            try
	            {
					// capacity is returned in bytes, converted to mega bytes
		            capacity = ((IMediaStatus)dicomConnection).MediaCapacity()/(1024*1024);
	            }
	            catch (IOException ex)
	            {
		            ThrowFailException("Unable to retrieve the Media Capacity, Caught exception: " + ex.GetType().FullName, hardwareFailureCode, ex);
                }

                // Caution: MOD capacity determination needs seek to end of platter: accuracy set to prevent toggle between 104497664 and 104472192
                // which occurred on drive(HP7100) and media(KODAK cartridge) - (due to a weird MOD) after a couple of tries
                // Media capacity is in mega bytes
                int accuracy = 10;
                // A "modTypeAccuracy" value in the property bundle replaces the default of 10
                // percent. It is cast straight to int, so it must be stored as an int.
                object itemAccuracy = properties["modTypeAccuracy"];
                if (itemAccuracy != null)
                {
                    accuracy = (int)itemAccuracy;
                }
			
                // The bands are checked in order and the first match wins. With an accuracy above
                // about 30 percent, neighbouring bands overlap and the smaller medium type is
                // chosen.
                if (IsApproximately(capacity, 325, accuracy))
                {
                    mediumType = "MOD650";
                }
                else if (IsApproximately(capacity, 614, accuracy))
                {
                    mediumType = "MOD12";
                }
                else if (IsApproximately(capacity, 1177, accuracy))
                {
                    mediumType = "MOD23";
                }
                else if (IsApproximately(capacity, 2099, accuracy))
                {
                    mediumType = "MOD41";
                }
                else
                {
                    ThrowFailException("Cannot determine medium type for " + configData.Type + " with capacity of " + capacity + " mega bytes.", internalErrorCode, null);
                }
            }
            
			// A repository of none of the known kinds, or a removable-media repository whose
			// service returned null, falls back to the "FILE" medium item.
			if (mediumType == null)
			{
				mediumType = "FILE";
				if (LogEvent.dicomMedia.isOn)
				{
					Log.LogInfo(LogEvent.dicomMedia, "Cannot interpret Medium item for " + configData.Type + ": fallback to searching for '" + mediumType + "' configuration data");
				}
			}
			else
			{
				if (LogEvent.dicomMedia.isOn)
				{
					Log.LogInfo(LogEvent.dicomMedia, "Identified medium type '" + mediumType + "'.");
				} 
			}

			bool found = false;
			IDataObject investigatedMediumItem = null;
			// The first Medium item whose type matches, ignoring case, is used. An item without a
			// type fails the whole lookup even if a later item would have matched.
			for (int i = 0; !found && i < mediumItems.Length; i++)
			{
				investigatedMediumItem = mediumItems[i];
				string[] valueC      = investigatedMediumItem.GetString(typeTag);

				if (valueC == null)
				{
					throw new FailException("Invalid Mediumitem: ", (Exception)null, invalidDataCode);
				}

				if (valueC[0].ToUpper(CultureInfo.InvariantCulture).Equals(mediumType.ToUpper(CultureInfo.InvariantCulture)))
				{
					found = true;														    // found actual medium item
				}
			}

			// When no item matches, actualMedium and the read and write flags keep their earlier
			// values. Only the literal values TRUE or FALSE are accepted, in any case.
			if (found)
			{
				actualMedium = investigatedMediumItem;
                string[] readAllowedAsStringArr = investigatedMediumItem.GetString(readAllowedTag);
                if (readAllowedAsStringArr != null)
                {
                    if (string.Compare(readAllowedAsStringArr[0], "TRUE", true) == 0)
                    {
                        readAllowed = true;
                    }
                    else if (string.Compare(readAllowedAsStringArr[0], "FALSE", true) == 0)
                    {
                        readAllowed = false;
                    }
                    else
                    {
                        ThrowFailException("Illegal value '" + readAllowedAsStringArr[0] + "' for " + Tag.ToString(readAllowedTag) + " in Medium.", internalErrorCode, null);
                    }
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "Setting ReadAllowed to " + readAllowed + " for '" + mediumType + "'.");
                    }
                }

                string[] writeAllowedAsStringArr = investigatedMediumItem.GetString(writeAllowedTag);
                if (writeAllowedAsStringArr != null)
                {
                    if (string.Compare(writeAllowedAsStringArr[0], "TRUE", true) == 0)
                    {
                        writeAllowed = true;
                    }
                    else if (string.Compare(writeAllowedAsStringArr[0], "FALSE", true) == 0)
                    {
                        writeAllowed = false;
                    }
                    else
                    {
                        ThrowFailException("Illegal value '" + writeAllowedAsStringArr[0] + "' for " + Tag.ToString(writeAllowedTag) + " in Medium.", internalErrorCode, null);
                    }
                    if (LogEvent.dicomMedia.isOn)
                    {
                        Log.LogInfo(LogEvent.dicomMedia, "Setting WriteAllowed to " + writeAllowed + " for '" + mediumType + "'.");
                    }
                }
            }
		}

        /// <summary>
        /// Tests whether t lies within a percent of c, bounds rounded down by integer division.
        /// Example: c=614, a=10 gives 552..675, so a capacity of 600 matches and 700 does not.
        /// </summary>
        private static bool IsApproximately(long t, long c, int a)
		{
			long lowerLimit = (100 - a) * c / 100;
			long upperLimit = (100 + a) * c / 100;

			return lowerLimit <= t && t <= upperLimit;
		}

		/// <summary>
		/// Logs the failure and always throws, so callers never continue after calling it.
		/// </summary>
		private void ThrowFailException(string failText, int errorCode, Exception e)
		{
			FailException ex = new FailException(failText, e);
			ex.ErrorCode     = errorCode;
			Log.LogNonRecoverableError(LogEvent.dicomMedia, failText, e);
			throw ex;
		}
		
		#endregion Private

		public virtual IDICOMConnection DICOMConnection
		{
			get { return dicomConnection; }
		}

		#region ISessionID
		public virtual string SessionID
		{
			get
			{
				return sessionStoreID;
			}
			set
			{
				sessionStoreID=value;
			}
		}
		#endregion
		# region IContextAccess

		public virtual object this[uint tag]
		{
			get
			{
				if (contextObjects == null)
				{
					return null;
				}
				else
				{
					return (contextObjects[tag]);
				}
			}
			set
			{
				if (contextObjects == null)
				{
					contextObjects = new UIntKeyArrayHashtable(8);
				}
				contextObjects[tag] = value;
			}
		}

		public virtual void Remove(uint tag)
		{
			if (contextObjects != null)
			{
				object removeObject = contextObjects[tag];
				contextObjects.Remove(tag);
			}
		}

		public virtual void Clear()
		{
			if (contextObjects != null)
			{
				contextObjects.Clear();
			}
		}

		public virtual int Count
		{
			get
			{
				if (contextObjects == null)
				{
					return 0;
				}
				else
				{
					return contextObjects.Count;
				}
			}
		}

		public virtual uint[] Tags
		{
			get
			{
				// An empty context store returns null, not an empty array.
				if (contextObjects == null || contextObjects.Count == 0)
				{
					return null;
				}
				int nrOfBytes           = contextObjects.Count;
				uint[] contextTags      = new uint[nrOfBytes];
				contextObjects.GetKeys(contextTags);
				return contextTags;
			}
		}

		public virtual object[] Objects
		{
			get
			{
				if (contextObjects == null || contextObjects.Count == 0)
				{
					return null;
				}
				int nrOfObjects = contextObjects.Count;
				object[] contextObjArr = new object[nrOfObjects];
				contextObjects.CopyTo(contextObjArr, 0);
				return contextObjArr;
			}
		}

		public virtual bool ContainsTag(uint tag)
		{
			if (contextObjects == null)
			{
				return false;
			}
			return contextObjects.ContainsKey(tag);
		}

		public virtual bool ContainsObject(object theObject)
		{
			if (contextObjects == null)
			{
				return false;
			}
			return contextObjects.ContainsValue(theObject);
		}

		object IContextAccess.get_ContextObject(uint tag)
		{
			return this[tag];
		}

		void IContextAccess.set_ContextObject(uint tag, object contextObject)
		{
			this[tag] = contextObject;
		}

		# endregion
	}
}
