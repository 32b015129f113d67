using System;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat;

namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    /// <summary>
    /// Every data source or data destination must have a data sink object.
    /// A data sink object manages the configuration data that identifies the location
    /// of a repository.  It is also responsible for creating connections to the repository.
    /// </summary>
    public class MultiFormatSink : MarshalByRefObject, IDataRepository, IDataSink, IGetDataDictionary, IDataObjectFactory, IDataAttributeFactory, IDataAttributeValueFactory, IBrokerContext, IDICOMHomeDir, IConfiguration, IGetVolumeLabel 
    {
        #region IDataSink Members

        /// <summary>
        /// Initializes the specified init data.
        /// </summary>
        /// <param name="initData">The init data.</param>
        /// <exception cref="FailException">when the sink has already been initialized with different data</exception>
        public virtual void Init(IDataObject initData) 
        {
            // Init may be repeated with the same object or when no configuration is set yet; a
            // different configuration after that throws.
            if (this.configurationData != null && configurationData != initData) 
            {
                // Don't re-initialize the identity.
                throw new FailException(className + " has already been initialized with a different identity.");
            }
            if (initData != null)
            {
                // First, find out if the context is supposed to change.
                string interpretedContext = ConfigUtil.DetermineNativeBrokerContext(initData);
                // The broker context changes only when the init data names one, and setting it
                // replaces the context broker used for later instances.
                if (interpretedContext != null)
                {
                    BrokerContext = interpretedContext;
                }
                // Second, obtain the home dir if available regardless of broker context.
                string home = ConfigUtil.GetConfigStringValue(initData, DICOM_HOME_DIR_TAG, false);
                // The home directory is read whatever the broker context is, and it is forwarded
                // to the access connection if one already exists.
                if(home != null)
                {
                    DICOMHomeDir = home;
                }
            }

            // Stored last, so an exception thrown above leaves the previous configuration in
            // place.
            this.configurationData = initData; 
        }

        /// <summary>
        /// Connects to repository.
        /// </summary>
        /// <returns></returns>
        public virtual IDataRepositoryConnection ConnectToRepository() 
        {
            if (LogEvent.repository.isOn) 
            {
                Log.LogInfo(LogEvent.repository, "connectToRepository()");
            }
            // The dictionary and access connection are created lazily once and shared by every
            // connection this sink opens.
            if (dataDictionaryFactory == null) 
            {
                SetupDataDictionary();
            }
            if (accessConnection == null) 
            {
                SetupAccessConnection();
            }
            // Created through the current context broker, so a broker context change before this
            // call affects which connection type is built.
            IDataRepositoryConnection repositoryConnection = (IDataRepositoryConnection) contextBroker.CreateInstance("IDataRepositoryConnection");
            ((IMultiFormatConnection)repositoryConnection).Init(this, dataDictionaryFactory, accessConnection, brokerContext, configurationData);
            LogConnectedTo();
            return repositoryConnection;
        }

        /// <summary>
        /// Connects to sink.
        /// </summary>
        /// <returns></returns>
        public virtual IDataSinkConnection ConnectToSink() 
        {
            if (LogEvent.repository.isOn) 
            {
                Log.LogInfo(LogEvent.repository, "connectToSink()");
            }
            // Get the DD
            if (dataDictionaryFactory == null) 
            {
                SetupDataDictionary();
            }
            // Setup the connection
            if (accessConnection == null) 
            {
                SetupAccessConnection();
            }
            // Cast to the multi-format connection type; a broker returning another type makes this
            // cast throw.
            IDataSinkConnection sinkConnection = (IDataSinkConnection) contextBroker.CreateInstance("IDataSinkConnection");
            ((IMultiFormatConnection)sinkConnection).Init(this, dataDictionaryFactory, accessConnection, brokerContext, configurationData);
            LogConnectedTo();
            return sinkConnection;
        }
        #endregion

        #region IGetDataDictionary Members

        /// <summary>
        /// Gets the data dictionary ID version.
        /// </summary>
        /// <value>
        /// The data dictionary ID version.
        /// </value>
        public virtual string DataDictionaryIdVersion
        {
            // These identity getters set up the dictionary on demand through Dictionary.
            get { return Dictionary.DataDictionaryIdVersion; }
        }

        /// <summary>
        /// Gets the data dictionary ID issuer.
        /// </summary>
        /// <value>
        /// The data dictionary ID issuer.
        /// </value>
        public virtual string DataDictionaryIdIssuer
        {
            get { return Dictionary.DataDictionaryIdIssuer; }
        }

        /// <summary>
        /// Gets the data dictionary id modality.
        /// </summary>
        /// <value>
        /// The data dictionary id modality.
        /// </value>
        public virtual string DataDictionaryIdModality
        {
            get { return Dictionary.DataDictionaryIdModality; }
        }

        /// <summary>
        /// Gets the dictionary.
        /// </summary>
        /// <value>
        /// The dictionary.
        /// </value>
        /// <returns>the data dictionary for this instance</returns> 
        public virtual IDataDictionary Dictionary            
        {
            get 
            {
                if (dataDictionary == null) 
                {
                    SetupDataDictionary();
                }

                return dataDictionary;
            }
        }
        #endregion

        #region IDataObjectFactory Members

        /// <summary>
        /// Creates the data object.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public virtual IDataObject CreateDataObject(string type) 
        {
            if (this.dataDictionary == null) 
            {
                SetupDataDictionary();
            }
            return DataItemsFactoryUtil.CreateDataObject(type, dataDictionary, brokerContext);
        }
        #endregion

        #region IDataAttributeFactory Members

        /// <summary>
        /// Creates the data attribute.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <param name="dorlelioRepresentation">The DORLELIO representation.</param>
        /// <param name="dicomRepresentation">The dicom representation.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <returns></returns>
        public virtual IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType) 
        {
            if (this.dataDictionary == null) 
            {
                SetupDataDictionary();
            }
            return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.CreateDataAttribute(tag, dorlelioRepresentation, dicomRepresentation, objectType, dataDictionary, brokerContext);
        }
        #endregion

        #region IDataAttributeValueFactory Members

        /// <summary>
        /// Creates the data attribute value.
        /// </summary>
        /// <param name="dorlelioRepresentation">The DORLELIO representation.</param>
        /// <param name="tag">The tag.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <returns></returns>
        public virtual IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType) 
        {
            if (this.dataDictionary == null) 
            {
                SetupDataDictionary();
            }
            return Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil.CreateDataAttributeValue(dorlelioRepresentation, tag, objectType, dataDictionary, brokerContext);
        }
        #endregion

        #region IBrokerContext

        /// <summary>
        /// Accesses the broker context.
        /// </summary>
        /// <value>the broker context</value>
        public virtual string BrokerContext 
        {
            set 
            {
                brokerContext = value;
                // Reset my contextBroker
                contextBroker = Broker.GetBroker(brokerContext);
                // Forwarded so an existing access connection follows the sink's broker context;
                // connections created later get it in SetupAccessConnection.
                if (accessConnection != null && accessConnection is IBrokerContext) 
                {
                    ((IBrokerContext)accessConnection).BrokerContext = brokerContext;
                }
            }
            get 
            {
                return brokerContext;
            }
        }

        /// <summary>
        /// Accesses the DICOM home dir.
        /// </summary>
        /// <value>the DICOM home dir</value>
        public virtual string DICOMHomeDir 
        {
            set 
            {
                this.homeDir = value;
                // Pass the call to where the real action is expected
                if (accessConnection != null && accessConnection is IDICOMHomeDir) 
                {
                    ((IDICOMHomeDir)accessConnection).DICOMHomeDir = value;
                }
            }
            // Reads come from the access connection when it supports home directories, so its
            // value wins over the one stored here.
            get 
            {
                // Pass the call to an appropriate place
                if (accessConnection != null && accessConnection is IDICOMHomeDir) 
                {
                    return ((IDICOMHomeDir) accessConnection).DICOMHomeDir;
                } 
                else 
                {
                    return this.homeDir;
                }
            }
        }

        /// <summary>
        /// Accesses the DICOM dir open context.
        /// </summary>
        /// <value>the DICOM dir open context</value>
        public virtual DICOMDirContext DICOMDirOpenContext
        {
            set 
            {
                // The current open DICOMDir is not needed here, so the value is ignored.
            }
        }
        #endregion

        #region IConfiguration Members

        /// <summary>
        /// Accesses the configuration data.
        /// </summary>
        /// <value>the configuration data</value>
        public virtual IDataObject  ConfigurationData 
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

        #region IGetVolumeLabel Members

        /// <summary>
        /// Accesses the volume label.
        /// </summary>
        /// <value>the volume label</value>
        public virtual string  VolumeLabel 
        {
            get 
            {
                if (accessConnection == null) 
                {
                    SetupAccessConnection();
                }
            // Set up on demand; a connection without volume label support yields the text
            // "<unknown>".
            if (accessConnection is IGetVolumeLabel) 
                {
                    return ((IGetVolumeLabel)accessConnection).VolumeLabel;
                }
                else 
                {
                    return "<unknown>";
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Logs the repository this sink is connected to.
        /// </summary>
        private void LogConnectedTo()
        {
            Log.LogInfo(LogEvent.repository, "Connected to " + ConfigUtil.RepositoryDescriptiveForLogging(configurationData, brokerContext));
        }

        /// <summary>
        /// Creates the data dictionary factory and obtains the data dictionary.
        /// </summary>
        private void SetupDataDictionary()
        {
            // A new factory is created each call, but an existing dictionary is kept, so a second
            // setup does not replace the dictionary already handed out.
            dataDictionaryFactory = (IGetDataDictionary) contextBroker.CreateInstance("IGetDataDictionary");
            string indexFile = null;
            if (configurationData != null)
            {
                indexFile = ConfigUtil.GetConfigStringValue(configurationData, DATA_DICTIONARY_INDEX_FILE_TAG, false);
            }
            // The index file setting applies only when the factory supports index file control;
            // otherwise it is ignored.
            if (indexFile != null && dataDictionaryFactory is IDataDictionaryFactoryCtl)
            {
                ((IDataDictionaryFactoryCtl)dataDictionaryFactory).UseDataDictionaryIndexFile(indexFile);
            }
            if (dataDictionary == null)
            {
                dataDictionary = dataDictionaryFactory.Dictionary;
            }
        }

        /// <summary>
        /// Creates and configures the access connection.
        /// </summary>
        private void SetupAccessConnection()
        {
            // Configuration is assigned before broker context and home directory so the connection
            // has its configuration when those are applied.
            accessConnection = (IDICOMConnection) contextBroker.CreateInstance("IDICOMConnection");
            ((IConfiguration)accessConnection).ConfigurationData = configurationData;
            if (accessConnection is IBrokerContext)
            {
                ((IBrokerContext)accessConnection).BrokerContext = brokerContext;
            }
            // A null home directory is not pushed, leaving the connection's own default.
            if (accessConnection is IDICOMHomeDir && homeDir != null)
            {
                ((IDICOMHomeDir)accessConnection).DICOMHomeDir = homeDir;
            }
        }
        #endregion

        #region Inherited Class fields

        private String  homeDir;
        private String  className = "MultiFormatSink";
        #endregion

        #region Class fields

        private const uint DICOM_HOME_DIR_TAG = 805376036u;
        private const uint DATA_DICTIONARY_INDEX_FILE_TAG = 805392388u;

        private IGetDataDictionary dataDictionaryFactory;
        private IDataDictionary dataDictionary;
        private IDataObject configurationData;
        private IDICOMConnection accessConnection;
        private IBroker contextBroker;
        private string brokerContext = "MULTIFORMAT";
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiFormatSink"/> class.
        /// </summary>
        public MultiFormatSink() 
        {
            if (LogEvent.repository.isOn) 
            {
                Log.LogInfo(LogEvent.repository, className + "()");
            }
            // Runs the setter with the default context so the context broker exists before any
            // connect or factory call uses it.
            BrokerContext = brokerContext;
        }
        #endregion

    }
}
