// Purpose   : Implements general functionality for specialization from dicom dispatch
//             connections to application and network level specific dispatch connections

using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Connectivity;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Services;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;
using System;
using System.Collections;
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    /// <summary> 
    ///  Consolidation: Generic implementation of connections to Access level services
    /// </summary>
    public abstract class DICOMAccessLevelConnection : IDICOMConnection, IConfigBulkDataFactory,
        IConfiguration, IBrokerContext, ISetProgressListener, ISessionID, IThrottleConnection
    {
        protected IDataObject configurationData;
        protected int bulkDataChunkSize = 16384;
        protected bool decodeValuesOnTheFly;
        protected bool lazyBulkDataEnabled;
        protected bool preferRandomOverStream = true;
        protected string logDirectoryCmdRead;
        protected string logDirectoryCmdWrite;
        protected string logDirectoryDataRead;
        protected string logDirectoryDataWrite;
        protected string logUsingSubDirForRead;
        protected string logUsingSubDirForWrite;
        protected bool addCmdGroupLengthAttributes = true;
        protected bool addMetaGroupLengthAttributes = true;
        protected bool addDataGroupLengthAttributes = true;
        protected bool allowIllegalDICOM = SystemConstants.AllowIllegalDICOM;
        protected bool logIllegalDICOM = true;
        protected bool explicitGenerateBotOnCompress = false;
        protected bool generateBotOnCompress = false;
        protected IBulkDataFactory bulkDataFactory;
        protected IProgressListener progressListener;
        protected string brokerContext;
        protected String[] preferredCharacterSets = null;
        protected Hashtable replaceUnknownCharacterSets = null;
        private PropertyBundle properties;
        protected string writeSQExplicitLength = null;
        protected string sessionStoreID = null;

        /// <summary>
        /// To load properties specific to the subclasses.
        /// </summary>
        /// <param name="bundle">
        /// Property bundle name with the properties of subclass
        /// </param>
        protected abstract void ReadPropertiesSpecific(PropertyBundle bundle);

        // IDICOMConnection

        /// <summary>
        /// Gets/Sets bulk data chunk size
        /// </summary>
        public virtual int BulkDataChunkSize
        {
            get { return bulkDataChunkSize; }

            // Zero and negative values are ignored silently, so the chunk size always stays
            // positive when set through this property. The default is 16384.
            set { if (value > 0) { bulkDataChunkSize = value; } }
        }

        /// <summary>
        /// Gets/Sets for switching on/off on-the-fly conversion (i.e only
        /// if read into memory) of values to the native RAM types for
        /// this connection. The default is false. 
        /// </summary>
        public virtual bool DecodeValuesOnTheFly
        {
            get { return decodeValuesOnTheFly; }

            set { decodeValuesOnTheFly = value; }
        }

        /// <summary>
        /// Gets/Sets for switching on/off lazy bulk data supply by this connection.
        /// Useful for monitoring the effect of lazy reading on resources with, for
        /// example, the CR AE. The default is false.
        /// </summary>
        public virtual bool LazyBulkData
        {
            get { return lazyBulkDataEnabled; }

            set { lazyBulkDataEnabled = value; }
        }

        /// <summary>
        /// Gets/Sets for switching on/off exclusive use of random file access even if streaming
        /// is possible. This is to support file access in CR and the standard "Server" AE. In
        /// principle, it should be possible to write a wrapper around an outputstream that
        /// collects all bytes and writes them at once, thus avoiding frequent windows opens of the
        /// "Server" AE, or closing the other AEs after all bulk bytes have been read. The property
        /// allows to choose. The default is true.
        /// </summary>
        public virtual bool PreferRandomOverStream
        {
            get { return preferRandomOverStream; }

            set { preferRandomOverStream = value; }
        }

        /// <summary>
        /// Gets/Sets for Adding Command Group Length Element
        /// </summary>
        public virtual bool AddCmdGroupLengthAttributes
        {
            get { return addCmdGroupLengthAttributes; }

            set { addCmdGroupLengthAttributes = value; }
        }

        /// <summary>
        /// Gets/Sets for Adding Meta Group Length Attribute
        /// </summary>
        public virtual bool AddMetaGroupLengthAttributes
        {
            get { return addMetaGroupLengthAttributes; }

            set { addMetaGroupLengthAttributes = value; }
        }

        /// <summary>
        /// Gets/Sets for Adding Group Length Attribute for Data
        /// </summary>
        public virtual bool AddDataGroupLengthAttributes
        {
            get { return addDataGroupLengthAttributes; }

            set { addDataGroupLengthAttributes = value; }
        }

        /// <summary>
        /// Gets / sets the factory to use for creation of the connection's <see cref="IDataSet"/>'s bulkdata segments.
        /// </summary>
        public virtual IBulkDataFactory BulkDataFactory
        {
            get { return bulkDataFactory; }
            set { bulkDataFactory = value; }
        }

        public virtual IDataObject ConfigurationData
        {
            get { return configurationData; }
 
            set
            {
                // Order matters in this setter: every log directory and the data group length flag
                // are reset to defaults before the new configuration is read, so a key missing
                // from the new configuration never keeps a value left over from an earlier one.
                configurationData = value;
                AddDataGroupLengthAttributes = true;
                logDirectoryCmdRead = null;
                logDirectoryCmdWrite = null;
                logDirectoryDataRead = null;
                logDirectoryDataWrite = null;
                logUsingSubDirForRead = null;
                logUsingSubDirForWrite = null;

                IDataObject logProperties = (IDataObject)ConfigUtil.GetConfigAttributeValue(
                                            value, ConfigKeys.DicomConnectionLoggingProperties);
                IDataObject decodeOneTheFlyProperties = (IDataObject)ConfigUtil.GetConfigAttributeValue(
                                                        value, ConfigKeys.DicomConnectionDecodeOneTheFlyProperties);
                
                #region Log properties
                if (logProperties != null)
                {
                    string groupLengthAttributesWriteString = ConfigUtil.GetConfigStringValue(
                                                         logProperties, ConfigKeys.AddDataGroupLengthAttributes);
                    // This comparison is exact and case sensitive, unlike the other flags in this
                    // setter. "true" or "True" therefore turns data group length attributes off,
                    // and only "TRUE" turns them on.
                    if (groupLengthAttributesWriteString != null) { AddDataGroupLengthAttributes = groupLengthAttributesWriteString.Equals("TRUE"); }

                    string logDataString = ConfigUtil.GetConfigStringValue(logProperties, ConfigKeys.LogData);
                    string logAsCmdString = ConfigUtil.GetConfigStringValue(logProperties, ConfigKeys.LogAsCmd);
                    string toLogDirString = ConfigUtil.GetConfigStringValue(logProperties, ConfigKeys.ToLogDir);
                    logUsingSubDirForWrite = ConfigUtil.GetConfigStringValue(logProperties, ConfigKeys.UseSubDir);

                    // A log directory is set only when the directory string is present and the
                    // matching flag equals "TRUE", ignoring case. Commands and data can share one
                    // directory. With no directory, neither is logged.
                    if (toLogDirString != null)
                    {
                        if ((logAsCmdString != null) && (string.Compare(logAsCmdString, "TRUE", true, CultureInfo.InvariantCulture) == 0))
                        {
                            logDirectoryCmdWrite = toLogDirString;
                        }
                        if ((logDataString != null) && (string.Compare(logDataString, "TRUE", true, CultureInfo.InvariantCulture) == 0))
                        {
                            logDirectoryDataWrite = toLogDirString;
                        }
                    }

                }

                // These keys mirror the log properties above but set the read side, while the log
                // properties set the write side.
                if (decodeOneTheFlyProperties != null)
                {
                    string logDataString =
                        ConfigUtil.GetConfigStringValue(decodeOneTheFlyProperties, ConfigKeys.LogData);
                    string logAsCmdString =
                        ConfigUtil.GetConfigStringValue(decodeOneTheFlyProperties, ConfigKeys.LogAsCmd);
                    string toLogDirString =
                        ConfigUtil.GetConfigStringValue(decodeOneTheFlyProperties, ConfigKeys.ToLogDir);
                    logUsingSubDirForRead =
                        ConfigUtil.GetConfigStringValue(decodeOneTheFlyProperties, ConfigKeys.UseSubDir);

                    if (toLogDirString != null)
                    {
                        if ((logAsCmdString != null) && (string.Compare(logAsCmdString, "TRUE", true, CultureInfo.InvariantCulture) == 0))
                        {
                            logDirectoryCmdRead = toLogDirString;
                        }
                        if ((logDataString != null) && (string.Compare(logDataString, "TRUE", true, CultureInfo.InvariantCulture) == 0))
                        {
                            logDirectoryDataRead = toLogDirString;
                        }
                    }
                }
                #endregion

                // Character set preferences are read from the configuration field, which was just
                // assigned from value.
                preferredCharacterSets = ConfigUtil.GetCharacterSetPreferences(this.configurationData);
                
                String s = ConfigUtil.GetConfigStringValue(value, ConfigKeys.AllowIllegalDicomCharacters);
                // A missing key keeps the current value, which starts from
                // SystemConstants.AllowIllegalDICOM. Any value present other than "TRUE", ignoring
                // case, turns it off.
                if (s != null)
                    allowIllegalDICOM = (string.Compare(s, "TRUE", true, CultureInfo.InvariantCulture) == 0);
                // The mapping is read only while illegal characters are allowed. When they are
                // not, or the mapping collection is null, replaceUnknownCharacterSets keeps
                // whatever it held before.
                if (allowIllegalDICOM)
                {
                    IDataObjectArray collection = (IDataObjectArray)ConfigUtil.GetConfigAttributeValue(value, ConfigKeys.AllowIllegalDicomCharactersMapping);
                    if (collection != null)
                    {
                        // Hashtable.Add throws ArgumentException on a duplicate key, so two
                        // entries with the same trimmed context make this setter fail partway
                        // through, after some settings have already been applied.
                        replaceUnknownCharacterSets = new Hashtable(collection.NrOfElements);
                        IDataObject props = null;
                        String context = null;
                        String charset = null;
                        for (int i = 0; i < collection.NrOfElements; i++)
                        {
                            props = collection[i];
                            context = ConfigUtil.GetConfigStringValue(props, ConfigKeys.AllowIllegalDicomCharactersContext);
                            if (context != null)
                                context = context.Trim();
                            charset = ConfigUtil.GetConfigStringValue(props, ConfigKeys.AllowIllegalDicomCharactersTargetCharacterSet);
                            // A missing target character set falls back to
                            // DICOMGlobals.DefaultCharacterSetNameToUse.
                            if (charset == null)
                                charset = DICOMGlobals.DefaultCharacterSetNameToUse;
                            else
                                charset = charset.Trim();
                            // Entries with a missing, empty or all-blank context are skipped,
                            // because the context is trimmed before this check.
                            if (context != null && !context.Equals(string.Empty))
                                replaceUnknownCharacterSets.Add(context, charset);
                        }
                    }
                }

                s = ConfigUtil.GetConfigStringValue(value, ConfigKeys.LogIllegalDicomCharacters);
                if (s != null)
                    logIllegalDICOM = (string.Compare(s, "TRUE", true, CultureInfo.InvariantCulture) == 0);

                //Gets values from config file (if exists), otherwise leaves the default setting
                s = ConfigUtil.GetConfigStringValue(value, ConfigKeys.GenerateBotOnCompress);
                if (s != null)
                {
                    // This records that the configuration set the value explicitly, so false read
                    // from the file can be told apart from the default false.
                    explicitGenerateBotOnCompress = true;
                    generateBotOnCompress = (String.Compare(s, "TRUE", true, CultureInfo.InvariantCulture) == 0);
                }
                
                // The shared memory factory is tried before the managed memory one, and both run
                // only while no factory is set, so a factory assigned through BulkDataFactory or
                // by an earlier configuration is kept. If both root flags are true, shared memory
                // wins.
                if (bulkDataFactory == null && Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean(SystemConstants.DicomRepositoryDefaultUseSharedMem, false))
                {
                    // if enabled, ignore value in config file
                    bulkDataFactory = (IBulkDataFactory)Broker.GetBroker(brokerContext).CreateInstance(
                                        BrokerEntries.bulkDataFactorySharedMemory);

                    // try to get property from related presentation-config to set shared memory label
                    String mlabel = ConfigUtil.GetConfigStringValue(value, ConfigKeys.FactoryMemorySharingLabel);
                    if (mlabel != null && bulkDataFactory is IConfigSharedMemoryFactory)
                    {
                        // The configured label gets a fixed suffix, so a label "X" becomes the
                        // prefix "X_SharedBulk_". The label is applied only when the factory
                        // exposes IConfigSharedMemoryFactory. Otherwise the label is ignored.
                        String localMemoryLabel = mlabel + "_SharedBulk_";
                        // now get hold of memory manager
                        IMemoryManager mimanager = ((IConfigSharedMemoryFactory)bulkDataFactory).SharedMemoryFactory;
                        // set the label to access shared memory
                        
                        // replaces current label for this factory !
                        mimanager.LabelPrefix = localMemoryLabel;
                    }
                }
                if (bulkDataFactory == null && Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean(SystemConstants.DicomRepositoryDefaultUseManagedMem, false))
                {
                    // if enabled, ignore value in config file
                    bulkDataFactory = (IBulkDataFactory)Broker.GetBroker(brokerContext).CreateInstance(
                                        BrokerEntries.bulkDataFactoryManagedMemory);
                }

                // The value is read only while the field is still null. Once a non-null value has
                // been read, later configurations do not replace it.
                if (writeSQExplicitLength == null)
                    {
                    // Get configuration file value and avoid null conversion
                    writeSQExplicitLength = Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigUtil.GetConfigStringValue(this.configurationData, 805377084u, false);
                }
            }
        }

        /// <summary>
        /// Loads the property bundle
        /// </summary>
        /// <param name="bundleName">property bundle name</param>
        protected virtual void LoadProperties(String bundleName)
        {
            try
            {
                properties = PropertyBundle.GetBundle(bundleName);
            }
            catch (InitializationException e)
            {
                // A bundle that cannot be loaded is logged as non-recoverable and rethrown as a
                // FailException, with the original exception kept as the inner exception.
                string msg = "Failed to access propertyBundle '" + bundleName + "'";
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown, msg);
                throw new FailException(msg, e);
            }
            try
            {
                // Each property overrides the field default only when present. The casts throw if
                // a value has a different type, and that exception is wrapped below as a
                // FailException. Note that this path assigns the chunk size directly, bypassing
                // the positive-value check in BulkDataChunkSize.
                object o = properties["bulkDataChunkSize"];
                if (o != null)
                    this.bulkDataChunkSize = (int)o;
                o = properties["addCmdGroupLengthAttributes"];
                if (o != null)
                    this.addCmdGroupLengthAttributes = (bool)o;
                o = properties["addDataGroupLengthAttributes"];
                if (o != null)
                    this.addDataGroupLengthAttributes = (bool)o;
                o = properties["decodeValuesOnTheFly"];
                if (o != null)
                    this.decodeValuesOnTheFly = (bool)o;
                o = properties["lazyBulkDataEnabled"];
                if (o != null)
                    this.lazyBulkDataEnabled = (bool)o;
                o = properties["preferRandomOverStream"];
                if (o != null)
                    this.preferRandomOverStream = (bool)o;
                // Subclass properties are read last and inside the same try block, so a failure in
                // a subclass is reported as illegal bundle contents.
                ReadPropertiesSpecific(properties);
            }
            catch (Exception nex)
            {
                String error = "Illegal or incomplete contents of propertyBundle '" + bundleName + "'";
                Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown, error);
                throw new FailException(error, nex);
            }
        }

        /// <summary>
        /// Initialize any internal variables before actual use
        /// </summary>
        public virtual void Init()
        {
        }

        // IBrokerContext

        /// <summary>
        /// Gets/Sets the broker context of this object
        /// </summary>
        public virtual string BrokerContext
        {
            get { return brokerContext; }
            set { brokerContext = value; }
        }

        /// <summary>
        /// The broker context under the short name subclasses use when they resolve their broker
        /// </summary>
        protected string w
        {
            get { return brokerContext; }
            set { brokerContext = value; }
        }

        #region IDICOMConnection Members
        public virtual IProgressListener ProgressListener
        {
            // This property is write-only. The listener is only stored here.
            set
            {
                this.progressListener = value;
            }
        }

        // A connection without an association (file, media) has none to give, release or abort; a
        // network connection lists IDICOMConnection again and answers these with its own members.
        IDICOMAssociateDescriptor IDICOMConnection.AssociateDescriptor
        {
            get { return null; }
        }

        void IDICOMConnection.Release()
        {
        }

        void IDICOMConnection.Abort()
        {
        }

        bool IDICOMConnection.Associate(IDICOMAssociateDescriptor dicomDesc)
        {
            return false;
        }

        // File and media connections write a data object with its file (path and meta header); a
        // connection that writes objects one by one lists IDataObjectOutput itself.
        void IDataObjectOutput.WriteDataObject(IDataObject dataObject)
        {
            throw new NotSupportedException(GetType().Name + " does not write single data objects");
        }
        #endregion

        /// <summary>
        /// Gets and sets the session ID
        /// </summary>
        public virtual string SessionID { get { return sessionStoreID; } set { sessionStoreID = value; } }

        /// <summary>
        /// Throttles the current transfer to the given throttle rate. Unsupported for once off connections
        /// as implemented by this class.
        /// </summary>
        /// <param name="theThrottleType">Throttle type</param>
        /// <param name="theThrottleRateInKbps">Throttle rate</param>
        public virtual void Throttle(ThrottleType theThrottleType, int theThrottleRateInKbps)
        {
        }

        /// <summary>
        /// Unthrottles a previously throttled operation.  Unsupported for once off connections as implemented
        /// by this class.
        /// </summary>
        public virtual void Unthrottle()
        {
        }
    }
}
