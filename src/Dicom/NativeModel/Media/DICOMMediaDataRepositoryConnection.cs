using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
	/// <summary>
	/// Represents the connection interface for the Media.
	/// </summary>
	public class DICOMMediaDataRepositoryConnection : IDataRepositoryConnection, IDICOMMediaDataRepositoryConnection, IDataRepositoryAdmin, IConfiguration, IConfigBulkDataFactory, ISetConnectionUsageContext, IDataAccess, IDataCreate, IDataObjectFactory, IDataAttributeFactory, IDataAttributeValueFactory, IDataStore, IDataDelete, IPkgDataDelete, IDataSinkConnection, IGetDataDictionary, ISetDictionary, IGetDataQueryExpressionFactory, IDataQueryEvaluate, IEject, IDICOMDirGenerate, IDICOMMedia, IDICOMStreamInput, IDICOMStreamOutput, IStreamURLOutput, IFileSystem, ISetProgressListener, IDICOMDataRepositoryConnection, ISetVolumeLabel, IGetVolumeLabel, IDICOMROIDToFileName, IRepositoryInfo, IRepositoryUpdatedEvent, ISessionID, IThrottleConnection, IContextAccess, IInParamsConfiguration
	{
		/// <summary>
		/// ContextBroker attribute.
		/// </summary>
		private Broker contextBroker = Broker.GetBroker("DICOM_MEDIA");

		/// <summary>
		/// ConfigurationData of type IDataObject.
		/// </summary>
		private IDataObject configurationData;

		/// <summary>
		/// DataRepository, DICOMMediaConnection attribute.
		/// </summary>
		private IDataRepository dataRepository;

		/// <summary>
		/// Represents the connection interface for the DICOM protocol.
		/// </summary>
		protected IDICOMConnection dicomConnection;

		/// <summary>
		/// Represents the Media administration interface.
		/// </summary>
		protected IDICOMMediaAdministration dicomAdministration;

		/// <summary>
		/// Represents the connection interface for the DICOM protocol.
		/// </summary>
		protected IDICOMController readWriteController;

		/// <summary>
		/// Represents the connection interface for the DICOMDIR control interface for creating/updating the DICOMDIR file on media.
		/// </summary>
		private IDICOMController dicomDirGenerateController;

		/// <summary>
		/// IDataDictionary object.
		/// </summary>
		private IDataDictionary dataDictionary;

		/// <summary>
		/// Indicates whether import from media is allowed.
		/// </summary>
		private bool readAllowed;

		/// <summary>
		/// Indicates whether export to media is allowed.
		/// </summary>
		private bool writeAllowed;

		/// <summary>
		/// Indicates whether the repository connection is already closed or not.
		/// </summary>
		private bool isClosed;

		/// <summary>
		/// Indicates whether the configuration to be used is an import context or not.
		/// </summary>
		private bool importContext;

		/// <summary>
		/// Indicates whether a transfer operation is in progress.
		/// </summary>
		private bool importContextTransferInProgress;

		/// <summary>
		/// The home directory.
		/// </summary>
		private string homedir;

		/// <summary>
		/// The InParams data for the ACP configuration.
		/// </summary>
		protected IDataObject inParamsData;

		/// <summary>
		/// Identifies a session
		/// </summary>
		protected string sessionStoreID;

		/// <summary>
		/// Defines the abort state of this connection.
		/// </summary>
		protected bool aborted;

		/// <summary>
		/// Represents the threshold theThrottleRateInKbps.
		/// </summary>
		private int throttleRate = -1;

		/// <summary>
		/// Represents the throttle type.
		/// </summary>
		private ThrottleType throttleType = ThrottleType.WRITE;

		/// <summary>
		/// Represents the lock.
		/// </summary>
		private System.Object lockObjForThrottling = new System.Object();

		/// <summary>
		/// Initializes a new instance of the DICOMMediaDataRepositoryConnection class.
		/// </summary>
		public DICOMMediaDataRepositoryConnection()
		{
		}

		/// <summary>
		/// Initialize for stand-alone administration (no context used).
		/// </summary>
		public void InitAdminEmpty()
		{
			// A null context is passed because stand-alone administration has no context.
			this.dicomAdministration.InitAdminEmpty(null);
		}

		/// <summary>
		/// Aborts an ongoing read.
		/// </summary>
		/// <param name="abortReason">
		/// A value indicating why this request was aborted.
		/// Valid values are the PresentationAbortReason values.
		/// </param>
		public virtual void Abort(byte abortReason)
		{
			// The reason is only logged; the abort itself is the same as the parameterless one.
			if (LogEvent.dicomDetails.isOn)
				Log.LogInfo(LogEvent.dicomDetails, "Aborted with reason " + abortReason);
			this.Abort();
		}

		/// <summary>
		/// Aborts an ongoing read.
		/// </summary>
		public virtual void Abort()
		{
			// The flag is set before the connections are aborted. The DICOMDIR generator is
			// aborted only if generation was started on this connection.
			this.aborted = true;
			((IMediaAbort)this.dicomConnection).Abort();

			if (this.dicomDirGenerateController != null)
			{
				((IMediaAbort)this.dicomDirGenerateController).Abort();
			}
		}

		/// <summary>
		/// Cancels the operation; nothing is done for media connections.
		/// </summary>
		public virtual void Cancel()
		{
		}

		/// <summary>
		/// Gets a DICOM peer configuration; not available for media.
		/// </summary>
		/// <value>
		/// Always null.
		/// </value>
		public virtual IDataObject DICOMPeerConfigurationData
		{
			// Media has no DICOM peer, so a warning is logged on every read and null is returned.
			get
			{
				Log.LogWarning(LogEvent.dicomMedia, "getDICOMPeerConfigurationData() invalid call for media, returning NULL.");
				return null;
			}
		}

		/// <summary>
		/// Gets the dataObjectID root from the repository.
		/// </summary>
		/// <value>
		/// The root containing the requested objects.
		/// </value>
		public virtual IHierarchicalDataObject Root
		{
			get
			{
				return this.dicomAdministration.Root;
			}
		}

		/// <summary>
		/// Closes this repository and specifies how to close the repository it.
		/// </summary>
		public virtual void CloseRepositoryConnection()
		{
			// A second close returns at once. The flag is set in the finally block, so even a
			// close that threw is never repeated.
			if (this.isClosed) return;
			// Only one exception leaves this method. The first failure is kept, and later cleanup
			// failures either wrap it or only adjust its error code.
			FailException exception = null;
			try
			{
				// The DICOMDIR is brought up to date only if the file system reports changes. A
				// clean medium is closed without touching the index file.
				if (this.dicomConnection != null && ((IFileSystem)this.dicomConnection).IsDirty())
					RewriteDicomDirIfNotUpToDate();
			}
			catch (System.IO.IOException mscEx)
			{
				exception = new FailException("closeRepositoryConnection", mscEx);
				exception.ErrorCode = 3;
			}
			catch (NotEnoughResourcesException mscEx)
			{
				exception = new FailException("closeRepostoryConnection", mscEx);
				exception.ErrorCode = 4101;
			}
			catch (FailException failEx)
			{
				exception = failEx;
			}
			catch (System.Exception anEx)
			{
				exception = new FailException("closeRepostoryConnection", anEx);
				exception.ErrorCode = 1;
			}
			finally
			{
				this.isClosed = true;
				// Clearing the broker means CreateDataObject and the other factory methods pass a
				// null broker after close.
				this.contextBroker = null;

				if (this.dicomConnection != null && this.dicomConnection is IDataRepositoryConnection)
				{
					try
					{
						((IDataRepositoryConnection)this.dicomConnection).CloseRepositoryConnection();
					}
					catch (System.Exception anEx)
					{
						try
						{
							((DICOMMediaAdministration)this.dicomAdministration).Invalid = true;
						}
						catch (System.Exception) { }

						// An earlier rewrite failure takes precedence over this one, but its error
						// code is still forced to 1.
						if (exception == null)
							exception = new FailException("Close dicom connection", anEx);
						exception.ErrorCode = 1;
					}
				}
				if (this.readWriteController != null)
				{
					// The monitor is stopped only when this connection holds the last
					// administration reference (count 1). Otherwise other connections sharing the
					// administration still depend on it. The waiting monitor threads are pulsed in
					// either case.
					if (this.dicomAdministration != null && ((DICOMMediaAdministration)this.dicomAdministration).ReferenceCount == 1)
					{
						((DICOMMediaReadWriteController)this.readWriteController).StopMonitor();
					}
					((DICOMMediaReadWriteController)this.readWriteController).PulseDICOMDirMonitorThreads();
				}
				// These fields are cleared before the repository reference is released. After
				// close, any method that dereferences them throws instead of reaching a released
				// administration.
				this.dicomConnection = null;
				this.dicomAdministration = null;
				this.readWriteController = null;
				this.dicomDirGenerateController = null;
				this.dataDictionary = null;

				try
				{
					DICOMMediaDataRepository mediaRepository = this.dataRepository as DICOMMediaDataRepository;
					if (mediaRepository != null)
						mediaRepository.DecrementAdminReference(((IDICOMHomeDir)this.dataRepository).DICOMHomeDir, this.configurationData);
				}
				catch (System.IO.IOException mscEx)
				{
					String message = "Error decrementing reference to  Media Administration, Caught exception: " + mscEx.GetType().FullName;
					Log.LogWarning(LogEvent.dicomMedia, message, mscEx);

					// If a failure is already pending, the new one wraps it so that both causes
					// stay visible.
					if (exception != null)
					{
						message = "closeRepositoryConnection Failed: " + message;
						exception = new FailException(message, exception);
					}
					else
						exception = new FailException(message, mscEx);
					exception.ErrorCode = 1;
				}
				this.configurationData = null;
				this.dataRepository = null;

				// The stored exception is thrown only after every field has been cleared, so the
				// object is fully closed even when the caller sees a failure.
				if (exception != null) throw exception;
			}
		}

		/// <summary>
		/// Initializes the specified DICOM media connection specifying all objects required by this connectivity component.
		/// </summary>
		/// <param name="repository">
		/// Represents the repository which allows the exposure of access to the DICOM/MEDIA core.
		/// </param>
		/// <param name="connection">
		/// Represents the connection specific to the type of DICOM/MEDIA.
		/// </param>
		/// <param name="administration">
		/// Represents the access from the repository to create/destroy connections to the physical DICOM/MEDIA.
		/// It also allows for administrative functions to be accessed through the repository layer.
		/// </param>
		/// <param name="configReadAllowed">
		/// Indicates whether reading from this repository is permitted by protection and repository configuration.
		/// </param>
		/// <param name="configWriteAllowed">
		/// Indicates whether writing to this repository is permitted by protection and repository configuration.
		/// </param>
		public virtual void Init(IDataRepository repository, IDICOMConnection connection, IDICOMMediaAdministration administration, bool configReadAllowed, bool configWriteAllowed)
		{
			this.dataRepository = repository;
			this.dicomConnection = connection;
			this.dicomAdministration = administration;
			this.readAllowed = configReadAllowed;
			this.writeAllowed = configWriteAllowed;
		}

		/// <summary>
		/// Provides access to the connection.
		/// </summary>
		/// <value>
		/// The connection.
		/// </value>
		public virtual IDICOMConnection AccessLevel
		{
			get
			{
				return this.dicomConnection;
			}
		}

		/// <summary>
		/// Touch DICOMDIR info for file.
		/// </summary>
		/// <param name="dicomdirEntry">
		/// dicomdirEntry of type HierachicalDataObject.
		/// </param>
		public virtual void TouchDirInfoOfFile(IHierarchicalDataObject dicomdirEntry)
		{
			// The flag is true when the connection is not extensible, or when its representation
			// is not extensible. Only then is the file looked up.
			bool extensibleRep = true;

			IDICOMExtensible dicomExtensible = this.dicomConnection as IDICOMExtensible;
			if (dicomExtensible != null)
				extensibleRep = !dicomExtensible.IsExtensibleRep;

			if (extensibleRep)
			{
				// The home directory is read from the connection once and cached for later calls.
				// If the connection has no home directory, the entry is skipped.
				if (this.homedir == null)
				{
					IDICOMHomeDir DICOMHomeDir = this.dicomConnection as IDICOMHomeDir;
					if (DICOMHomeDir != null)
						this.homedir = DICOMHomeDir.DICOMHomeDir;
				}
				IRefObjectROID refObjectROID = dicomdirEntry as IRefObjectROID;
				if (refObjectROID != null && this.homedir != null)
				{
					string roid = refObjectROID.RefObjectROID;
					if (roid != null)
					{
						// Example: home directory "D:\media" and ROID "A\B" combine to
						// "D:\media\A\B".
						string fileName = System.IO.Path.Combine(this.homedir, roid);

						// The attributes are discarded. Reading them touches the file and throws,
						// for example FileNotFoundException, if the file is missing.
						System.IO.File.GetAttributes(fileName);
					}
				}
			}
		}

		/// <summary>
		/// Gets the storage capacity of this repository in Bytes.
		/// </summary>
		public virtual long AdminCapacity
		{
			get
			{
				try
				{
					// IFileSystem wins when the connection implements both interfaces. A
					// connection implementing neither fails with error code 3.
					if (this.dicomConnection is IFileSystem)
					{
						return ((IFileSystem)this.dicomConnection).Capacity;
					}
					else if (this.dicomConnection is IMediaStatus)
					{
						return ((IMediaStatus)this.dicomConnection).MediaCapacity();
					}
					throw new System.IO.IOException("DicomConnection: Can't query capacity");
				}
				catch (System.IO.IOException anEx)
				{
					throw new FailException("getAdminCapacity", anEx, 3);
				}
			}
		}

		/// <summary>
		/// Gets the bulk data storage capacity of this repository in Bytes.
		/// </summary>
		public virtual long BulkCapacity
		{
			get
			{
				return this.AdminCapacity;
			}
		}

		/// <summary>
		/// Gets the percent free space available for the administration part of this data source.
		/// </summary>
		public virtual float AdminFree
		{
			get
			{
				// The result is a percentage from free space over capacity. For example, 250 free
				// of 1000 gives 0.25 and is returned as 25. Zero capacity returns 0 rather than
				// dividing by zero.
				float retval = 0;
				try
				{
					float adminCapacity = 0.00F;
					float freeSpace = 0.00F;
					// Capacity and free space are taken from the same interface, checked in the
					// same order: IFileSystem first, then IMediaStatus. The two values are
					// therefore consistent with each other.
					if (this.dicomConnection is IFileSystem)
					{
						adminCapacity = ((IFileSystem)this.dicomConnection).Capacity;
					}
					else if (this.dicomConnection is IMediaStatus)
					{
						adminCapacity = ((IMediaStatus)this.dicomConnection).MediaCapacity();
					}
					else
					{
						throw new IOException("DicomConnection: Can't query capacity");
					}
					if (this.dicomConnection is IFileSystem)
					{
						freeSpace = ((IFileSystem)this.dicomConnection).AvailableFreeSpace;
					}
					else if (this.dicomConnection is IMediaStatus)
					{
						freeSpace = ((IMediaStatus)this.dicomConnection).MediaFreeSpace();
					}
					else
					{
						throw new System.IO.IOException("DicomConnection: Can't query capacity");
					}
					if (adminCapacity != 0.00F)
					{
						retval = freeSpace / adminCapacity;
					}
				}
				catch (System.IO.IOException anEx)
				{
					// Only I/O failures are wrapped, with error code 3. Other exceptions from the
					// connection pass through unchanged.
					throw new FailException("Error in getAdminFree", anEx, 3);
				}

				return ((float)(100 * retval));
			}
		}

		/// <summary>
		/// Gets the percent free space available for the bulk data part of this data source.
		/// </summary>
		public virtual float BulkFree
		{
			get
			{
				return this.AdminFree;
			}
		}

		/// <summary>
		/// Gets or sets the configuration data object.
		/// </summary>
		/// <value>
		/// The configuration data object.
		/// </value>
		public virtual IDataObject ConfigurationData
		{
			get
			{
				return this.configurationData;
			}
			set
			{
				this.configurationData = value;
			}
		}

		/// <summary>
		/// Gets or sets the Bulk Data factory that will be used to read/write bulk data.
		/// </summary>
		public virtual IBulkDataFactory BulkDataFactory
		{
			get
			{
				return ((IConfigBulkDataFactory)this.dicomConnection).BulkDataFactory;
			}
			set
			{
				((IConfigBulkDataFactory)this.dicomConnection).BulkDataFactory = value;
			}
		}

		/// <summary>
		/// Sets the ACP import context.
		/// </summary>
		/// <param name="targetDataRepository">
		/// The target data repository.
		/// </param>
		/// <param name="targetDataRepositoryConnection">
		/// The target data repository connection.
		/// </param>
		/// <param name="targetConfigData">
		/// The target config data.
		/// </param>
		public virtual void SetACPImportContext(IDataRepository targetDataRepository, IDataRepositoryConnection targetDataRepositoryConnection, IDataObject targetConfigData)
		{
			if (!this.readAllowed)
			{
				// The failure is logged here and marked as already logged, so callers do not log
				// it again. Error code 4100 marks a protection or configuration refusal.
				string reason = "Cannot be import source: repository configuration and/or media protection set to ReadAllowed=" + this.readAllowed + " and WriteAllowed=" + this.writeAllowed + ".";
				Log.LogUserRecoverableError(LogEvent.dicomMedia, reason);
				FailException fail = new FailException(reason);
				fail.ErrorCode = 4100;
				fail.AlreadyLogged = true;
				throw fail;
			}
			// Import context is turned on only when a target connection is given. A null target
			// switches it off again, even though the read check above still applies.
			this.importContext = targetDataRepositoryConnection != null;
		}

		/// <summary>
		/// Sets the ACP export context.
		/// </summary>
		/// <param name="sourceDataRepository">
		/// The source data repository.
		/// </param>
		/// <param name="sourceDataRepositoryConnection">
		/// The source data repository connection.
		/// </param>
		/// <param name="sourceConfigData">
		/// The source config data.
		/// </param>
		public virtual void SetACPExportContext(IDataRepository sourceDataRepository, IDataRepositoryConnection sourceDataRepositoryConnection, IDataObject sourceConfigData)
		{
			// Only the write permission matters for export. The export context itself is not
			// stored.
			if (!this.writeAllowed)
			{
				string reason = "Cannot be export target: repository configuration and/or media protection set to ReadAllowed=" + this.readAllowed + " and WriteAllowed=" + this.writeAllowed + ".";
				Log.LogUserRecoverableError(LogEvent.dicomMedia, reason);
				FailException fail = new FailException(reason);
				fail.AlreadyLogged = true;
				fail.ErrorCode = 4100;
				throw fail;

			}
		}

		/// <summary>
		/// Sets if a transfer operation is in progress.
		/// </summary>
		/// <value>
		/// True or false.
		/// </value>
		public virtual bool TransferInProgress
		{
			set
			{
				// The flag is kept locally and passed to the connection, which must implement
				// IImportContext.
				this.importContextTransferInProgress = value;
				((IImportContext)this.dicomConnection).TransferInProgress = this.importContextTransferInProgress;
			}
		}

		/// <summary>
		/// Gets a persistent data object by its resource objectID (ROID).
		/// </summary>
		/// <param name="roid">
		/// The resource object ID (ROID) of the requested object.
		/// </param>
		/// <returns>
		/// A persistent data object instance, a proxy instance or null.
		/// </returns>
		public virtual IPersistentDataObject AccessObject(string roid)
		{
			this.InitReadWriteController();

			// The read/write controller comes from the administration and can be shared. The lock
			// keeps other threads from seeing this connection's import context and dictionary
			// while they are temporarily swapped in.
			lock(this.readWriteController) {
				// The caller's previous import context and dictionary are saved here and put back
				// after the access. A call from another connection then finds its own settings
				// again.
				bool tempImportContext = ((IImportContext)this.dicomConnection).ImportContext;
				((IImportContext)this.dicomConnection).ImportContext = this.importContext;
				IDataDictionary tempDict = this.readWriteController.Dictionary;
				this.readWriteController.Dictionary = this.dataDictionary;
				try
				{
					return ((IDataAccess)this.readWriteController).AccessObject(roid);
				}
				finally
				{
					((IImportContext)this.dicomConnection).ImportContext = tempImportContext;
					this.readWriteController.Dictionary = tempDict;
				}
			}
		}

		/// <summary>
		/// Gets persistent data objects by their resource objectIDs (ROIDs).
		/// </summary>
		/// <param name="roidCltn">
		/// The resource object IDs (ROIDs) of the requested objects.
		/// </param>
		/// <returns>
		/// A nonempty collection instance or null.
		/// </returns>
		public virtual IList AccessObjects(IList roidCltn)
		{
			this.InitReadWriteController();

			// Same save, swap and restore as in AccessObject, held under the same lock so that
			// single and batch reads are serialized against each other.
			lock(this.readWriteController) {
				bool tempImportContext = ((IImportContext)this.dicomConnection).ImportContext;
				((IImportContext)this.dicomConnection).ImportContext = this.importContext;
				IDataDictionary tempDict = this.readWriteController.Dictionary;
				this.readWriteController.Dictionary = this.dataDictionary;
				try
				{
					return ((IDataAccess)this.readWriteController).AccessObjects(roidCltn);
				}
				finally
				{
					((IImportContext)this.dicomConnection).ImportContext = tempImportContext;
					this.readWriteController.Dictionary = tempDict;
				}
			}
		}

		/// <summary>
		/// Creates a new object for the data repository by copying all attributes from the given data object.
		/// All bulk data/stream-based binary strings will also be copied. Although the relationship to the parent
		/// object is used while creating the new data object, the attribute set of the parent object will not be
		/// altered. The parent/child relationship is usually handled in the background by the storage attributes
		/// of the children's objectIDs(ROIDs) which establish the parent/child relation.
		/// </summary>
		/// <param name="dataObject">
		/// The data object which is to be duplicated in this data repository.
		/// </param>
		/// <param name="parent">
		/// The parent object of the newly created object. The newly created object will have references to the specified parent.
		/// </param>
		/// <param name="persistentDataObject">
		/// The out-parameter will return a newly created persistent data object. The object returned is already fully functionable.
		/// </param>
		public virtual void CreateObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
		{
			// The copy is created with this connection's dictionary and broker, and then stored.
			// The source object itself is never stored.
			IDataObject newDataObject = this.CreateDataObject(dataObject.Type);
			((IPkgDataObject)newDataObject).CopyFrom(dataObject);
			this.StoreObject(newDataObject, parent, out persistentDataObject);
		}

		/// <summary>
		/// Creates new objects for the data repository by copying all attributes from the provided data objects.
		/// All bulk data/stream-based binary strings will also be copied. Although the relationship to the parent
		/// object is used while creating the new data objects, the attribute set of the parent object will not
		/// be altered. The parent/child relationship is usually handled in the background by the storage attributes
		/// of the children's objectIDs(ROIDs) which establish the parent/child relation.
		/// </summary>
		/// <param name="dataObjectCltn">
		/// The collection of data objects which are to be duplicated in this data repository.
		/// </param>
		/// <param name="parent">
		/// The parent object of the newly created objects. The newly created objects will have references to the specified parent.
		/// </param>
		/// <param name="objectCltn">
		/// The collection of newly created persistent data objects. The objects returned are already fully functionable.
		/// </param>
		public virtual void CreateObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
		{
			// All copies are built before anything is stored. A failure while copying therefore
			// stores none of the collection.
			int count = dataObjectCltn.Count;
			OrderedCollection newDataObjectCltn = new OrderedCollection(count);
			IDataObject original;
			IDataObject copy;
			for (int i = 0; i < count; i++)
			{
				original = (IDataObject)dataObjectCltn[i];
				copy = this.CreateDataObject(original.Type);
				((IPkgDataObject)copy).CopyFrom(original);
				newDataObjectCltn.Add(copy);
			}
			this.StoreObjects(newDataObjectCltn, parent, out objectCltn);
		}

		/// <summary>
		/// Creates a new object for the data repository by copying all attributes from the given data object.
		/// The bulk data cluster is not used; the object is created like with CreateObject().
		/// </summary>
		/// <param name="dataObject">
		/// The data object containing all data attributes to be copied.
		/// </param>
		/// <param name="parent">
		/// The parent object of the newly created object. The newly created object will have references to the specified parent.
		/// </param>
		/// <param name="bulkDataCluster">
		/// Represents a bulk data cluster that provides the connection/lifecycle handling for bulk data objects.
		/// </param>
		/// <param name="persistentDataObject">
		/// The out-parameter will return a newly created persistent data object. The object returned is already fully functionable.
		/// </param>
		public virtual void CreateObjectWithBulk(IDataObject dataObject, IPersistentDataObject parent, IBulkDataCluster bulkDataCluster, out IPersistentDataObject persistentDataObject)
		{
			// The bulk data cluster is ignored; bulk data travels with the copied object.
			this.CreateObject(dataObject, parent, out persistentDataObject);
		}

		/// <summary>
		/// Creates new objects for the data repository by copying all attributes from the provided data objects.
		/// The bulk data cluster is not used; the objects are created like with CreateObjects().
		/// </summary>
		/// <param name="dataObjectCltn">
		/// A collection consisting of data objects containing all data attributes to be copied.
		/// </param>
		/// <param name="parent">
		/// The parent object of the newly created object. The newly created objects will have references to the specified parent.
		/// </param>
		/// <param name="bulkDataCluster">
		/// Represents a bulk data cluster that provides the connection/lifecycle handling for bulk data objects.
		/// </param>
		/// <param name="objectCltn">
		/// The out-parameter will return a newly created persistent data object collection. The objects returned are already fully functionable.
		/// </param>
		public virtual void CreateObjectsWithBulk(IList dataObjectCltn, IPersistentDataObject parent, IBulkDataCluster bulkDataCluster, out IList objectCltn)
		{
			this.CreateObjects(dataObjectCltn, parent, out objectCltn);
		}

		/// <summary>
		/// Creates an empty data object of given type with memory attributes.
		/// </summary>
		/// <param name="type">
		/// The type.
		/// </param>
		/// <returns>
		/// The newly created data object.
		/// </returns>
		public virtual IDataObject CreateDataObject(string type)
		{
			return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.CreateDataObject(type, this.dataDictionary, this.contextBroker);
		}

		/// <summary>
		/// Creates an empty data attribute of given type with memory value.
		/// </summary>
		/// <param name="tag">
		/// The tag.
		/// </param>
		/// <param name="dorlelioRepresentation">
		/// The DORLELIO representation.
		/// </param>
		/// <param name="dicomRepresentation">
		/// The DICOM representation.
		/// </param>
		/// <param name="objectType">
		/// Type of the object.
		/// </param>
		/// <returns>
		/// The newly created data attribute.
		/// </returns>
		public virtual IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType)
		{
			return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.CreateDataAttribute(tag, dorlelioRepresentation, dicomRepresentation, objectType, this.dataDictionary, this.contextBroker);
		}

		/// <summary>
		/// Creates an empty data attribute value of given type with memory value.
		/// </summary>
		/// <param name="dorlelioRepresentation">
		/// The DORLELIO representation.
		/// </param>
		/// <param name="tag">
		/// The attribute tag.
		/// </param>
		/// <param name="objectType">
		/// Type of the object.
		/// </param>
		/// <returns>
		/// The newly created data attribute value.
		/// </returns>
		public virtual IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType)
		{
			return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.CreateDataAttributeValue(dorlelioRepresentation, tag, objectType, this.dataDictionary, this.contextBroker);
		}

		/// <summary>
		/// Persistently stores a data object in the data repository. Bulk data/stream-based binary strings will be extracted into bulk data.
		/// </summary>
		/// <param name="dataObject">
		/// The data object which is to be stored in persistently.
		/// </param>
		/// <param name="parent">
		/// The parent persistent object for which this object is a child object.
		/// </param>
		/// <param name="persistentDataObject">
		/// The newly created persistent data object. The object returned is already fully functionable.
		/// </param>
		public virtual void StoreObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
		{
			this.InitReadWriteController();
			((IDataStore)this.readWriteController).StoreObject(dataObject, parent, out persistentDataObject);
		}

		/// <summary>
		/// Persistently stores a collection of data objects in the data repository. Bulk data/stream-based binary strings will be extracted into bulk data.
		/// </summary>
		/// <param name="dataObjectCltn">
		/// The collection of data objects which are to be stored in persistently.
		/// The object returned is already fully functionable.
		/// </param>
		/// <param name="parent">
		/// The parent persistent object for which these objects are child objects.
		/// </param>
		/// <param name="objectCltn">
		/// The collection of newly created persistent data objects.
		/// </param>
		public virtual void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
		{
			this.InitReadWriteController();
			((IDataStore)this.readWriteController).StoreObjects(dataObjectCltn, parent, out objectCltn);
		}

		/// <summary>
		/// Deletes a persistent data object from the persistent data repository.
		/// </summary>
		/// <param name="dataObject">
		/// The object to be deleted.
		/// </param>
		public virtual void DeleteObject(IPersistentDataObject dataObject)
		{
			// Lazily loaded bulk data is released before the object is deleted, so no open bulk
			// handle refers to the file being removed.
			if (dataObject is IPkgDataObject)
			{
				((IDataObjectLazyBulk)dataObject).CloseLazyBulkData();
			}
			string roid = dataObject.ROID;
			this.DeleteObjectByRoid(roid);
		}

		/// <summary>
		/// Deletes persistent data objects from the persistent data repository.
		/// </summary>
		/// <param name="dataObjectCltn">
		/// The objects to be deleted.
		/// </param>
		/// <param name="deletedRoidObjectCltn">
		/// The resource objectIDs (ROIDs) of the deleted data objects.
		/// </param>
		public virtual void DeleteObjects(IList dataObjectCltn, out IList deletedRoidObjectCltn)
		{
			// ROIDs are collected in input order. Deletion then goes through DeleteObjectsByRoid,
			// which repeats the write-permission check.
			int count = dataObjectCltn.Count;
			OrderedCollection roidCltn = new OrderedCollection(count);
			IPersistentDataObject dataObject;
			for (int i = 0; i < count; i++)
			{
				dataObject = (IPersistentDataObject)dataObjectCltn[i];
				if (dataObject is IPkgDataObject)
				{
					((IDataObjectLazyBulk)dataObject).CloseLazyBulkData();
				}
				roidCltn.Add(dataObject.ROID);
			}
			this.DeleteObjectsByRoid(roidCltn, out deletedRoidObjectCltn);
		}

		/// <summary>
		/// Deletes a persistent data object from the persistent data repository.
		/// </summary>
		/// <param name="roid">
		/// The resource object ID (ROID) of the requested object.
		/// </param>
		public virtual void DeleteObjectByRoid(string roid)
		{
			// Deletion requires write permission, and the check runs before the controller is
			// created. A refused delete therefore has no side effects. Unlike the ACP checks, this
			// failure is not marked as already logged.
			if (!this.writeAllowed)
			{
				string reason = "Cannot delete from target: repository configuration and/or media protection set to ReadAllowed=" + this.readAllowed + " and WriteAllowed=" + this.writeAllowed + ".";
				Log.LogUserRecoverableError(LogEvent.dicomMedia, reason);
				FailException fail = new FailException(reason);
				fail.ErrorCode = 4100;
				throw fail;
			}
			this.InitReadWriteController();
			((IPkgDataDelete)this.readWriteController).DeleteObjectByRoid(roid);
		}

		/// <summary>
		/// Deletes persistent data objects from the persistent data repository.
		/// </summary>
		/// <param name="roidCltn">
		/// The resource object IDs (ROIDs) of the referenced data objects.
		/// </param>
		/// <param name="deletedRoidCltn">
		/// The resource object IDs (ROIDs) of the deleted data objects.
		/// </param>
		public virtual void DeleteObjectsByRoid(IList roidCltn, out IList deletedRoidCltn)
		{
			if (!this.writeAllowed)
			{
				string reason = "Cannot delete from target: repository configuration and/or media protection set to ReadAllowed=" + this.readAllowed + " and WriteAllowed=" + this.writeAllowed + ".";
				Log.LogUserRecoverableError(LogEvent.dicomMedia, reason);
				FailException fail = new FailException(reason);
				fail.ErrorCode = 4100;
				throw fail;
			}
			this.InitReadWriteController();
			((IPkgDataDelete)this.readWriteController).DeleteObjectsByRoid(roidCltn, out deletedRoidCltn);
		}

		/// <summary>
		/// Pushes a persistent data object to another part of the DICOM application.
		/// </summary>
		/// <param name="dataObject">
		/// The data object which is to be exported to another part of the DICOM application.
		/// </param>
		/// <param name="parentSequenceNumber">
		/// The ordinal match number of the parent attribute if the push command is directed onto a array
		/// structure element of the parent. If the parent object doesn't live inside a parent attribute
		/// containing multiple attribute values you should set this value to zero.
		/// </param>
		/// <param name="transferControl">
		/// This parameter stores additional information of how to treat the object. Values are implementation
		/// specific, zero is the default value.
		/// </param>
		public virtual void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
		{
			// The sequence number and transfer control are ignored. Pushed objects are stored with
			// no parent.
			IPersistentDataObject persistentDataObject;
			this.StoreObject(dataObject, null, out persistentDataObject);
		}

		/// <summary>
		/// Pushes a persistent data object to another part of the DICOM application.
		/// </summary>
		/// <param name="dataObject">
		/// The data object which is to be exported to another part of the DICOM application.
		/// </param>
		/// <param name="parentSequenceNumber">
		/// The ordinal match number of the parent attribute if the push command is directed onto a array
		/// structure element of the parent. If the parent object doesn't live inside a parent attribute
		/// containing multiple attribute values you should set this value to zero.
		/// </param>
		/// <param name="transferControl">
		/// This parameter stores additional information of how to treat the object. Values are implementation
		/// specific, zero is the default value.
		/// </param>
		/// <param name="bulkDataCluster">
		/// Represents a bulk data cluster that provides the connection/lifecycle handling for bulk data objects.
		/// </param>
		public virtual void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber, int transferControl, IBulkDataCluster bulkDataCluster)
		{
			IPersistentDataObject persistentDataObject;
			this.StoreObject(dataObject, null, out persistentDataObject);
		}

		/// <summary>
		/// Pushes a collection of persistent data objects to another part of the DICOM application.
		/// </summary>
		/// <param name="dataObjects">
		/// A collection of data objects which are to be exported to another part of the DICOM application.
		/// </param>
		/// <param name="parentSequenceNumber">
		/// The ordinal match number of the parent attribute if the push command is directed onto a array
		/// structure element of the parent. If the parent object doesn't live inside a parent attribute
		/// containing multiple attribute values you should set this value to zero.
		/// </param>
		/// <param name="transferControl">
		/// This parameter stores additional information of how to treat the object. Values are implementation
		/// specific, zero is the default value.
		/// </param>
		public virtual void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
		{
			// The sequence number and transfer control are ignored. The objects are stored without
			// a parent, and the created objects are discarded.
			IList objectCltn;
			this.StoreObjects(dataObjects, null, out objectCltn);
		}

		/// <summary>
		/// Pushes a collection of persistent data objects to another part of the DICOM application.
		/// </summary>
		/// <param name="dataObjects">
		/// A collection of data objects which are to be exported to another part of the DICOM application.
		/// </param>
		/// <param name="parentSequenceNumber">
		/// The ordinal match number of the parent attribute if the push command is directed onto a array
		/// structure element of the parent. If the parent object doesn't live inside a parent attribute
		/// containing multiple attribute values you should set this value to zero.
		/// </param>
		/// <param name="transferControl">
		/// This parameter stores additional information of how to treat the object. Values are implementation
		/// specific, zero is the default value.
		/// </param>
		/// <param name="bulkDataCluster">
		/// Represents a bulk data cluster that provides the connection/lifecycle handling for bulk data objects.
		/// </param>
		public virtual void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl, IBulkDataCluster bulkDataCluster)
		{
			IList objectCltn;
			this.StoreObjects(dataObjects, null, out objectCltn);
		}

		/// <summary>
		/// Closes this data sink and specifies how to close the data sink.
		/// </summary>
		public virtual void CloseSinkConnection()
		{
			this.CloseRepositoryConnection();
		}

		/// <summary>
		/// Gets the identifier of the dictionaries issuer.
		/// </summary>
		/// <value>
		/// The dictionaries issuer.
		/// </value>
		public virtual string DataDictionaryIdIssuer
		{
			get
			{
				// The dictionary must be set before these identifiers are read.
				return this.dataDictionary.DataDictionaryIdIssuer;
			}
		}

		/// <summary>
		/// Gets the identifer of the modality the dictionaries belong to.
		/// </summary>
		/// <value>
		/// The modality of the containing dictionaries.
		/// </value>
		public virtual string DataDictionaryIdModality
		{
			get
			{
				return this.dataDictionary.DataDictionaryIdModality;
			}
		}

		/// <summary>
		/// Gets the version of the dictionaries.
		/// </summary>
		/// <value>
		/// The version of the containing dictionaries.
		/// </value>
		public virtual string DataDictionaryIdVersion
		{
			get
			{
				return this.dataDictionary.DataDictionaryIdVersion;
			}
		}

		/// <summary>
		/// Gets or sets a data dictionary.
		/// </summary>
		/// <value>
		/// The data dictionary.
		/// </value>
		public virtual IDataDictionary Dictionary
		{
			get
			{
				return this.dataDictionary;
			}
			set
			{
				this.dataDictionary = value;
			}
		}

		/// <summary>
		/// Returns a specific data query expression factory instance.
		/// </summary>
		/// <value>
		/// A data query expression factory instance providing methods to create query expressions.
		/// For a release declaration of this query factory please consult the properties of the repository object.
		/// </value>
		public virtual IDataQueryExpressionFactory DataQueryExpressionFactory
		{
			get
			{
				// The administration serves as the query factory and evaluator, so queries run
				// against its index and not against this connection's controller.
				return (IDataQueryExpressionFactory)this.dicomAdministration;
			}
		}

		/// <summary>
		/// Executes a specified data query.
		/// </summary>
		/// <param name="dataQuery">
		/// A specific query object.
		/// </param>
		/// <returns>
		/// A collection containing all matching resource object IDs (ROIDs).
		/// </returns>
		public virtual IList Evaluate(IDataQuery dataQuery)
		{
			return ((IDataQueryEvaluate)this.dicomAdministration).Evaluate(dataQuery);
		}

		/// <summary>
		/// Executes a specified data query on a given restricted search domain.
		/// </summary>
		/// <param name="dataQuery">
		/// A specific query object.
		/// </param>
		/// <param name="domain">
		/// A domain of resource object IDs (ROIDs) to search in.
		/// </param>
		/// <returns>
		/// A collection containing all matching resource object IDs (ROIDs).
		/// </returns>
		public virtual IList EvaluateRestrictedDomain(IDataQuery dataQuery, IList domain)
		{
			return ((IDataQueryEvaluate)this.dicomAdministration).EvaluateRestrictedDomain(dataQuery, domain);
		}

		/// <summary>
		/// Gets a value indicating if the Media connection can eject the media.
		/// </summary>
		/// <returns>
		/// True if eject capability exists.
		/// </returns>
		public virtual bool CanEject()
		{
			// This requires the connection to implement IEject; otherwise the cast throws
			// InvalidCastException.
			return ((IEject)this.dicomConnection).CanEject();
		}

		/// <summary>
		/// Ejects the media if that capability exists.
		/// </summary>
		public virtual void Eject()
		{
			((IEject)this.dicomConnection).Eject();
		}

		/// <summary>
		/// Loads the media if that capability exists.
		/// </summary>
		public virtual void MediaLoad()
		{
			((IEject)this.dicomConnection).MediaLoad();
		}

		/// <summary>
		/// Generates a DICOMDIR file.
		/// </summary>
		/// <param name="filePath">
		/// The path to the created DICOMDIR file.
		/// </param>
		/// <param name="progressListener">
		/// A progress reporter delegate.
		/// </param>
		public virtual void DicomDirGenerate(string filePath, Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer.IProgressListener progressListener)
		{
			this.DicomDirGenerate(filePath, progressListener, null);
		}

		/// <summary>
		/// Generates a DICOMDIR file.
		/// </summary>
		/// <param name="filePath">
		/// The path to the created DICOMDIR file.
		/// </param>
		/// <param name="progressListener">
		/// A progress reporter delegate.
		/// </param>
		/// <param name="patientDetails">
		/// The patients details
		/// </param>
		public void DicomDirGenerate(String filePath, Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer.IProgressListener progressListener, List<String[]> patientDetails)
		{
			// patientDetails may be null; the overload without it passes null.
			this.InitDicomDirGenerateController();
			((IDICOMDirGenerate)this.dicomDirGenerateController).DicomDirGenerate(filePath, progressListener, patientDetails);
		}

		/// <summary>
		/// Reads the header of the DICOM object in the given file.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="metaHeader">
		/// The metaHeader attributes.
		/// </param>
		/// <returns>
		/// Zero is returned if successfull. One is returned id an error occurred.
		/// </returns>
		public virtual int ReadMetaHeader(string fileName, IDataObject metaHeader)
		{
			this.InitReadWriteController();
			// A result of 0 means success and 1 means an error, as reported by the controller.
			return ((IDICOMStreamInput)this.readWriteController).ReadMetaHeader(fileName, metaHeader);
		}

		/// <summary>
		/// Reads the data set of the DICOM dataset in the given file. The meta header is assumed to have been read before.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="offset">
		/// The offset to be set before reading data set.
		/// </param>
		/// <returns>
		/// IByteInputStream the stream object to read from
		/// </returns>
		public virtual IByteInputStream GetByteInputStream(string fileName, int offset)
		{
			this.InitReadWriteController();
			return ((IDICOMStreamInput)this.readWriteController).GetByteInputStream(fileName, offset);
		}

		/// <summary>
		/// Reads the data set of the DICOM object in the given file. The meta header is assumed to have been read before.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="offset">
		/// The offset to be set before reading data set.
		/// </param>
		/// <returns>
		/// IByteInputStream the stream object to read from
		/// </returns>
		public virtual IByteInputStream GetByteInputStreamReadOnly(string fileName, int offset)
		{
			this.InitReadWriteController();
			return ((IDICOMStreamInput)this.readWriteController).GetByteInputStreamReadOnly(fileName, offset);
		}

		/// <summary>
		/// Reads the header of the DICOM object in the given file. The dataset can be read afterwards.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="metaHeader">
		/// The metaHeader attributes.
		/// </param>
		/// <returns>
		/// The stream to read the dataset from.
		/// </returns>
		public virtual IByteInputStream ReadMetaHeaderAndStream(string fileName, IDataObject metaHeader)
		{
			this.InitReadWriteController();
			return ((IDICOMStreamInput)this.readWriteController).ReadMetaHeaderAndStream(fileName, metaHeader);
		}

		/// <summary>
		/// Writes to the stream.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="byteStream">
		/// The input stream.
		/// </param>
		public virtual void WriteStream(string fileName, IByteInputStream byteStream)
		{
			// Writes with no meta header, using the three-argument overload.
			this.WriteStream(fileName, null, byteStream);
		}

		/// <summary>
		/// Writes to the stream.
		/// </summary>
		/// <param name="fileName">
		/// The fileName to be opened.
		/// </param>
		/// <param name="metaHeader">
		/// The meta header dataobject.
		/// </param>
		/// <param name="byteStream">
		/// The byte stream.
		/// </param>
		public virtual void WriteStream(string fileName, IDataObject metaHeader, IByteInputStream byteStream)
		{
			this.InitReadWriteController();
			((IStreamURLOutput)this.readWriteController).WriteStream(fileName, metaHeader, byteStream);
		}

		/// <summary>
		/// Writes to the stream.
		/// </summary>
		/// <param name="byteStream">
		/// The input stream.
		/// </param>
		/// <param name="metaHeader">
		/// The meta header dataobject.
		/// </param>
		/// <param name="transferSyntaxUID">
		/// The transfersyntaxUID.
		/// </param>
		/// <param name="connectionID">
		/// The connectionID. e.g. instanceUID.
		/// </param>
		/// <returns>
		/// Zero is returned when successfull, One is returned id an error occurred.
		/// </returns>
		public virtual int WriteStream(IByteInputStream byteStream, IDataObject metaHeader, string transferSyntaxUID, string connectionID)
		{
			this.InitReadWriteController();
			return ((IDICOMStreamOutput)this.readWriteController).WriteStream(byteStream, metaHeader, transferSyntaxUID, connectionID);
		}

		/// <summary>
		/// Gets or sets the volume label.
		/// </summary>
		/// <value>
		/// The volume label.
		/// </value>
		public String VolumeLabel
		{
			get
			{
				if (this.dicomConnection is IGetVolumeLabel)
				{
					return ((IGetVolumeLabel)this.dicomConnection).VolumeLabel;
				}
				// Connections that cannot report a label return the fixed text "<unknown>" instead
				// of null.
				return "<unknown>";
			}
			set
			{
				// On connections that cannot set a label, the value is silently dropped.
				if (this.dicomConnection is ISetVolumeLabel)
				{
					((ISetVolumeLabel)this.dicomConnection).VolumeLabel = value;
				}
			}
		}

		/// <summary>
		/// Converts the specified ROIDs to file names.
		/// </summary>
		/// <param name="roids">
		/// The ROIDs.
		/// </param>
		/// <returns>
		/// An array of file names.
		/// </returns>
		public virtual IList ConvertROIDToFileName(string[] roids)
		{
			this.InitReadWriteController();
			// The ROIDs are resolved by the read/write controller, which is created on first use.
			return ((IDICOMROIDToFileName)this.readWriteController).ConvertROIDToFileName(roids);
		}

		/// <summary>
		/// Gets or sets the InParams data object.
		/// </summary>
		/// <value>
		/// The InParams data object.
		/// </value>
		public virtual IDataObject InParamsData
		{
			get
			{
				return this.inParamsData;
			}
			set
			{
				this.inParamsData = value;
				// The in-params are forwarded only when an administration is already set. Setting
				// them before Init stores the value locally without any effect on the
				// administration.
				if (this.inParamsData != null && this.dicomAdministration != null)
				{
					IInParamsConfiguration inParamsConfiguration = this.dicomAdministration as IInParamsConfiguration;
					if (inParamsConfiguration != null)
						inParamsConfiguration.InParamsData = value;

					// IHE media handling is only ever switched on here. A value other than "true"
					// (compared case-insensitively) leaves the earlier setting as it was, and it
					// is never reset to false.
					string iheEnabledValue = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(this.inParamsData, 0x300114B8u);
					if (!String.IsNullOrEmpty(iheEnabledValue) && String.Compare(iheEnabledValue, "true", true, CultureInfo.InvariantCulture) == 0)
					{
						this.dicomAdministration.MediaIheEnabled = true;
					}
				}
			}
		}

		/// <summary>
		/// Extends the DICOMDIR file with the DICOM files in the DICOM folder.
		/// </summary>
		/// <param name="filePath">
		/// The path of the DICOMDIR file.
		/// </param>
		public virtual void DicomDirExtend(string filePath)
		{
			this.InitDicomDirGenerateController();
			((IDICOMDirGenerate)this.dicomDirGenerateController).DicomDirExtend(filePath);
		}

		/// <summary>
		/// Removes the specified directory.
		/// </summary>
		/// <param name="filePath">
		/// The file path.
		/// </param>
		public virtual void Rm(string filePath)
		{
			// File system operations are available only when the connection implements
			// IFileSystem; otherwise an IOException is thrown.
			if (this.dicomConnection is IFileSystem)
			{
				((IFileSystem)this.dicomConnection).Rm(filePath);
				return;
			}
			throw new IOException("Repository does not supports removal of directory:");
		}

		/// <summary>
		/// Creates the specified directory.
		/// </summary>
		/// <param name="filePath">
		/// The directory to create.
		/// </param>
		public virtual void MkDir(string filePath)
		{
			if (this.dicomConnection is IFileSystem)
			{
				((IFileSystem)this.dicomConnection).MkDir(filePath);
				return;
			}
			throw new IOException("Repository does not supports creating directory:");
		}

		/// <summary>
		/// Lists the files of the specifed directory.
		/// </summary>
		/// <param name="filePath">
		/// The directory path.
		/// </param>
		/// <returns>
		/// The list of file names.
		/// </returns>
		public virtual ArrayList Ls(string filePath)
		{
			if (this.dicomConnection is IFileSystem)
			{
				return ((IFileSystem)this.dicomConnection).Ls(filePath);
			}
			throw new IOException("Repository does not supports listing of directory:");
		}

		/// <summary>
		/// Moves the specified file path to new file path.
		/// </summary>
		/// <param name="oldFilePath">
		/// The old file path.
		/// </param>
		/// <param name="newFilePath">
		/// The new file path.
		/// </param>
		public virtual void Move(string oldFilePath, string newFilePath)
		{
			if (this.dicomConnection is IFileSystem)
			{
				((IFileSystem)this.dicomConnection).Move(oldFilePath, newFilePath);
				return;
			}
			throw new IOException("Repository does not support moving of files.");
		}

		/// <summary>
		/// Gets the free space available on the medium.
		/// </summary>
		/// <value>
		/// The free space available on the medium.
		/// </value>
		public virtual long AvailableFreeSpace
		{
			get
			{
				// Unlike AdminCapacity, this never falls back to IMediaStatus, and the IOException
				// is not wrapped in a FailException.
				if (this.dicomConnection is IFileSystem)
				{
					return ((IFileSystem)this.dicomConnection).AvailableFreeSpace;
				}
				throw new IOException("Repository does not free space query");
			}
		}

		/// <summary>
		/// Gets the capacity of the media.
		/// </summary>
		/// <value>
		/// The capacity of the media.
		/// </value>
		public virtual long Capacity
		{
			get
			{
				if (this.dicomConnection is IFileSystem)
				{
					return ((IFileSystem)this.dicomConnection).Capacity;
				}
				throw new IOException("Repository does not support media capacity query.");
			}
		}

		/// <summary>
		/// Gets the file system status.
		/// </summary>
		/// <value>
		/// The status.
		/// </value>
		public virtual int FileSystemStatus
		{
			get
			{
				if (this.dicomConnection is IFileSystem)
				{
					return ((IFileSystem)this.dicomConnection).FileSystemStatus;
				}
				throw new IOException("Repository does not support file system status query.");
			}
		}

		/// <summary>
		/// Determines whether this instance is dirty.
		/// </summary>
		/// <returns>
		/// <c>true</c> if dirty; otherwise, <c>false</c>.
		/// </returns>
		public virtual bool IsDirty()
		{
			if (this.dicomConnection is IFileSystem)
			{
				return ((IFileSystem)this.dicomConnection).IsDirty();
			}
			throw new IOException("Repository does not support file system interface.");
		}

		/// <summary>
		/// Determines whether the specified file exists.
		/// </summary>
		/// <param name="path">
		/// The file path.
		/// </param>
		/// <returns>
		/// True if exists.
		/// </returns>
		public virtual bool FileExists(string path)
		{
			IFileSystem fileSystem = this.dicomConnection as IFileSystem;
			if (fileSystem != null)
			{
				return fileSystem.FileExists(path);
			}
			throw new IOException("Repository does not support file system interface.");
		}

		/// <summary>
		/// ProgressReporter to set.
		/// </summary>
		public virtual Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer.IProgressListener ProgressListener
		{
			set
			{
				// The listener is dropped silently on connections without progress support.
				if (this.dicomConnection is ISetProgressListener)
					((ISetProgressListener)this.dicomConnection).ProgressListener = value;
			}
		}

		/// <summary>
		/// Gets or sets the repository information.
		/// </summary>
		/// <value>
		/// Persistent or stream-based data object.
		/// </value>
		public virtual IDataObject RepositoryInfo
		{
			get
			{
				// Null means the connection does not provide repository information, and a value
				// set on such a connection is discarded.
				IRepositoryInfo repositoryInfo = this.dicomConnection as IRepositoryInfo;
				if (repositoryInfo != null)
				{
					return repositoryInfo.RepositoryInfo;
				}
				return null;
			}
			set
			{
				IRepositoryInfo repositoryInfo = this.dicomConnection as IRepositoryInfo;
				if (repositoryInfo != null)
				{
					repositoryInfo.RepositoryInfo = value;
				}
			}
		}

		/// <summary>
		/// Inits the read write controller.
		/// </summary>
		protected void InitReadWriteController()
		{
			if (this.readWriteController == null)
			{
				// The controller is fetched once and then cached until close. The throttle check
				// below therefore also runs only once per connection.
				this.readWriteController = this.dicomAdministration.ReadWriteController;

				//apply throttling
				if (this.throttleRate != -1)
				{
					lock (this.lockObjForThrottling)
					{
						if (this.throttleRate != -1)
						{
							IThrottleConnection throttledReadWriteController = this.readWriteController as IThrottleConnection;
							if (throttledReadWriteController != null)
								throttledReadWriteController.Throttle(throttleType, throttleRate);
						}
					}
				}
			}
		}

		/// <summary>
		/// Inits the dicom dir generate controller.
		/// </summary>
		private void InitDicomDirGenerateController()
		{
			if (this.dicomDirGenerateController == null)
			{
				// DICOMDIR generation is refused for any connection that is not a
				// DICOMFileConnection. The controller is built once and keeps the configuration
				// and dictionary current at that time.
				if (!(this.dicomConnection is DICOMFileConnection))
				{
					throw new FailException("Generation of 'dicomdir' only supported with DICOMFileConnection.");
				}
				this.dicomDirGenerateController = new DICOMDirGenerateController();
				((DICOMDirGenerateController)this.dicomDirGenerateController).Init(this.readAllowed, this.writeAllowed, this.dataRepository, this.dicomAdministration);
				((IConfiguration)this.dicomDirGenerateController).ConfigurationData = this.configurationData;
				// The connection and dictionary are given to the generator after its Init and
				// configuration. Later changes to Dictionary do not reach an existing generator.
				this.dicomDirGenerateController.Connection = this.dicomConnection;
				this.dicomDirGenerateController.Dictionary = this.dataDictionary;
			}
		}

		/// <summary>
		/// Rewrites the dicom dir if not up to date.
		/// </summary>
		private void RewriteDicomDirIfNotUpToDate()
		{
			this.InitReadWriteController();
			string useStaticDicomDir = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(this.configurationData, 0x3001143Bu);
			// String.Compare treats a missing value as different from "TRUE", so the rewrite goes
			// ahead unless the configuration explicitly says "TRUE" in any letter case.
			if (String.Compare(useStaticDicomDir, "TRUE", true) != 0)
			{
				if (!((DICOMMediaReadWriteController)this.readWriteController).DicomDirFileIsUpToDate())
				{
					if (LogEvent.dicomDetails.isOn)
						Log.LogInfo(LogEvent.dicomDetails, "Going to rewrite the dicomdir file.");
					((DICOMMediaReadWriteController)this.readWriteController).WriteDicomDir();

					if (this.dicomAdministration != null)
					{
						dicomAdministration.FireRepositoryUpdatedEvent();
					}
				}
			}
		}

		/// <summary>
		/// Provides the repository updated event accessor function.
		/// </summary>
		public event RepositoryUpdatedEventHandler RepositoryUpdated
		{
			add
			{
				// The handler is attached to the administration, which can be shared. It stays
				// attached after this connection closes unless it is removed first. With no
				// administration, adding does nothing.
				IRepositoryUpdatedEvent repositoryUpdatedEvent = this.dicomAdministration as IRepositoryUpdatedEvent;
				if (repositoryUpdatedEvent != null)
				{
					repositoryUpdatedEvent.RepositoryUpdated += value;
				}
			}
			remove
			{
				IRepositoryUpdatedEvent repositoryUpdatedEvent = this.dicomAdministration as IRepositoryUpdatedEvent;
				if (repositoryUpdatedEvent != null)
				{
					repositoryUpdatedEvent.RepositoryUpdated -= value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the session ID
		/// </summary>
		public virtual String SessionID
		{
			get
			{
				return this.sessionStoreID;
			}
			set
			{
				this.sessionStoreID = value;
			}
		}

		/// <summary>
		/// Sets the throttle.
		/// </summary>
		/// <param name="theThrottleType"> Type of the throttle applicable; can be read/write/both.</param>
		/// <param name="theThrottleRateInKbps">The throttle rate in Kbps.</param>
		public void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
		{
			// The rate and type are stored under the lock so that a controller obtained later by
			// InitReadWriteController picks up this setting.
			lock (this.lockObjForThrottling)
			{
				throttleRate = theThrottleRateInKbps;
				throttleType = theThrottleType;
			}
			// If the controller already exists, the throttle is applied to it directly as well. A
			// rate of -1 is the "not throttled" marker, so passing -1 here leaves later
			// controllers unthrottled.
			IThrottleConnection throttledReadWriteController = this.readWriteController as IThrottleConnection;
			if (throttledReadWriteController != null)
				throttledReadWriteController.Throttle(theThrottleType, theThrottleRateInKbps);
		}

		/// <summary>
		/// Unthrottles this instance.
		/// </summary>
		public void Unthrottle()
		{
			// This restores the default state: rate -1 (none) and type WRITE. It matches the field
			// initializers, so a later InitReadWriteController applies nothing.
			lock (this.lockObjForThrottling)
			{
				throttleRate = -1;
				throttleType = ThrottleType.WRITE;
			}
			IThrottleConnection throttledReadWriteController = this.readWriteController as IThrottleConnection;
			if (throttledReadWriteController != null)
				throttledReadWriteController.Unthrottle();
		}

		/// <summary>
		/// Get/Set object associated with a given tag.
		/// </summary>
		/// <param name="tag">
		/// The tag of the object to be get/set.
		/// </param>
		/// <returns>
		/// The object.
		/// </returns>
		public virtual object this[uint tag]
		{
			get
			{
				// Context values live on the underlying connection. Without context support, reads
				// give null, 0 or false, and writes are ignored.
				IContextAccess contextAccess = this.dicomConnection as IContextAccess;
				if (contextAccess != null)
				{
					return contextAccess.get_ContextObject(tag);
				}
				return null;
			}
			set
			{
				IContextAccess contextAccess = this.dicomConnection as IContextAccess;
				if (contextAccess != null)
				{
					contextAccess.set_ContextObject(tag, value);
				}
			}
		}

		/// <summary>
		/// Removes an item by its tag.
		/// </summary>
		/// <param name="tag">
		/// The tag of the object to be removed.
		/// </param>
		public virtual void Remove(uint tag)
		{
			IContextAccess contextAccess = this.dicomConnection as IContextAccess;
			if (contextAccess != null)
			{
				contextAccess.Remove(tag);
			}
		}

		/// <summary>
		/// Clears the collection.
		/// </summary>
		public virtual void Clear()
		{
			IContextAccess contextAccess = this.dicomConnection as IContextAccess;
			if (contextAccess != null)
			{
				contextAccess.Clear();
			}
		}

		/// <summary>
		/// Gets number of contents stored in the collection.
		/// </summary>
		/// <value>
		/// The number of contents in the collection.
		/// </value>
		public virtual int Count
		{
			get
			{
				IContextAccess contextAccess = this.dicomConnection as IContextAccess;
				if (contextAccess != null)
				{
					return contextAccess.Count;
				}
				return 0;
			}
		}

		/// <summary>
		/// Gets the tags.
		/// </summary>
		/// <value>
		/// The tags.
		/// </value>
		public virtual uint[] Tags
		{
			get
			{
				IContextAccess contextAccess = this.dicomConnection as IContextAccess;
				if (contextAccess != null)
				{
					return contextAccess.Tags;
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the stored objects.
		/// </summary>
		/// <value>
		/// The objects.
		/// </value>
		public virtual object[] Objects
		{
			get
			{
				IContextAccess contextAccess = this.dicomConnection as IContextAccess;
				if (contextAccess != null)
				{
					return contextAccess.Objects;
				}
				return null;
			}
		}

		/// <summary>
		/// Determines whether the collection contains a mapping for the specified tag.
		/// </summary>
		/// <param name="tag">
		/// The tag.
		/// </param>
		/// <returns>
		/// true if tag is found; otherwise, false.
		/// </returns>
		public virtual bool ContainsTag(uint tag)
		{
			IContextAccess contextAccess = this.dicomConnection as IContextAccess;
			if (contextAccess != null)
			{
				return contextAccess.ContainsTag(tag);
			}
			return false;
		}

		/// <summary>
		/// Returns if the given value is available in the collection.
		/// </summary>
		/// <param name="theObject">
		/// The value searched.
		/// </param>
		/// <returns>
		/// true if value is found; otherwise, false.
		/// </returns>
		public virtual bool ContainsObject(object theObject)
		{
			IContextAccess contextAccess = this.dicomConnection as IContextAccess;
			if (contextAccess != null)
			{
				return contextAccess.ContainsObject(theObject);
			}
			return false;
		}

		/// <summary>
		/// Implements GetContextObject.
		/// </summary>
		/// <param name="tag">tag value</param>
		/// <returns>returns the tag value</returns>
		Object IContextAccess.get_ContextObject(uint tag)
		{
			// The explicit interface members forward to the indexer so that both access paths
			// behave the same way.
			return this[tag];
		}


		/// <summary>
		/// Implements SetContextObject.
		/// </summary>
		/// <param name="tag">tag value</param>
		/// <param name="value">new value</param>
		void IContextAccess.set_ContextObject(uint tag, Object value)
		{
			this[tag] = value;
		}
	}
}
