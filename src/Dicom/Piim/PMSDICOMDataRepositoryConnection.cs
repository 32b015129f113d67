/*
 * Wraps a lower-level (native) repository connection and presents it as a DICOM repository
 * connection. Init connects to the native repository, settles the access mode and configuration,
 * and from then on most members either forward to the native connection when it implements the
 * matching interface, or hand off to one of three controllers created on first use through the
 * broker. Object access, pulls and preloading go through the read/import controller, stores and
 * pushes through the write/export controller, and queries through the query controller. Each
 * controller is initialised with this connection, the dictionary, the native repository and
 * connection and the current configuration, and it receives whatever import or export context has
 * been recorded so far. Init must run before Root or any controller is used, and
 * CloseRepositoryConnection clears that state again.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	using System;
	using System.Collections;
	using System.Globalization;

	using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
	using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
	using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
	using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
	using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
	using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
	using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
	using Zentevik.EvvaVex.Private.Interfaces;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
	using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
	using Zentevik.EvvaVex.Private.Interfaces.Dicom;
	using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
	using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
	using Zentevik.EvvaVex.Private.Interfaces.Utilities;
	using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
	using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
	using Zentevik.EvvaVex.Public.Interfaces.Job;
	using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
	using MemoryFactory = Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
	using Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl;
	using Zentevik.EvvaVex.Public.Types;
	using Zentevik.EvvaVex.Public.Exceptions;
	using Zentevik.EvvaVex.Public.Utilities.Base.Native;
	using Zentevik.EvvaVex.Public.Services.Foundation;
	using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;

    /// <summary>
    /// Abstract Class for DICOM-PIIM access to the DORLELIO
    /// </summary>
    public abstract class PMSDICOMDataRepositoryConnection : MarshalByRefObject,
        IDataRepositoryConnection,
        IDataAccess,
        IDataObjectFactory,
        IDataAttributeFactory,
        IDataAttributeValueFactory,
        IVerifyUsability,
        IDataSourceConnection,
        IGetDataQueryExpressionFactory,
        IDataQueryItemsFactory,
        IDataQueryEvaluate,
        IAsynchronousDataQueryEvaluate,
        IDICOMPMSConnection,
        IGetDataDictionary,
        ISetDictionary,
        IConfiguration,
        ISetConnectionUsageContext,
        IDICOMDataRepositoryConnection,
        IViewMode,
        IGetVolumeLabel,
        IGetNativeRepositoryConnection,
        IBrokerContext,
        IPreLoad,
        IComponentConfig,
        IRepositoryInfo,
        ISessionID,
        IThrottleConnection,
        IContextAccess
    {
        /// <summary>
        /// Broker context name used by the factory helpers and CreateDataQuery until Init or the
        /// BrokerContext setter replaces it; contextBroker itself stays null until that setter
        /// runs.
        /// </summary>
        private string brokerContext = "DORLELIO_DICOM";
        private IDataDictionary dataDictionary;
        /// <summary>
        /// Configuration handed to every controller at creation. Init may replace the caller's
        /// object with the native connection's own configuration, so later reads of config tags use
        /// whichever object is current.
        /// </summary>
        private IDataObject configurationData;
        /// <summary>
        /// Kept so a write/export controller created later can be given the same in-parameters; see
        /// SetupWriteExportController.
        /// </summary>
        private IDataObject inParamsData;
        /// <summary>
        /// Repository passed to Init; it is handed on to every controller's Init and is not
        /// otherwise used here.
        /// </summary>
        private IDataRepository dorlelioRepository;
        /// <summary>
        /// Lower-level repository that Init connects to; protected so derived classes can reach it
        /// directly.
        /// </summary>
        protected IDataRepository nativeRepository;
        /// <summary>
        /// Connection opened by Init on the native repository; nearly every pass-through member
        /// tests it for an interface before forwarding, and it is null before Init and after close.
        /// </summary>
        protected IDataRepositoryConnection nativeConnection;
        /// <summary>
        /// Lazily built by the Root getter and reused until CloseRepositoryConnection clears it.
        /// </summary>
        private IHierarchicalDataObject root;
        /// <summary>
        /// Defaults to true, but Init overwrites it from the native connection type unless
        /// ModeFullAccess was set first.
        /// </summary>
        private bool modeFullAccess = true;
        /// <summary>
        /// Set only by the ModeFullAccess setter; when true, Init keeps the caller's choice instead
        /// of deriving a default from the native connection type.
        /// </summary>
        private bool explicitlySetModeFullAccess;
        /// <summary>
        /// Read once in Init from the configuration; when true it forces modeFullAccess off, keeps
        /// the full-access provider off Root and the query controller, and makes
        /// SetACPImportContext refuse.
        /// </summary>
        private bool limitedViewOnly;
        /// <summary>
        /// Broker that creates Root and the three controllers; null until BrokerContext is
        /// assigned, and null again after CloseRepositoryConnection.
        /// </summary>
        private IBroker contextBroker;
        /// <summary>
        /// Created on first need by SetupReadImportController; serves object access, pulls,
        /// preloading, and is the full-access provider for Root and the query controller.
        /// </summary>
        private IDICOMPMSController readImportController;
        /// <summary>
        /// Created on first need by SetupWriteExportController; serves stores, pushes, conversion
        /// and transfer progress.
        /// </summary>
        private IDICOMPMSController writeExportController;
        /// <summary>
        /// Created on first need by SetupQueryController; serves the synchronous and asynchronous
        /// query members.
        /// </summary>
        private IDICOMPMSController queryController;

        /// <summary>
        /// Import context from SetACPImportContext, replayed by AddControllerContext into each
        /// controller; AddControllerContext skips it while the connection field is null.
        /// </summary>
        private IDataRepository importContextTargetDataRepository;
        private IDataRepositoryConnection importCtxTrgtDataRepConn;
        private IDataObject importContextTargetConfigData;

        /// <summary>
        /// Export context from SetACPExportContext, replayed the same way; a null connection field
        /// means no export context is applied.
        /// </summary>
        private IDataRepository exportContextSourceDataRepository;
        private IDataRepositoryConnection exportCtxSrcDataRepConn;
        private IDataObject exportContextSourceConfigData;

        /// <summary>
        /// Holds the StringCache cleaner object from Init until a close method drops the reference;
        /// the value itself is never read here.
        /// </summary>
        private object stringCacheRef;
        /// <summary>
        /// Session ID pushed to the native repository and connection; protected so derived classes
        /// can set it before Init, and it survives CloseRepositoryConnection.
        /// </summary>
        protected string sessionStoreID;

        #region IDataRepositoryConnection Members

        /// <summary>
        /// Call before any other member: it stores its inputs, connects to the native repository,
        /// applies the session ID, and works out limitedViewOnly, modeFullAccess and the effective
        /// configuration, in that order.
        /// </summary>
        virtual public void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext, IDataObject config)
        {
            stringCacheRef = StringCache.StringCacheCleaner;

            dorlelioRepository = repository;
            dataDictionary = dictionary;
            nativeRepository = nativeLevel;
            configurationData = config;
            
            // Goes through the property so contextBroker is looked up from the new name; the
            // controllers and Root need that broker.
            BrokerContext = newBrokerContext;

            // The session ID goes to the native repository before ConnectToRepository, so the
            // connection is opened under it; a null ID is never pushed.
            if (nativeRepository is ISessionID)
            {
                if (sessionStoreID != null)
                    ((ISessionID)nativeRepository).SessionID = sessionStoreID;
            }
            nativeConnection = nativeRepository.ConnectToRepository();

            // The connection gets the same ID afterwards, in case it keeps its own copy.
            if (nativeConnection is ISessionID)
            {
                if (sessionStoreID != null)
                    ((ISessionID)nativeConnection).SessionID = sessionStoreID;
            }
            if (configurationData != null)
            {
                // Reads the view-only flag from the caller's configuration before it can be
                // swapped for the native one below; an absent value leaves limitedViewOnly false.
                string viewOnlyStringVal = DAIUtil.GetStringValue(configurationData, 805376046u);
                // Only a case-insensitive "true" turns the flag on; "TRUE" counts, "yes" or "1"
                // does not.
                limitedViewOnly = (viewOnlyStringVal != null && (String.Compare(viewOnlyStringVal, "true", true, CultureInfo.InvariantCulture) == 0));
            }

            // Skipped when ModeFullAccess was assigned before Init, so an explicit caller choice
            // wins over the type-based default.
            if (!explicitlySetModeFullAccess)
            {
                // if not read from a pmspacs.config in the nativeLevel (com1 or share) then set
                // default based on type of nativeLevel
                if (nativeConnection is IDICOMMedia)
                {
                    // Media connections implementing IDICOMMedia are the only type that defaults
                    // to full access; every other branch below sets false.
                    modeFullAccess = true;
                }
                else if (nativeConnection is IACRNEMAMedia)
                {
                    modeFullAccess = false;
                }
                else if (nativeConnection is IDICOMNetwork)
                {
                    modeFullAccess = false;
                }
                else
                {
                    modeFullAccess = false;
                }
            }

            // Runs after the default is chosen so that a view-only configuration switches full
            // access off even when the caller asked for it explicitly.
            if (limitedViewOnly)
            {
                modeFullAccess = false;
            }

            // When the native level is itself a DICOM repository connection, its configuration
            // replaces the one passed to Init, unless it returns null.
            if (nativeConnection is IDICOMDataRepositoryConnection)
            {
                // Cast to IConfiguration is used to fetch the native connection's configuration.
                IDataObject ifAlteredConfigData = ((IConfiguration)nativeConnection).ConfigurationData;
                if (ifAlteredConfigData != null)
                {
                    configurationData = ifAlteredConfigData;
                }
            }
        }

        /// <summary>
        /// New Broker Context to be used
        /// </summary>
        virtual public string BrokerContext
        {
            get
            {
                return brokerContext;
            }
            set
            {
                // A null value keeps the stored name, but the broker is still looked up with the
                // value given, so the name and contextBroker can disagree afterwards.
                if (value != null)
                {
                    brokerContext = value;
                }
                contextBroker = Broker.GetBroker(value);
            }
        }

        /// <summary>
        /// Built on first access and cached; the read controller is created first because the
        /// root's full-access provider is that controller.
        /// </summary>
        virtual public IHierarchicalDataObject Root
        {
            get
            {
                // Guards use before Init or after CloseRepositoryConnection, where the native
                // connection is null.
                if (nativeConnection == null)
                {
                    throw new FailException("native connection not set.");
                }
                if (root == null)
                {
                    // if asking for Root then import/Reading should be in effect
                    // even if only a source of export.
                    // must call since relies on GetDataAttribute to
                    // be called for query keys for SOP objects.
                    SetupReadImportController();

                    // The concrete root type comes from the broker alias "dorlelioRoot", then gets
                    // this connection and the native connection.
                    root = (IHierarchicalDataObject)contextBroker.CreateInstance("dorlelioRoot");

                    ((IRootDataObject)root).Init(this, nativeConnection);

                    // A view-only connection leaves the root without a full-access provider and
                    // without a mode setting, so the root keeps its own defaults.
                    if (!limitedViewOnly)
                    {
                        ((IRootDataObject)root).FullAccessProvider = (IDataAccess)readImportController;
                        ((IViewMode)root).ModeFullAccess = ModeFullAccess;
                    }

                    // Only roots that support split mixed series are configured; the flag is a
                    // case-insensitive "TRUE" match, and an absent value leaves the root's default
                    // untouched.
                    if (root is ISplitMixedSeries)
                    {
                        string splitMixedSeriesValue = DAIUtil.GetStringValue(configurationData, 805377131u);
                        if (splitMixedSeriesValue != null)
                        {
                            ((ISplitMixedSeries)root).SplitMixedSeries =
                                (String.Compare(splitMixedSeriesValue, "TRUE", true, CultureInfo.InvariantCulture) == 0);
                        }
                    }
                }
                return root;
            }
        }

        /// <summary>
        /// Closes the native connection, then drops all references so a second Init starts clean.
        /// sessionStoreID, inParamsData, limitedViewOnly and the mode flags are not reset, so they
        /// carry over into a later Init.
        /// </summary>
        virtual public void CloseRepositoryConnection()
        {
            // Releases the StringCache cleaner reference held since Init.
            stringCacheRef = null;

            // Skipped when Init never ran or the connection is already closed.
            if (nativeConnection != null)
            {
                nativeConnection.CloseRepositoryConnection();
            }
            dataDictionary = null;
            configurationData = null;
            dorlelioRepository = null;
            nativeRepository = null;
            nativeConnection = null;
            root = null;
            brokerContext = null;
            // With contextBroker null, SetupController returns null controllers until
            // BrokerContext is assigned again.
            contextBroker = null;
            readImportController = null;
            writeExportController = null;
            queryController = null;
            importContextTargetDataRepository = null;
            importCtxTrgtDataRepConn = null;
            importContextTargetConfigData = null;
            exportContextSourceDataRepository = null;
            exportCtxSrcDataRepConn = null;
            exportContextSourceConfigData = null;
        }

        #endregion

        #region IDataAccess Members

        /// <summary>
        /// Identifiers starting with "ROOT" resolve to the root object here; every other identifier
        /// goes to the read/import controller.
        /// </summary>
        virtual public IPersistentDataObject AccessObject(string roid)
        {
            IPersistentDataObject persistentDataObject = null;
            if (roid.StartsWith("ROOT"))
            {
                return (IPersistentDataObject)Root;
            }
            // Creates the controller if needed; SetupController returns null when there is no
            // broker.
            if (readImportController == null)
            {
                SetupReadImportController();
            }
            // Covers that case: with no controller the result stays null instead of throwing.
            if (readImportController != null)
            {
                persistentDataObject = readImportController.AccessObject(roid);
            }
            return persistentDataObject;
        }

        /// <summary>
        /// Unlike AccessObject, there is no "ROOT" shortcut and no null check on the controller, so
        /// every identifier in the list is resolved by the read/import controller.
        /// </summary>
        virtual public IList AccessObjects(IList roidCltn)
        {
            if (readImportController == null)
            {
                SetupReadImportController();
            }
            return readImportController.AccessObjects(roidCltn);
        }

        #endregion

        #region IDataObjectFactory Members

        /// <summary>
        /// Builds a fresh object of the same type through this connection's dictionary and broker,
        /// copies the caller's data into it, and stores the copy, so the caller's object is never
        /// handed to the write controller.
        /// </summary>
        virtual public void CreateObject(IDataObject dataObject,
            IPersistentDataObject parent,
            out IPersistentDataObject persistentDataObject)
        {
            IDataObject newObject = CreateDataObject(dataObject.Type);
            ((IPkgDataObject)newObject).CopyFrom(dataObject);

            StoreObject(newObject, parent, out persistentDataObject);
        }

        /// <summary>
        /// Copies each input object into a fresh object of the same type, in input order, then
        /// stores the whole list in one StoreObjects call; an empty list still reaches
        /// StoreObjects.
        /// </summary>
        virtual public void CreateObjects(IList dataObjectCltn,
            IPersistentDataObject parent,
            out IList objectCltn)
        {
            int count = dataObjectCltn.Count;
            ArrayList newDataObjectCltn = new ArrayList(count);
            for (int i = 0; i < count; i++)
            {
                IDataObject dataObject = (IDataObject)dataObjectCltn[i];
                IDataObject newObject = CreateDataObject(dataObject.Type);
                ((IPkgDataObject)newObject).CopyFrom(dataObject);

                newDataObjectCltn.Add(newObject);
            }
            StoreObjects(newDataObjectCltn, parent, out objectCltn);
        }

        /// <summary>
        /// The bulk cluster is not passed on; the object follows the same copy-and-store path as
        /// CreateObject.
        /// </summary>
        virtual public void CreateObjectWithBulk(IDataObject dataObject,
            IPersistentDataObject parent,
            IBulkDataCluster bulkDataCluster,
            out IPersistentDataObject persistentDataObject)
        {
            this.CreateObject(dataObject, parent, out persistentDataObject);
        }

        /// <summary>
        /// As with the single-object form, the bulk cluster is not used and the list follows
        /// CreateObjects.
        /// </summary>
        virtual public void CreateObjectsWithBulk(IList dataObjectCltn,
            IPersistentDataObject parent,
            IBulkDataCluster bulkDataCluster,
            out IList objectCltn)
        {
            this.CreateObjects(dataObjectCltn, parent, out objectCltn);
        }

        #endregion

        #region IDataAttributeFactory Members

        /// <summary>
        /// Delegates to the shared factory helper with this connection's dictionary and broker
        /// context, so objects match this connection's dictionary.
        /// </summary>
        virtual public IDataObject CreateDataObject(string type)
        {
            return DataItemsFactoryUtil.CreateDataObject(type, dataDictionary, brokerContext);
        }

        /// <summary>
        /// Same helper, with the attribute's tag, both representations and the owning object type.
        /// </summary>
        virtual public IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType)
        {
            return DataItemsFactoryUtil.CreateDataAttribute(tag, dorlelioRepresentation, dicomRepresentation, objectType, dataDictionary, brokerContext);
        }

        #endregion

        #region IDataAttributeValueFactory Members

        /// <summary>
        /// Builds an attribute value from the same dictionary and broker context as the objects
        /// above.
        /// </summary>
        virtual public IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType)
        {
            return DataItemsFactoryUtil.CreateDataAttributeValue(dorlelioRepresentation, tag, objectType, dataDictionary, brokerContext);
        }

        #endregion

        #region IDataObjectArchive Members

        /// <summary>
        /// All stores go through the write/export controller, which is created on the first store.
        /// </summary>
        virtual public void StoreObject(IDataObject dataObject,
            IPersistentDataObject parent,
            out IPersistentDataObject persistentDataObject)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.StoreObject(dataObject, parent, out persistentDataObject);
        }

        /// <summary>
        /// List form of StoreObject, passed to the controller in one call.
        /// </summary>
        virtual public void StoreObjects(IList dataObjectCltn,
            IPersistentDataObject parent,
            out IList objectCltn)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.StoreObjects(dataObjectCltn, parent, out objectCltn);
        }

        #endregion

        #region IDataSourceConnection Members

        /// <summary>
        /// Pulling reads from this connection as a source, so it goes through the read/import
        /// controller; the out parameters come straight from the controller.
        /// </summary>
        virtual public IDataObject PullObject(out int parentSequenceNumber, out int transferControl)
        {
            if (readImportController == null)
            {
                SetupReadImportController();
            }
            return readImportController.PullObject(out parentSequenceNumber, out transferControl);
        }

        /// <summary>
        /// List form of PullObject, with the same out parameters from the controller.
        /// </summary>
        virtual public IList PullObjects(out int parentSequenceNumber, out int transferControl)
        {
            if (readImportController == null)
            {
                SetupReadImportController();
            }
            return readImportController.PullObjects(out parentSequenceNumber, out transferControl);
        }

        /// <summary>
        /// Drops the string-cache reference in both branches.
        /// </summary>
        virtual public void CloseSourceConnection()
        {
            stringCacheRef = null;

            // A native connection with its own source side closes only that side, and this object
            // keeps its state.
            if (nativeConnection is IDataSourceConnection)
            {
                ((IDataSourceConnection)nativeConnection).CloseSourceConnection();
            }
            else
            {
                // Otherwise, including when Init never ran, the whole connection is closed and all
                // state is cleared.
                this.CloseRepositoryConnection();
            }
        }

        #endregion

        #region IDataSinkConnection Members

        /// <summary>
        /// Pushes go through the write/export controller, created on the first push.
        /// </summary>
        virtual public void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.PushObject(dataObject, parentSequenceNumber, transferControl);
        }

        /// <summary>
        /// Unlike CreateObjectWithBulk, this forwards the bulk cluster to the controller.
        /// </summary>
        virtual public void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber, int transferControl,
            IBulkDataCluster bulkDataCluster)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.PushObjectWithBulk(dataObject, parentSequenceNumber, transferControl, bulkDataCluster);
        }

        /// <summary>
        /// List form of PushObject.
        /// </summary>
        virtual public void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.PushObjects(dataObjects, parentSequenceNumber, transferControl);
        }

        /// <summary>
        /// List form of PushObjectWithBulk, bulk cluster included.
        /// </summary>
        virtual public void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl,
            IBulkDataCluster bulkDataCluster)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.PushObjectsWithBulk(dataObjects, parentSequenceNumber, transferControl, bulkDataCluster);
        }

        /// <summary>
        /// Mirror of CloseSourceConnection for the sink side: a native sink closes only its sink
        /// side, and anything else closes the whole connection.
        /// </summary>
        virtual public void CloseSinkConnection()
        {
            stringCacheRef = null;

            if (nativeConnection is IDataSinkConnection)
            {
                ((IDataSinkConnection)nativeConnection).CloseSinkConnection();
            }
            else
            {
                this.CloseRepositoryConnection();
            }
        }

        #endregion

        #region IDataQueryItemsFactory Members

        /// <summary>
        /// Looks the broker up again from the stored name instead of using contextBroker, so it
        /// follows brokerContext even if the two differ.
        /// </summary>
        virtual public IDataQuery CreateDataQuery()
        {
            return (IDataQuery)Broker.GetBroker(brokerContext).CreateInstance("IDataQuery");
        }

        /// <summary>
        /// Same broker lookup as CreateDataQuery, for the "IDataSortAttribute" alias.
        /// </summary>
        virtual public IDataSortAttribute CreateDataSortAttribute()
        {
            return (IDataSortAttribute)Broker.GetBroker(brokerContext).CreateInstance("IDataSortAttribute");
        }

        #endregion

        #region IDataQueryExpressionFactory Members

        /// <summary>
        /// The expression factory belongs to the query controller, which is created here if needed
        /// and cast to IGetDataQueryExpressionFactory.
        /// </summary>
        virtual public IDataQueryExpressionFactory DataQueryExpressionFactory
        {
            get
            {
                if (queryController == null)
                {
                    SetupQueryController();
                }
                return ((IGetDataQueryExpressionFactory)queryController).DataQueryExpressionFactory;
            }
        }

        #endregion

        #region IDataQueryEvaluate Members

        /// <summary>
        /// Times the synchronous evaluation and logs the elapsed milliseconds and the query text
        /// under the performance-timer event; the result list comes back unchanged.
        /// </summary>
        virtual public IList Evaluate(IDataQuery dataQuery)
        {
            if (queryController == null)
            {
                SetupQueryController();
            }

            // Timing covers only the controller call, not the controller setup above.
            var timer = new HighPerformanceTimer();
            timer.Start();
            IList rslt = queryController.Evaluate(dataQuery);
            timer.Stop();

            Log.LogDebug(LogEvent.dorlelioPerformanceTimer,
                         "PerfLog:: Time taken to evaluateQuery :" + dataQuery + " is " + timer.RunningMilli + " ms");
            return rslt;
        }

        /// <summary>
        /// Same timing and logging as Evaluate, with the search limited to the given domain by the
        /// controller.
        /// </summary>
        virtual public IList EvaluateRestrictedDomain(IDataQuery dataQuery, IList domain)
        {
            if (queryController == null)
            {
                SetupQueryController();
            }

            var timer = new HighPerformanceTimer();
            timer.Start();
            IList rslt = queryController.EvaluateRestrictedDomain(dataQuery, domain);
            timer.Stop();

            Log.LogDebug(LogEvent.dorlelioPerformanceTimer,
                         "PerfLog:: Time taken to evaluateQuery :" + dataQuery + " is " + timer.RunningMilli + " ms");
            return rslt;
        }

        #endregion

        #region IAsynchronousDataQueryEvaluate Members

        /// <summary>
        /// Starts an asynchronous evaluation on the query controller; results are collected later
        /// with GetTimedOutQueryResult.
        /// </summary>
        virtual public void StartEvaluate(IDataQuery dataQuery)
        {
            if (queryController == null)
            {
                SetupQueryController();
            }
            queryController.StartEvaluate(dataQuery);
        }

        virtual public void StartEvaluateRestrictedDomain(IDataQuery dataQuery, IList domain)
        {
            if (queryController == null)
            {
                SetupQueryController();
            }
            queryController.StartEvaluateRestrictedDomain(dataQuery, domain);
        }

        /// <summary>
        /// Creates the query controller if none exists yet, even though no evaluation can be
        /// running in that case.
        /// </summary>
        virtual public void StopEvaluate()
        {
            if (queryController == null)
            {
                SetupQueryController();
            }
            queryController.StopEvaluate();
        }

        /// <summary>
        /// Waits up to the given milliseconds on the controller; the out list holds only the
        /// results that arrived since the previous call.
        /// </summary>
        virtual public bool GetTimedOutQueryResult(int milliseconds, out IList resultsSincePreviousCall)
        {
            if (queryController == null)
            {
                SetupQueryController();
            }
            return queryController.GetTimedOutQueryResult(milliseconds, out resultsSincePreviousCall);
        }

        #endregion

        #region IGetDataDictionaryInformation Members

        /// <summary>
        /// The dictionary identity properties read straight from dataDictionary, which is null
        /// before Init and after close.
        /// </summary>
        public string DataDictionaryIdVersion
        {
            get
            {
                return dataDictionary.DataDictionaryIdVersion;
            }
        }

        public string DataDictionaryIdIssuer
        {
            get
            {
                return dataDictionary.DataDictionaryIdIssuer;
            }
        }

        public string DataDictionaryIdModality
        {
            get
            {
                return dataDictionary.DataDictionaryIdModality;
            }
        }

        #endregion

        #region ISetDictionary Members

        /// <summary>
        /// The setter replaces the dictionary used by the factory members, but controllers already
        /// created keep the one they were given at creation.
        /// </summary>
        virtual public IDataDictionary Dictionary
        {
            get
            {
                return dataDictionary;
            }
            set
            {
                dataDictionary = value;
            }
        }

        #endregion

        #region IVerifyUsability Members

        /// <summary>
        /// Reports the native connection's status when it supports the check.
        /// </summary>
        virtual public bool VerifyUsability(out UInt32 statusCode, out string statusText)
        {
            if (nativeConnection is IVerifyUsability)
            {
                return ((IVerifyUsability)nativeConnection).VerifyUsability(out statusCode, out statusText);
            }
            else
            {
                // Otherwise reports code 1 with a fixed text and returns false, without throwing.
                statusCode = 1;
                statusText = "IVerifyUsability not supported";
                return false;
            }
        }

        #endregion

        #region IConfiguration Members

        /// <summary>
        /// The setter affects controllers created afterwards; existing controllers keep the
        /// configuration they were initialised with.
        /// </summary>
        virtual public IDataObject ConfigurationData
        {
            get
            {
                return configurationData;
            }
            set
            {
                configurationData = value;
            }
        }

        #endregion

        #region IInParamsConfiguration Members

        /// <summary>
        /// The value is stored for a write controller created later, and is also forwarded to the
        /// native connection when it accepts in-parameters.
        /// </summary>
        virtual public IDataObject InParamsData
        {
            get
            {
                return inParamsData;
            }
            set
            {
                inParamsData = value;
                // A write controller that already exists is not updated by this setter.
                IInParamsConfiguration inParamsConfig = nativeConnection as IInParamsConfiguration;
                if (inParamsConfig != null)
                {
                    inParamsConfig.InParamsData = value;
                }
            }
        }

        #endregion

        #region IGetAcceptedAssociation Members

        /// <summary>
        /// Only network-style native connections supply an accepted association; for any other
        /// native connection NativeNotProvides throws a FailException rather than returning null.
        /// </summary>
        virtual public IDataObject AcceptedAssociation
        {
            get
            {
                if (nativeConnection is IGetAcceptedAssociation)
                {
                    return ((IGetAcceptedAssociation)nativeConnection).AcceptedAssociation;
                }
                NativeNotProvides("IGetAcceptedAssociation (not a DICOM-Network)");
                return null;
            }
        }

        /// <summary>
        /// Same rule as AcceptedAssociation: the SOP list comes from the native connection, or a
        /// FailException is thrown.
        /// </summary>
        virtual public IList AssociatedSOPs
        {
            get
            {
                if (nativeConnection is IGetAcceptedAssociation)
                {
                    return ((IGetAcceptedAssociation)nativeConnection).AssociatedSOPs;
                }
                NativeNotProvides("IGetAcceptedAssociation (not a DICOM-Network)");
                return null;
            }
        }

        #endregion

        #region IDICOMDataRepositoryConnection Members

        /// <summary>
        /// Use of a TCP/IP conversation possibly 
        /// regardless of Association Rejection
        /// </summary>
        /// <param name="abortReason">per DICOM Standard</param>
        public virtual void Abort(byte abortReason)
        {
            // Forwarded with the caller's reason; a native connection that is not a DICOM
            // connection gets a FailException instead.
            if (nativeConnection is IDICOMDataRepositoryConnection)
            {
                ((IDICOMDataRepositoryConnection)nativeConnection).Abort(abortReason);
                return;
            }
            NativeNotProvides("IDICOMDataRepositoryConnection (not a DICOM Node)");
        }

        /// <summary>
        /// Use of a TCP/IP conversation possibly 
        /// regardless of Association Rejection -use 0 as reason
        /// </summary>
        public virtual void Abort()
        {
            // The parameterless form calls the native parameterless Abort, leaving the reason to
            // the native connection.
            if (nativeConnection is IDICOMDataRepositoryConnection)
            {
                ((IDICOMDataRepositoryConnection)nativeConnection).Abort();
                return;
            }
            NativeNotProvides("IDICOMDataRepositoryConnection (not a DICOM Node)");
        }

        /// <summary>
        /// Cancel sending/receiving currently active objects
        /// </summary>
        public void Cancel()
        {
            // Unlike the other members here this is not virtual, so derived classes cannot
            // override it.
            if (nativeConnection is IDICOMDataRepositoryConnection)
            {
                ((IDICOMDataRepositoryConnection)nativeConnection).Cancel();
                return;
            }
            NativeNotProvides("IDICOMDataRepositoryConnection (not a DICOM Node)");
        }

        /// <summary>
        /// The peer configuration comes from the native DICOM connection; any other native
        /// connection throws a FailException.
        /// </summary>
        virtual public IDataObject DICOMPeerConfigurationData
        {
            get
            {
                if (nativeConnection is IDICOMDataRepositoryConnection)
                {
                    return ((IDICOMDataRepositoryConnection)nativeConnection).DICOMPeerConfigurationData;
                }
                NativeNotProvides("IDICOMDataRepositoryConnection (not a DICOM Node)");
                return null;
            }
        }

        #endregion

        #region IConfigBulkDataFactory

        /// <summary>
        /// Pass-through to the native connection; when it does not support a bulk factory, the
        /// getter returns null and the setter does nothing.
        /// </summary>
        virtual public IBulkDataFactory BulkDataFactory
        {
            get
            {
                if (nativeConnection is IConfigBulkDataFactory)
                {
                    return ((IConfigBulkDataFactory)nativeConnection).BulkDataFactory;
                }
                return null;
            }
            set
            {
                if (nativeConnection is IConfigBulkDataFactory)
                {
                    ((IConfigBulkDataFactory)nativeConnection).BulkDataFactory = value;
                }
            }
        }

        #endregion IConfigBulkDataFactory

        #region ISetConnectionUsageContext Members

        /// <summary>
        /// Records where an import from this connection will write, pushes that context into each
        /// controller already created, then tells the native connection. Controllers created later
        /// get it through SetupController.
        /// </summary>
        virtual public void SetACPImportContext(
            IDataRepository targetDataRepository,
            IDataRepositoryConnection targetDatarepositoryConnection,
            IDataObject targetConfigData)
        {
            // A view-only repository may not serve as an import source, so the call logs a
            // user-recoverable error and throws before anything is stored.
            if (limitedViewOnly)
            {
                string result = "Cannot use a LimitedViewOnly DICOM repository as source repository of an import job";
                Log.LogUserRecoverableError(LogEvent.repositoryConnection, result);
                throw new FailException(result);
            }
            importContextTargetDataRepository = targetDataRepository;
            importCtxTrgtDataRepConn = targetDatarepositoryConnection;
            importContextTargetConfigData = targetConfigData;

            // Null controllers are skipped by AddControllerContext, since null fails its interface
            // test.
            AddControllerContext(readImportController, true, false);
            AddControllerContext(writeExportController, true, false);
            AddControllerContext(queryController, true, false);

            // The native connection gets the same target unchanged when it supports usage
            // contexts.
            if (nativeConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)nativeConnection).SetACPImportContext(targetDataRepository, targetDatarepositoryConnection, targetConfigData);
            }
        }

        /// <summary>
        /// Records the source that an export into this connection reads from, with the same replay
        /// into existing controllers and the native connection; unlike import, a view-only
        /// connection is allowed.
        /// </summary>
        virtual public void SetACPExportContext(
            IDataRepository sourceDataRepository,
            IDataRepositoryConnection sourceDatarepositoryConnection,
            IDataObject sourceConfigData)
        {
            exportContextSourceDataRepository = sourceDataRepository;
            exportCtxSrcDataRepConn = sourceDatarepositoryConnection;
            exportContextSourceConfigData = sourceConfigData;

            // Only the export context is applied here, so an import context set earlier is not
            // pushed a second time.
            AddControllerContext(readImportController, false, true);
            AddControllerContext(writeExportController, false, true);
            AddControllerContext(queryController, false, true);

            if (nativeConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)nativeConnection).SetACPExportContext(sourceDataRepository, sourceDatarepositoryConnection, sourceConfigData);
            }
        }

        /// <summary>
        /// Write-only flag, forwarded to the native connection when it supports usage contexts and
        /// ignored otherwise.
        /// </summary>
        virtual public bool TransferInProgress
        {
            set
            {
                ISetConnectionUsageContext usageContext = nativeConnection as ISetConnectionUsageContext;
                if (usageContext != null)
                {
                    usageContext.TransferInProgress = value;
                }
            }
        }

        #endregion

        #region IGetVolumeLabel Members

        /// <summary>
        /// Falls back to the literal "&lt;unknown&gt;" rather than null or an exception when the
        /// native connection has no label.
        /// </summary>
        virtual public string VolumeLabel
        {
            get
            {
                if (nativeConnection is IGetVolumeLabel)
                {
                    return ((IGetVolumeLabel)nativeConnection).VolumeLabel;
                }
                return "<unknown>";
            }
        }

        #endregion

        #region ISetProgressListener Members

        /// <summary>
        /// Every listener goes to the native connection when it accepts one; only transfer-progress
        /// trackers are also given to the write/export controller, which is created for that
        /// purpose if needed.
        /// </summary>
        virtual public IProgressListener ProgressListener
        {
            set
            {
                if (nativeConnection is ISetProgressListener)
                {
                    ((ISetProgressListener)nativeConnection).ProgressListener = value;
                }
                // The write controller is cast to ISetProgressListener to receive the tracker.
                if (value is ITransferProgressTracker)
                {
                    if (writeExportController == null)
                    {
                        SetupWriteExportController();
                    }
                    ((ISetProgressListener)writeExportController).ProgressListener = value;
                }
            }
        }

        #endregion

        #region IConverterController Members

        /// <summary>
        /// Conversion is a write-side setting, so it creates the write/export controller if needed.
        /// </summary>
        virtual public void ConversionRequired(bool isRequired)
        {
            if (writeExportController == null)
            {
                SetupWriteExportController();
            }
            writeExportController.ConversionRequired(isRequired);
        }

        #endregion

        #region IDICOMStreamOutput Members

        /// <summary>
        /// The native connection's byte count is what comes back; when the native level lacks
        /// stream output, NativeNotProvides throws, so the initial value is never returned through
        /// that branch.
        /// </summary>
        virtual public int WriteStream(IByteInputStream byteStream, IDataObject commandObject, string transferSyntaxUID, string connectionId)
        {
            int bytesWritten = 49152;

            if (nativeConnection is IDICOMStreamOutput)
            {
                bytesWritten = ((IDICOMStreamOutput)nativeConnection).WriteStream(byteStream, commandObject, transferSyntaxUID, connectionId);
            }
            else
            {
                NativeNotProvides("IDICOMStreamOutput interface");
            }

            return bytesWritten;
        }

        #endregion

        #region IGetNativeRepositoryConnection Members

        /// <summary>
        /// Gives callers the raw native connection that every pass-through member here forwards to.
        /// </summary>
        virtual public IDataRepositoryConnection NativeRepositoryConnection
        {
            get { return nativeConnection; }
        }

        #endregion IGetNativeRepositoryConnection Members

        #region IPreload members

        /// <summary>
        /// Preloads the specified preload point.
        /// </summary>
        /// <param name="preloadPoint">The preload point.</param>
        /// <param name="memoryFactory">The memory factory.</param>
        virtual public void Preload(IDataObject preloadPoint, MemoryFactory.IPrimitiveArrayFactory memoryFactory)
        {
            // Setup runs on every call but only creates the controller once; without IPreLoad
            // support on the controller the call does nothing.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).Preload(preloadPoint, memoryFactory);
            }
        }

        /// <summary>
        /// Preloads a single preload point (which however may contain all children)
        /// with a callback mechanism to notify completion.
        /// </summary>
        /// <param name="preloadPoint">The preload point.</param>
        /// <param name="memoryFactory">The memory factory.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackViaThreadPool">if set to <c>true</c> [callback via thread pool].</param>
        virtual public void Preload(IDataObject preloadPoint, MemoryFactory.IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool)
        {
            // When the controller lacks IPreLoad the callback is never invoked, so callers waiting
            // on it get no completion signal.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).Preload(preloadPoint, memoryFactory, callback, callbackViaThreadPool);
            }
        }

        /// <summary>
        /// Preload the list of preload points sequentially on the basis that those the first ones
        /// are today's followed by the last's historic comparisons.
        /// The gets are all synchronous - i.e. this call does not return until all are loaded.
        /// </summary>
        /// <param name="preloadPoints"></param>
        /// <param name="memoryFactory">Where to allocate image bytes.</param>
        virtual public void Preload(IList preloadPoints, MemoryFactory.IPrimitiveArrayFactory memoryFactory)
        {
            // List form; setup and the no-op rule match the single-point overloads.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).Preload(preloadPoints, memoryFactory);
            }
        }

        /// <summary>
        /// Preload the list of preload points sequentially on the basis that those the first ones
        /// are today's followed by the last's historic comparisons.
        /// This version does asynch gets di that it calls back a callback delegate for each 
        /// preload-point as it completes. The last call is to Terminated.
        /// </summary>
        /// <param name="preloadPoints"></param>
        /// <param name="memoryFactory">Where to allocate image bytes.</param>
        /// <param name="callback">for each preload point and/or for preloading doneness or failure</param>
        /// <param name="callbackViaThreadPool">call from threadpool (or this thread)?</param>
        virtual public void Preload(
            IList preloadPoints,
            MemoryFactory.IPrimitiveArrayFactory memoryFactory,
            PreloadCallBack callback, bool callbackViaThreadPool)
        {
            // Asynchronous list form; as above, no callbacks occur when the controller lacks
            // IPreLoad.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).Preload(preloadPoints, memoryFactory, callback, callbackViaThreadPool);
            }
        }

        /// <summary>
        /// Determines which strategy to use when preloading at the "root-level"
        /// </summary>
        /// <param name="strategy">The preload-strategy to use</param>
        virtual public void SetPreloadStrategy(int strategy)
        {
            // The strategy is stored by the controller only; without IPreLoad support the value is
            // dropped.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).SetPreloadStrategy(strategy);
            }
        }

        /// <summary>
        /// Returns true if this repository connection offers preload capability - i.e., is
        /// IPreload but if it is IPreload but does not CanPreload then this will return false.
        /// </summary>
        virtual public bool CanPreload
        {
            get
            {
                // Asking this question creates the read/import controller if it does not exist
                // yet.
                SetupReadImportController();
                return ((readImportController is IPreLoad) && ((IPreLoad)readImportController).CanPreload);
            }
        }

        /// <summary>
        /// Preload the objects' headers.  The Writer-PIIM uses this in a tight-loop context so this func must return quickly.
        /// When the Writer-PIIM intuits all objects are loaded/preloaded then it creates its zip file.
        /// </summary>
        /// <param name="preloadPoints">the objects to preload</param>
        virtual public void PreloadHeaders(IList preloadPoints)
        {
            // Forwarded without waiting on anything extra here, so the call's speed is that of the
            // controller.
            SetupReadImportController();
            if (readImportController is IPreLoad)
            {
                ((IPreLoad)readImportController).PreloadHeaders(preloadPoints);
            }
        }

        /// <summary>
        /// Returns true if this repository connection offers preload capability - i.e., is
        /// IPreload but if it is IPreload but does not CanPreload then this will return false.
        /// </summary>
        virtual public bool CanPreloadHeaders
        {
            get
            {
                // Like CanPreload, this creates the read/import controller as a side effect.
                SetupReadImportController();
                return ((readImportController is IPreLoad) && ((IPreLoad)readImportController).CanPreloadHeaders);
            }
        }

        #endregion IPreload

        #region IComponentConfig Members

        /// <summary>
        /// Name of this connection object
        /// </summary>
        virtual public string Name
        {
            get
            {
                // Uses the object's ToString, so the name is the runtime type name unless a
                // derived class overrides ToString.
                return this.ToString();
            }
        }

        /// <summary>
        /// Version of this component or 0 if not relevant to this component
        /// </summary>
        virtual public UInt64 Version
        {
            get
            {
                // Always 0 here.
                UInt64 v = 0;
                return v;
            }
        }

        /// <summary>
        /// Get Detail of this component
        /// </summary>
        /// <param name="details">    /// A container of individual IConfigDetails</param>
        /// <returns>IConfigDetails About this component</returns>
        virtual public IDataObject GetDetails(IDataObject details)
        {
            // The details argument is ignored; the result is the native connection's repository
            // info, or null when it has none.
            return this.RepositoryInfo;
        }

        #endregion IComponentConfig Members

        #region IRepositoryInfo Members

        /// <summary>
        /// Pass-through to the native connection: the getter returns null and the setter does
        /// nothing when the native side has no repository info.
        /// </summary>
        virtual public IDataObject RepositoryInfo
        {
            get
            {
                if (nativeConnection is IRepositoryInfo)
                    return ((IRepositoryInfo)nativeConnection).RepositoryInfo;
                return null;
            }
            set
            {
                if (nativeConnection is IRepositoryInfo)
                    ((IRepositoryInfo)nativeConnection).RepositoryInfo = value;
            }
        }

        #endregion IRepositoryInfo Members

        #region IViewMode Members

        /// <summary>
        /// Uses IDICOMMedia if session is IDICOMMedia or otherwise full view
        /// - use this to control what is returned by GetRoot() in case client only needs
        /// a select view.
        /// </summary>
        virtual public bool ModeFullAccess
        {
            get
            {
                return modeFullAccess;
            }
            // Marking the value as explicit stops a later Init from replacing it with the
            // type-based default, though a view-only configuration still forces false.
            set
            {
                // Root and the query controller copy the mode when they are built, so a change
                // made after that does not reach them.
                modeFullAccess = value;
                explicitlySetModeFullAccess = true;
            }
        }

        #endregion IViewMode Members

        #region Internally Used Routines

        /// <summary>
        /// Always throws a FailException naming the missing capability; callers that return null
        /// after it never reach that return.
        /// </summary>
        protected void NativeNotProvides(string what)
        {
            throw new FailException("Native Level does not provide " + what);
        }

        /// <summary>
        /// Applies the stored import and/or export context to one controller. A null controller, or
        /// one without usage-context support, is left alone, and each context is applied only once
        /// its connection has been recorded.
        /// </summary>
        protected void AddControllerContext(IDICOMPMSController controller, bool forImport, bool forExport)
        {
            if (controller is ISetConnectionUsageContext)
            {
                if (forImport && importCtxTrgtDataRepConn != null)
                {
                    ((ISetConnectionUsageContext)controller).SetACPImportContext(
                        importContextTargetDataRepository,
                        importCtxTrgtDataRepConn,
                        importContextTargetConfigData);
                }
                if (forExport && exportCtxSrcDataRepConn != null)
                {
                    ((ISetConnectionUsageContext)controller).SetACPExportContext(
                        exportContextSourceDataRepository,
                        exportCtxSrcDataRepConn,
                        exportContextSourceConfigData);
                }
            }
        }

        /// <summary>
        /// Creates and initialises one controller through the broker alias and gives it both stored
        /// contexts. It returns null when contextBroker is null, for example before Init or after
        /// close.
        /// </summary>
        protected IDICOMPMSController SetupController(string brokerAlias)
        {
            // The activation message is built only when the repository-connection log event is on.
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMDatarepositoryConnection: activating " + brokerAlias);
            }
            var timer = new HighPerformanceTimer();
            timer.Start();

            IDICOMPMSController ret = null;
            if (contextBroker != null)
            {
                ret = (IDICOMPMSController)contextBroker.CreateInstance(brokerAlias);
                // Each controller receives this object as its connection, together with the
                // current dictionary and configuration, so values changed later do not reach it.
                ret.Init(
                    dorlelioRepository,
                    this,
                    Dictionary,
                    nativeRepository,
                    nativeConnection,
                    configurationData);

                // Both contexts are offered, so a controller created after SetACPImportContext or
                // SetACPExportContext still starts with them.
                AddControllerContext(ret, true, true);
            }

            timer.Stop();
            // The setup time is logged even when no controller was created.
            Log.LogDebug(LogEvent.dorlelioPerformanceTimer,
                         "PerfLog:: Time taken to setup " + brokerAlias + " is " + timer.RunningMilli + " ms");
            return ret;
        }

        /// <summary>
        /// Creates the write/export controller once and hands it any in-parameters stored earlier
        /// by the InParamsData setter.
        /// </summary>
        private void SetupWriteExportController()
        {
            if (writeExportController == null)
            {
                writeExportController = SetupController("writeExportController");
                // The controller is cast to IInParamsConfiguration only when there are
                // in-parameters to give it.
                if (inParamsData != null)
                {
                    ((IInParamsConfiguration)writeExportController).InParamsData = inParamsData;
                }
            }
        }

        /// <summary>
        /// Idempotent: it creates the controller only when none exists and returns the cached one,
        /// which may be null when there is no broker. It is protected internal so callers outside
        /// this class can force creation.
        /// </summary>
        protected internal IDICOMPMSController SetupReadImportController()
        {
            if (readImportController == null)
            {
                readImportController = SetupController("readImportController");
            }
            return readImportController;
        }

        /// <summary>
        /// Creates the query controller once, sets its result filtering from configuration, and for
        /// media or network native connections links it to the read controller as full-access
        /// provider.
        /// </summary>
        private void SetupQueryController()
        {
            if (queryController == null)
            {
                queryController = SetupController("queryController");

                // The local name is reused, but the value read here is the filtering setting under
                // config tag 805376239u.
                string viewOnlyStringVal = DAIUtil.GetStringValue(configurationData, 805376239u);
                // An absent value keeps the default of true. A present value is true only if it
                // upper-cases to "TRUE": "true" gives true, "yes" gives false.
                bool allowNonMatchingResultReturn = true;
                if (viewOnlyStringVal != null)
                {
                    allowNonMatchingResultReturn = viewOnlyStringVal.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
                }
                // Controllers that do not implement IQueryController get no filtering setting.
                if (queryController is IQueryController)
                {
                    ((IQueryController)queryController).AllowQueryResultFiltering(allowNonMatchingResultReturn);
                }

                // View-only connections give the query controller no full-access provider or mode,
                // matching what Root does.
                if (!limitedViewOnly)
                {
                    // Only concrete media and network native connections get the link; the query
                    // controller is cast to PMSDICOMQueryController for it.
                    if (nativeConnection is DICOMMediaDataRepositoryConnection ||
                        nativeConnection is DICOMNetworkDataRepositoryConnection)
                    {
                        // must call since relies on GetDataAttribute to be called for query keys for SOP objects.
                        SetupReadImportController();
                        ((PMSDICOMQueryController)queryController).FullAccessProvider = (IDataAccess)readImportController;
                        ((PMSDICOMQueryController)queryController).ModeFullAccess = modeFullAccess;
                    }
                }
            }
        }

        #endregion

        #region ISessionID Members

        /// <summary>
        /// Set this before Init so the ID reaches both the native repository and the connection.
        /// Setting it later updates only the native connection.
        /// </summary>
        virtual public string SessionID
        {
            get
            {
                return sessionStoreID;
            }

            set
            {
                // The ID is stored even when null, but a null is never forwarded.
                sessionStoreID = value;

                if (nativeConnection is ISessionID)
                {
                    if (sessionStoreID != null)
                        ((ISessionID)nativeConnection).SessionID = sessionStoreID;
                }

            }
        }

        #endregion

        #region IThrottleConnection Members

        /// <summary>
        /// Throttle this connection
        /// </summary>
        /// <param name="theThrottleType">The throttle type</param>
        /// <param name="theThrottleRateInKbps">The throttle rate in kbps</param>
        virtual public void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
            // Silently does nothing when the native connection cannot be throttled.
            IThrottleConnection aThrottleConnection = nativeConnection as IThrottleConnection;
            if (aThrottleConnection != null)
            {
                aThrottleConnection.Throttle(theThrottleType, theThrottleRateInKbps);
            }
        }

        /// <summary>
        /// Unthrottle this connection
        /// </summary>
        virtual public void Unthrottle()
        {
            // Same silent no-op rule as Throttle.
            IThrottleConnection aThrottleConnection = nativeConnection as IThrottleConnection;
            if (aThrottleConnection != null)
            {
                aThrottleConnection.Unthrottle();
            }
        }

        #endregion

        #region IContextAccess Members

        /// <summary>
        /// Context values live only in the native connection: a get returns null when it has no
        /// context store, and a set is dropped.
        /// </summary>
        virtual public object this[uint tag]
        {
            get
            {
                IContextAccess caa = nativeConnection as IContextAccess;
                return (caa != null) ? caa[tag] : null;
            }
            set
            {
                IContextAccess caa = nativeConnection as IContextAccess;
                if (caa != null)
                {
                    caa[tag] = value;
                }
            }
        }

        /// <summary>
        /// The explicit interface indexer routes through the public virtual one, so an override in
        /// a derived class also applies when callers use the interface.
        /// </summary>
        object IContextAccess.this[uint tag]
        {
            get
            {
                return this[tag];
            }
            set
            {
                this[tag] = value;
            }
        }

        /// <summary>
        /// Accessor-method form of the interface indexer, going through the same virtual indexer.
        /// </summary>
        object IContextAccess.get_ContextObject(uint tag)
        {
            return this[tag];
        }

        /// <summary>
        /// Setter counterpart, through the virtual indexer as well.
        /// </summary>
        void IContextAccess.set_ContextObject(uint tag, object value)
        {
            this[tag] = value;
        }

        /// <summary>
        /// Remove the object/value at tag.
        /// </summary>
        /// <param name="tag"></param>
        virtual public void Remove(uint tag)
        {
            // No-op when the native connection has no context store.
            IContextAccess caa = nativeConnection as IContextAccess;
            if (caa != null)
            {
                caa.Remove(tag);
            }
        }

        /// <summary>
        /// Remove all tags.
        /// </summary>
        virtual public void Clear()
        {
            // Clears only the native connection's context store; this object keeps no context
            // values of its own.
            IContextAccess caa = nativeConnection as IContextAccess;
            if (caa != null)
            {
                caa.Clear();
            }
        }

        /// <summary>
        /// Returns the number of objects in the context.
        /// </summary>
        virtual public int Count
        {
            get
            {
                // Reports 0 when there is no native context store, which matches an empty store.
                IContextAccess caa = nativeConnection as IContextAccess;
                return (caa != null) ? caa.Count : 0;
            }
        }

        /// <summary>
        /// An array of all the tags present in the context.
        /// </summary>
        virtual public uint[] Tags
        {
            get
            {
                // Returns null, not an empty array, when there is no native context store.
                IContextAccess caa = nativeConnection as IContextAccess;
                return (caa != null) ? caa.Tags : null;
            }
        }

        /// <summary>
        /// An array of all the objects stored in the context.
        /// </summary>
        virtual public object[] Objects
        {
            get
            {
                // Returns null, not an empty array, when there is no native context store, as Tags
                // does.
                IContextAccess caa = nativeConnection as IContextAccess;
                return (caa != null) ? caa.Objects : null;
            }
        }

        /// <summary>
        /// Returns true if the context contains a particular tag.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        virtual public bool ContainsTag(uint tag)
        {
            // False both when the tag is absent and when there is no native context store.
            IContextAccess caa = nativeConnection as IContextAccess;
            return (caa != null) && caa.ContainsTag(tag);
        }

        /// <summary>
        /// Returns true if the context contains a particular object.
        /// </summary>
        /// <param name="theObject"></param>
        /// <returns></returns>
        virtual public bool ContainsObject(object theObject)
        {
            // False both when the object is absent and when there is no native context store.
            IContextAccess caa = nativeConnection as IContextAccess;
            return (caa != null) && caa.ContainsObject(theObject);
        }

        #endregion
    }
}
