namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
    using System;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
    using Zentevik.EvvaVex.Public.Interfaces.Services.ComponentControl;

    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Base.Utilities.Repository;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;

    /// <summary>
    /// Abstract base class for DICOM DORLELIO repository classes.
    /// </summary>
    /// <remarks><para>
    /// The repository delegates to a native level repository that is created in the
    /// native broker context derived from the DORLELIO broker context.
    /// </para></remarks>
    public abstract class PMSDICOMDataRepository : MarshalByRefObject
                                                 , IDataRepository
                                                 , IDataSource
                                                 , IGetDataDictionary
                                                 , ISetUsageContext
                                                 , ISetDictionary
                                                 , IVerifyUsability
                                                 , IBrokerContext
                                                 , IConfiguration
                                                 , IGetVolumeLabel
                                                 , IGetDICOMRepository
                                                 , IComponentConfig
                                                 , IRepositoryInfo
                                                 , ICheapAccess
                                                 , IContextAccess
                                                 , ISessionID {

        /// <summary>
        /// Instance's class name.
        /// </summary>
        private string className;

        /// <summary>
        /// Repository properties.
        /// </summary>
        private PropertyBundle properties = null;

        /// <summary>
        /// Factory used to create data dictionaries.
        /// </summary>
        protected internal IGetDataDictionary dataDictionaryFactory = null;

        /// <summary>
        /// Interface to the data dictionary.
        /// </summary>
        protected internal IDataDictionary dataDictionary = null;

        /// <summary>
        /// Target dictionary for export operations if this is an import operation.
        /// </summary>
        private IDataDictionary exportTargetDictionary = null;

        /// <summary>
        /// Repository config info.
        /// </summary>
        private IDataObject configurationData = null;

        /// <summary>
        /// Native level DICOM repository for connections.
        /// </summary>
        protected internal IDataRepository nativeRepository = null;

        /// <summary>
        /// Broker for context specific classes.
        /// </summary>
        private IBroker contextBroker = null;

        /// <summary>
        /// Broker context.
        /// </summary>
        private string brokerContext = "DORLELIO_DICOM";

        /// <summary>
        /// Context object bag.
        /// </summary>
        private UIntKeyArrayHashtable contextObjects = null;

        /// <summary>
        /// Flag for indicating whether or not the repository is good for full access by using cheap access.
        /// </summary>
        private bool fullAccessCheap = false;

        /// <summary>
        /// Flag for indicating whether or not the repository is good for full access.
        /// </summary>
        private bool fullAccessAllowed = false;

        /// <summary>
        /// Flag for indicating the fullAccessCheap has been determined.
        /// </summary>
        private bool fullAccessCheapDetermined = false;

        /// <summary>
        /// Flag for indicating the fullAccessAllowed has been determined.
        /// </summary>
        private bool fullAccessAllowedDetermined = false;

        /// <summary>
        /// Session ID.
        /// </summary>
        protected string sessionStoreID = null;

        /// <summary>
        /// Used to check if IDataSource (DataSourceConnection) is setup for Import operation.
        /// </summary>
        private IImportContext asImportContext = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PMSDICOMDataRepository() {
            // The name comes from ToString, which by default is the full type name of the derived
            // class, and serves as Name and as the prefix of log and error messages.
            className = ToString();
            if (LogEvent.repository.isOn) {
                Log.LogInfo(LogEvent.repository, className + "()");
            }

            // Used to check if IDataSource (DataSourceConnection) is setup for Import operation
            asImportContext = this as IImportContext;

            // Explicitly set the broker context in the constructor.
            BrokerContext = brokerContext;

            // Load Repository properties
            LoadProperties();

        }

        /// <summary>
        /// Loads the repository's property bundle.
        /// </summary>
        private void LoadProperties() {
            // Load properties (first, must find the Property Bundle for this class, then get it)
            const string propertyBundleName = "Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim.Properties.DICOMPMSLevelBundle";
            try {
                properties = PropertyBundle.GetBundle(propertyBundleName);
            }
            catch (InitializationException ex) {
                string message = "Failed to access propertyBundle '" + propertyBundleName + "'";
                Log.LogNonRecoverableError(LogEvent.repository, message);
                throw new FailException(message, ex, 4);
            }

            // On success the bundle is only stored here; it is not read anywhere else in this
            // class.
            return;
        }

        /// <summary>
        /// Initializes the repository with the passed configuration data.
        /// </summary>
        /// <param name="initData">Configuration data.</param>
        public virtual void Init(IDataObject initData) {

            // Init may be repeated only with the very same configuration object, compared by
            // reference; an equal but distinct object is rejected. This check runs before the null
            // check, so null after a real init reports the identity failure.
            if (configurationData != null && !ReferenceEquals(configurationData, initData)) {
                throw new FailException(className + " has already been initialized with a different identity.");
            }

            if (initData == null) {
                throw new FailException(className + " initialization with incomplete data.");
            }

            // Determine which broker context to use, from config data.
            // If not determinable, keep the old context
            string determinedBrokerContext = ConfigUtil.DetermineDORLELIOBrokerContext(initData);
            if (determinedBrokerContext != null) {
                BrokerContext = determinedBrokerContext;
            }

            // The configuration is stored only after the context switch has succeeded, so a
            // failing broker lookup leaves the instance uninitialized.
            configurationData = initData;
        }

        /// <summary>
        /// Connects to the repository and returns a connection object.
        /// </summary>
        /// <returns>The connection object.</returns>
        public virtual IDataRepositoryConnection ConnectToRepository() {
            if (LogEvent.repository.isOn) {
                Log.LogInfo(LogEvent.repository, "ConnectToRepository()");
            }

            // Do this partially lazily
            if (dataDictionary == null) {
                SetupDataDictionary();
            }
            if (nativeRepository == null) {
                SetupNativeLevelRepository();
            }

            // Create the DICOM Rep connection
            IDataRepositoryConnection connection = (IDataRepositoryConnection)contextBroker.CreateInstance("IDataRepositoryConnection");
            // The session ID is set before Init so the connection has it during initialization. It
            // is only forwarded when one has been assigned.
            if (connection is ISessionID && sessionStoreID != null) {
                ((ISessionID)connection).SessionID = sessionStoreID;
            }

            // Initialize the connection
            // The call is to IDICOMPMSConnection.Init(IDataRepository, ...)
            ((IDICOMPMSConnection)connection).Init(this, dataDictionary, nativeRepository, brokerContext, configurationData);
			
			// pass down context object
            if (contextObjects != null && contextObjects.Count > 0 && connection is IContextAccess) {
                foreach (uint tag in Tags) {
                    ((IContextAccess)connection).set_ContextObject(tag, this[tag]);
                }
            }

            // Log connection
            LogConnectedTo((IDICOMDataRepositoryConnection)connection);

            return connection;
        }

        /// <summary>
        /// Connects to the source and returns a connection object,
        /// which in this case is of type IDataSourceConnection.
        /// </summary>
        /// <returns>The connection object.</returns>
        public virtual IDataSourceConnection ConnectToSource() {
            if (LogEvent.repository.isOn) {
                Log.LogInfo(LogEvent.repository, "ConnectToSource()");
            }

            // Do this partially lazily
            if (dataDictionary == null) {
                SetupDataDictionary();
            }
            if (nativeRepository == null) {
                SetupNativeLevelRepository();
            }

            // Create DS connection
            IDataSourceConnection sourceConnection = (IDataSourceConnection)contextBroker.CreateInstance("IDataSourceConnection");

            // Initialize the connection
            // The call is to IDICOMPMSConnection.Init(IDataRepository, ...)
            ((IDICOMPMSConnection)sourceConnection).Init(this, dataDictionary, nativeRepository, brokerContext, configurationData);

            // Log connection
            LogConnectedTo((IDICOMDataRepositoryConnection)sourceConnection);

            return sourceConnection;
        }

        /// <summary>
        /// Connects to the sink and returns a connection object,
        /// which in this case is of type IDataSinkConnection.
        /// </summary>
        /// <returns>The connection object.</returns>
        public virtual IDataSinkConnection ConnectToSink() {
            if (LogEvent.repository.isOn) {
                Log.LogInfo(LogEvent.repository, "ConnectToSink()");
            }

            // Do this partially lazily
            if (dataDictionary == null) {
                SetupDataDictionary();
            }
            if (nativeRepository == null) {
                SetupNativeLevelRepository();
            }

            // Create the sink connection
            IDataSinkConnection sinkConnection = (IDataSinkConnection)contextBroker.CreateInstance("IDataSinkConnection");

            // Initialize the connection
            // The call is to IDICOMPMSConnection.Init(IDataRepository, ...)
            ((IDICOMPMSConnection)sinkConnection).Init(this, dataDictionary, nativeRepository, brokerContext, configurationData);

            // Log connection
            LogConnectedTo((IDICOMDataRepositoryConnection)sinkConnection);

            return sinkConnection;
        }

        /// <summary>
        /// Gets the dictionary id issuer.
        /// </summary>
        public string DataDictionaryIdIssuer {
            // These three properties go through Dictionary, so reading them may trigger lazy
            // dictionary setup.
            get {return Dictionary.DataDictionaryIdIssuer;}
        }
        
        /// <summary>
        /// Gets the dictionary modality.
        /// </summary>
        public string DataDictionaryIdModality {
            get {return Dictionary.DataDictionaryIdModality;}
        }
        
        /// <summary>
        /// Gets the dictionary version.
        /// </summary>
        public string DataDictionaryIdVersion {
            get {return Dictionary.DataDictionaryIdVersion;}
        }

        /// <summary>
        /// Gets the <c>IDataDictionary</c> interface on the dictionary in-use.
        /// Performs lazily initialization if necessary.
        /// </summary>
        public virtual IDataDictionary Dictionary {
            get {
                if (dataDictionary == null) {
                    SetupDataDictionary();
                }
                return dataDictionary;
            }
            set { dataDictionary = value; }
        }

        /// <summary>
        /// Sets an ACP level 3 to DCF level 2 import context which allows us to call Gets on the DataSources.
        /// </summary>
        /// <param name="targetDataDictionary">The export target dictionary for determining attribute membership in an IE</param>
        /// <param name="targetConfigData">The configuration data for the export target</param>
        public virtual void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData) {

            // Do this partially lazily
            if (dataDictionary == null) {
                SetupDataDictionary();
            }

            // The dictionary must implement IMultiDataDictionary, or this cast throws before any
            // state is changed.
            IMultiDataDictionary mdd = (IMultiDataDictionary)dataDictionary;

            // set the new secondary configData
            mdd.SecondaryConfigurationData = targetConfigData;

            // in addition, pass the target dictionary along as a secondary dictionary
            mdd.AddSecondaryDataDictionary(targetDataDictionary);

            // save the dictionary for the native level
            exportTargetDictionary = targetDataDictionary;

            // pass the target dictionary to the native repository if it supports the call
            if (nativeRepository != null && nativeRepository is ISetUsageContext) {
                ((ISetUsageContext)nativeRepository).SetACPImportContext(exportTargetDictionary, null);
            }

            // Mark the import context if this repository supports it
            if (asImportContext != null) {
                // Setting this flag makes FullAccessCheap return true from now on, whatever speed
                // the configuration gives.
                asImportContext.ImportContext = true;
            }

        }

        /// <summary>
        /// Gets the name of this object.
        /// </summary>
        public virtual string Name { get {return className;} }

        /// <summary>
        /// Gets the version of this object.
        /// </summary>
        /// <remarks><para>
        /// Repository versions are not in use, so 0 is always returned.
        /// </para></remarks>
        public virtual ulong Version { get { ulong version = 0; return version; } }

        /// <summary>
        /// Returns the repository info of the native repository.
        /// </summary>
        /// <returns>Object's details.</returns>
        public virtual IDataObject GetDetails(IDataObject details) {
            // The passed details object is ignored; the native repository info is returned
            // instead.
            return RepositoryInfo;
        }

        /// <summary>
        /// Gets/sets the native repository's info.
        /// </summary>
        public virtual IDataObject RepositoryInfo {
            get {
                bool madeNativeRep = false;

                // Do this partially lazily
                if (dataDictionary == null) {
                    SetupDataDictionary();
                }
                if (nativeRepository == null) {
                    SetupNativeLevelRepository();
                    madeNativeRep = true;
                }

                IRepositoryInfo dataSource = nativeRepository as IRepositoryInfo;
                IDataObject result = null;
                if (dataSource != null) {
                    result = dataSource.RepositoryInfo;
                }
                // A native repository created only to answer this query is dropped again, so a
                // later connect still builds a fresh one. One that already existed is kept.
                if (madeNativeRep) {
                    nativeRepository = null;
                }
                return result;
            }
            set {
                // Do this partially lazily
                if (dataDictionary == null) {
                    SetupDataDictionary();
                }
                if (nativeRepository == null) {
                    SetupNativeLevelRepository();
                }

                IRepositoryInfo dataSource = nativeRepository as IRepositoryInfo;
                if (dataSource != null) {
                    dataSource.RepositoryInfo = value;
                }
            }
        }

        /// <summary>
        /// Returns the validity of the source or sink.
        /// </summary>
        public virtual bool VerifyUsability(out uint statusCode, out string statusText) {
            try {
                // We need the native repository to figure out if we are usable
                // If we haven't already made one, go ahead and do that
                if (nativeRepository == null) {
                    SetupNativeLevelRepository();
                }

                // Device validity query to ask the repository
                return ((IVerifyUsability)nativeRepository).VerifyUsability(out statusCode, out statusText);
            }
            catch (Exception e) {
                // Any exception, including one from creating the native repository, is turned into
                // a false result with this fixed status code and the exception message. Callers
                // never see the exception itself.
                statusCode = 4294966297u;
                statusText = "Exception: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets/sets the broker context indicating contextual classes to be broker-created.
        /// </summary>
        /// <remarks><para>
        /// Setting the context also updates the broker context of the native repository, if one exists.
        /// </para></remarks>
        public virtual string BrokerContext {
            get {return brokerContext;}
            set {
                if (LogEvent.repositoryDetails.isOn) {
                    Log.LogInfo(LogEvent.repositoryDetails, "Setting broker context to " + value);
                }
                brokerContext = value;
                contextBroker = Broker.GetBroker(brokerContext);

                // With no native repository yet, only the DORLELIO context changes.
                // SetupNativeLevelRepository later derives the native context from it.
                if (nativeRepository != null && nativeRepository is IBrokerContext) {

                    // Get the native (DICOM) context to use based on the DORLELIO context
                    string nativeContext = NativeBrokerContext;
                    if (LogEvent.repositoryDetails.isOn) {
                        Log.LogInfo(LogEvent.repositoryDetails, "Native context set to " + nativeContext);
                    }
                    ((IBrokerContext)nativeRepository).BrokerContext = nativeContext;
                }
                else {
                    if (LogEvent.repositoryDetails.isOn) {
                        Log.LogInfo(LogEvent.repositoryDetails, "Native context remains " + NativeBrokerContext);
                    }
                }
            }
        }

        /// <summary>
        /// Gets/sets the configuration data.
        /// </summary>
        public virtual IDataObject ConfigurationData {
            get {
                return configurationData;
            }
            set {
                configurationData = value;
            }
        }

        /// <summary>
        /// Gets the volume label for this object's native repository.
        /// </summary>
        public virtual string VolumeLabel {
            get {

                // We need the native repository to figure out the volume label
                // If we haven't already made one, go ahead and do that
                if (nativeRepository == null) {
                    SetupNativeLevelRepository();
                }

                // Volume label ask the repository
                if (nativeRepository is IGetVolumeLabel) {
                    return ((IGetVolumeLabel)nativeRepository).VolumeLabel;
                }
                else { // Unknown if the repository doesn't implement the interface
                    return "<unknown>";
                }
            }
        }

        /// <summary>
        /// Returns the native data repository.
        /// </summary>
        public virtual IDataRepository NativeRepository {
            get { 
                if (nativeRepository == null) {
                    SetupNativeLevelRepository();
                }
                return nativeRepository;
            }
        }

        /// <summary>
        /// Utility helper method to log each new connection.
        /// </summary>
        /// <param name="connection"/>
        private void LogConnectedTo(IDICOMDataRepositoryConnection connection) {
            // This assumes the configuration holds the tag: a null repository type would throw on
            // Equals. Memory repositories are left out of the log.
            string repType = DAIUtil.GetStringValue(configurationData, 805376096u);
            // The comparison ignores case.
            if (repType.Equals("MemoryRepository", StringComparison.InvariantCultureIgnoreCase)) {
                // Don't log connections to the memory repository
                return;
            }

            var msg = new System.Text.StringBuilder("Connected to ");
            msg.Append(ConfigUtil.RepositoryDescriptiveForLogging(configurationData, brokerContext));
            // Only server-side contexts name the remote peer. A failure to read the peer
            // configuration is ignored so that logging never breaks a connection.
            if (brokerContext == "DORLELIO_DICOM_SCP") {
                try {
                    string remote = ConfigUtil.RepositoryDescriptiveForLogging(connection.DICOMPeerConfigurationData, brokerContext);
                    if (remote != null) {
                        msg.Append(" servicing DICOM peer ").Append(remote);
                    }
                }
                catch (Exception) {}
            }
            Log.LogInfo(LogEvent.repository, msg.ToString());
        }

        /// <summary>
        /// Sets up the data dictionary.
        /// </summary>
        protected virtual void SetupDataDictionary() {
            // A new factory is created on every call, from the DORLELIO broker context in effect at
            // that moment.
            dataDictionaryFactory = (IGetDataDictionary)Broker.GetBroker(BrokerContext).CreateInstance(typeof(IGetDataDictionary).Name);

            // Tell the data dictionary factory where to get the data dictionary metadata
            string dictionaryFileLocation = null;
            if (configurationData != null) {
                // The index file location is optional: with no configuration or no value, the
                // factory keeps its default metadata source.
                dictionaryFileLocation = ConfigUtil.GetConfigStringValue(configurationData, 805392388u, false);
            }

            if (dictionaryFileLocation != null && dataDictionaryFactory is IDataDictionaryFactoryCtl) {
                ((IDataDictionaryFactoryCtl)dataDictionaryFactory).UseDataDictionaryIndexFile(dictionaryFileLocation);
            }

            // The null check lets a dictionary assigned through the Dictionary setter win, while
            // still refreshing the factory. The primary configuration is only attached to a
            // dictionary the factory created.
            if (dataDictionary == null) {
                dataDictionary = dataDictionaryFactory.Dictionary;

                // Pass configData to DD, which it understands to be assumed primary
                ((IMultiDataDictionary)dataDictionary).PrimaryConfigurationData = configurationData;
            }
        }

        /// <summary>
        /// Sets up the native level repository in the 'nativeRepository' field.
        /// </summary>
        protected virtual void SetupNativeLevelRepository() {

            // Use the native context derived from the DORLELIO context.
            string nativeContext = NativeBrokerContext;

            // The native repository is created in the native broker context, not the DORLELIO one; with
            // the default "DORLELIO_DICOM" context this is "DICOM", so the DORLELIO level and the native
            // level resolve their classes from different brokers.
            nativeRepository = (IDataRepository)Broker.GetBroker(nativeContext).CreateInstance(typeof(IDataRepository).Name);

            // The session ID must be set before Init so the native repository sees it while
            // initializing.
            if (nativeRepository is ISessionID && sessionStoreID != null) {
                ((ISessionID)nativeRepository).SessionID = sessionStoreID;
            }

            // Pass context settings down to the native level configuration

            if (ContainsTag(805377198u) && this[805377198u] != null) {
                string externalsetting = this[805377198u].ToString();
                if (!String.IsNullOrEmpty(externalsetting)) {
                    // Pass it down to the native level as if from a .config file
                    DAIUtil.SetStringValue(configurationData, 805377198u, externalsetting);
                }
            }

            if (ContainsTag(805376036u) && this[805376036u] != null) {
                string externalsetting = this[805376036u].ToString();
                if (!String.IsNullOrEmpty(externalsetting)) {
                    // Pass it down to the native level as if from a .config file
                    DAIUtil.SetStringValue(configurationData, 805376036u, externalsetting);
                }
            }

            // Init must follow the configuration overrides above, and it must come before the
            // context object, broker context and import context are passed on.
            nativeRepository.Init(configurationData);

            // Pass the context object down if there is one
            if (ContainsTag(805376037u) && this[805376037u] != null) {
                var asContext = nativeRepository as IContextAccess;
                if (asContext != null) {
                    asContext.set_ContextObject(805376037u, this[805376037u]);
                }
            }

            // Tell the native repository which broker context to use
            if (nativeRepository is IBrokerContext) {
                ((IBrokerContext)nativeRepository).BrokerContext = nativeContext;
            }

            // Set up the Import context for the DataSource one level down
            if (nativeRepository is ISetUsageContext && exportTargetDictionary != null) {
                ((ISetUsageContext)nativeRepository).SetACPImportContext(exportTargetDictionary, null);
            }

            // Add this repository's dictionary as a secondary dictionary of the native dictionary
            if (configurationData.HasAttribute(805392388u) && nativeRepository is IGetDataDictionary) {

                IDataDictionary nativeDictionary = ((IGetDataDictionary)nativeRepository).Dictionary;

                if (nativeDictionary is IMultiDataDictionary) {
                    ((IMultiDataDictionary)nativeDictionary).AddSecondaryDataDictionary(dataDictionary);
                }
            }
        }

        /// <summary>
        /// Gets the broker context to use for the native repository.
        /// </summary>
        private string NativeBrokerContext {
            get {
                string nativeBrokerContext = "DICOM";
                // Only a leading "DORLELIO_" is stripped: "DORLELIO_DICOM_SCP" gives "DICOM_SCP". Any other
                // context, including one with "DORLELIO_" further in, falls back to "DICOM" and logs a
                // user-recoverable error on every read.
                if (brokerContext.IndexOf("DORLELIO_") == 0) {
                    nativeBrokerContext = brokerContext.Substring("DORLELIO_".Length);
                }
                else {
                    Log.LogUserRecoverableError(LogEvent.repository, "No leading DORLELIO_ in Broker Context " +
                                                brokerContext + " Native Broker Context set to " + nativeBrokerContext);
                }
                return nativeBrokerContext;
            }
        }

//// ISessionID

        public virtual string SessionID {
            get { return sessionStoreID; }
            set { sessionStoreID = value; }
        }

//// ICheapAccess

        /// <summary>
        /// Gets the fullAccessCheap property.
        /// </summary>
        /// <remarks>
        /// <para>
        /// In an import context, the import context flag is returned.
        /// Otherwise the value is determined once from the repository speed in the configuration.
        /// </para>
        /// </remarks>
        public virtual bool FullAccessCheap { 
            get {
                if (asImportContext != null && asImportContext.ImportContext) {
                    return true;
                }
                if (fullAccessCheapDetermined) {
                    return fullAccessCheap;
                }
                // The import flag takes priority and is never cached, so it reflects later
                // changes. A speed outside the four listed cases leaves the value false and
                // undetermined, so it is read again next time.
                RepositorySpeed repositoryDefinition = RepositoryUtil.GetRepositorySpeedFromConfig(configurationData);
                // FAST and UNKNOWN count as cheap; MEDIUM and SLOW do not. The result is cached,
                // so later configuration changes are ignored.
                switch (repositoryDefinition) {
                    case RepositorySpeed.FAST: {
                        fullAccessCheap = true;
                        fullAccessCheapDetermined = true;
                        break;
                    }
                    case RepositorySpeed.MEDIUM: {
                        fullAccessCheap = false;
                        fullAccessCheapDetermined = true;
                        break;
                    }
                    case RepositorySpeed.SLOW: {
                        fullAccessCheap = false;
                        fullAccessCheapDetermined = true;
                        break;
                    }
                    case RepositorySpeed.UNKNOWN: {
                        fullAccessCheap = true;
                        fullAccessCheapDetermined = true;
                        break;
                    }
                }
                return fullAccessCheap;
            }
        }

        /// <summary>
        /// Gets the fullAccessAllowed property.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The value is determined once from the repository speed in the configuration:
        /// false for a SLOW repository, true otherwise.
        /// </para>
        /// </remarks>
        public virtual bool FullAccessAllowed {
            get {
                if (fullAccessAllowedDetermined) {
                    return fullAccessAllowed;
                }
                // The result is cached on the first read, after which a change of configuration
                // makes no difference. Only SLOW forbids full access.
                RepositorySpeed repositoryDefinition = RepositoryUtil.GetRepositorySpeedFromConfig(configurationData);
                switch (repositoryDefinition) {
                    case RepositorySpeed.FAST: {
                        fullAccessAllowed = true; // Fast repositories support full_access
                        fullAccessAllowedDetermined = true;
                        break;
                    }
                    case RepositorySpeed.MEDIUM: {
                        fullAccessAllowed = true; // Medium repositories also support full_access
                        fullAccessAllowedDetermined = true;
                        break;
                    }
                    case RepositorySpeed.SLOW: {
                        // SLOW, no mass access
                        fullAccessAllowed = false;
                        fullAccessAllowedDetermined = true;
                        break;
                    }
                    case RepositorySpeed.UNKNOWN: {
                        fullAccessAllowed = true;
                        fullAccessAllowedDetermined = true;
                        break;
                    }
                }
                return fullAccessAllowed;
            }
        }

//// IContextAccess

        #region IContextAccess implementation

        /// <summary>
        /// Gets the context object associated with tag.
        /// </summary>
        public virtual object this[uint tag] {
            get {
                // We always return a null here if there are no context objects
                if (contextObjects == null) {
                    return null;
                }
                return contextObjects[tag];
            }
            set {
                if (contextObjects == null) {
                    // The table is created only on the first write, so every reader must treat a
                    // null table as empty.
                    contextObjects = new UIntKeyArrayHashtable(8);
                }
                contextObjects[tag] = value;
            }
        }

        /// <summary>
        /// Removes the object associated with the specified tag.
        /// </summary>
        public virtual void Remove(uint tag) {
            if (contextObjects != null) {
                object o = contextObjects[tag];
                contextObjects.Remove(tag);
            }
        }

        /// <summary>
        /// Clears all context values.
        /// </summary>
        public virtual void Clear() {
            if (contextObjects != null) {
                contextObjects.Clear();
            }
        }

        /// <summary>
        /// Gets the number of context objects.
        /// </summary>
        public virtual int Count { 
            get {
                if (contextObjects == null) {
                    return 0;
                }
                return contextObjects.Count;
            }
        }

        /// <summary>
        /// Gets all tags contained in the current context
        /// </summary>
        public virtual uint[] Tags {
            get {
                if (contextObjects == null || contextObjects.Count == 0) {
                    // This returns null rather than an empty array when there are no tags, so
                    // callers iterating over it must check Count first.
                    return null;
                }
                int size = contextObjects.Count;
                uint[] buf = new uint[size];
                contextObjects.GetKeys(buf);
                return buf;
            }
        }

        /// <summary>
        /// Gets all context objects
        /// </summary>
        public virtual object[] Objects {
            get {
                if (contextObjects == null || contextObjects.Count == 0) {
                    // As with Tags, an empty context yields null, not an empty array.
                    return null;
                }
                int size = contextObjects.Count;
                object[] buf = new object[size];
                contextObjects.CopyTo(buf, 0);
                return buf;
            }
        }

        /// <summary>
        /// Returns true if the specified tag is contained in the current context
        /// </summary>
        public virtual bool ContainsTag(uint tag) {
            if (contextObjects == null) {
                return false;
            }
            return contextObjects.ContainsKey(tag);
        }

        /// <summary>
        /// Returns true if the specified object is contained in the current context
        /// </summary>
        public virtual bool ContainsObject(object theObject) {
            if (contextObjects == null) {
                return false;
            }
            return contextObjects.ContainsValue(theObject);
        }

        /// <summary>
        /// The explicit interface members route through the indexer, so derived overrides of the
        /// indexer also apply to them.
        /// </summary>
        object IContextAccess.get_ContextObject(uint tag) {
            return this[tag];
        }

        void IContextAccess.set_ContextObject(uint tag, object value) {
            this[tag] = value;
        }

        #endregion IContextAccess implementation
    }
}
