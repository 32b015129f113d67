using System;
using System.Collections;
using System.IO;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.NativeModel {
    /// <summary>
    /// Class that implements a repository to access device via ACR-NEMA MOD.
    /// A MODDataRepository can contain information about the log in process, amongst other things.
    /// </summary>
    public class ACRNEMAMODDataRepository:
        IDataRepository, IGetDataDictionary, IConfiguration, IVerifyUsability, IBrokerContext, IGetVolumeLabel, IMediaEvents, IMediaNotify {

        #region Fields.
        /// <summary>
        /// MOD data connection object...
        /// </summary>
        private IACRNEMAConnection acrnemaMODConnection;

        /// <summary>
        /// Reference to the dictionary of the device...
        /// </summary>
        private IDataDictionary dataDictionary;

        /// <summary>
        /// Contains additional configuration data, e.g. ADES USB
        /// </summary>
        private IDataObject configurationData;

        /// <summary>
        /// Provides the proper context...
        /// </summary>
        private IBroker contextBroker;

        /// <summary>
        /// Name of the broker context...
        /// </summary>
        private string brokerContext = "ACRNEMA_MOD";

        /// <summary>
        /// Contains a list of media (removable device) event listeners for the "eject" event...
        /// </summary>
        private ArrayList mediaEjectEventListenerList = new ArrayList(5);

        /// <summary>
        /// Contains a list of media (removable device) event listeners for the "insert" event...
        /// </summary>
        private ArrayList mediaInsertEventListenerList = new ArrayList(5);

        /// <summary>
        /// Whether reading the volume label has already mounted the device...
        /// </summary>
        private bool volumeLabelMounted;
        #endregion

        /// <summary>
        /// Creates and initializes a ACRNEMA repository.
        /// </summary>
        public ACRNEMAMODDataRepository() {
            // Setting the context property also fetches the broker, which CreateDataDictionary
            // needs, so this order must be kept.
            BrokerContext = brokerContext;
            // get all the implementation specific characteristics of the device
            CreateDataDictionary();
        }

        /// <summary>
        /// Loads additional configuration information for the repository
        /// with the specified initialization info.
        /// Initialization can only be performed once,
        /// and must occur before any use of the configuration of the repository.
        /// </summary>
        /// <param name="initData">
        /// Initialization information.
        /// May not be null.
        /// </param>
        /// <exception cref="FailException">
        /// if this repository has already been initialized with different initdata;
        /// or if the initialization data is incomplete.
        /// </exception>
        public virtual void Init(IDataObject initData) {
            // test whether initData was previously set for this repository with non-equivalent data;
            // this should never happen...
            if (configurationData != null && configurationData != initData) {
                // The check is by reference, so Init may be repeated with the same object but not
                // with an equal copy.
                throw new FailException(" has already been initialized with a different identity.");
            }

            if (initData == null) {
                throw new FailException(" initialization with incomplete data.");
            }

            // check for the correct context (e.g. USB or NI_MOD)
            String brokerCTX = ConfigUtil.DetermineNativeBrokerContext(initData);
            // A null context result keeps the current broker context.
            if (brokerCTX != null) {
                BrokerContext = brokerCTX;
            }

            // initialize the configuration data...
            configurationData = initData;
        }

        /// <summary>
        /// Establishes a connection to the repository associated with the objects
        /// that were added to this repository from the MOD;
        /// clients should call IDataRepositoryConnection.OpenRepository() directly after
        /// getting the IDataRepositoryConnection interface instance,
        /// or before calling any methods..
        /// </summary>
        /// <returns>If successful, a reference to the IDataRepositoryConnection interface.
        /// If unuccessful an exception is generated.</returns>
        // it is fine to exit without closing the dataRepositoryConnection, but it may create
        // additional complications/overhead for the exitting program...
        public virtual IDataRepositoryConnection ConnectToRepository() {

            // # # ACRNEMA specific # # #
            // Create a MOD object...
            IDataRepositoryConnection modDataRepositoryConnection = null;
            modDataRepositoryConnection = (IDataRepositoryConnection) contextBroker.CreateInstance("IDataRepositoryConnection");
            ((ISetDictionary)modDataRepositoryConnection).Dictionary = dataDictionary;
            ((IConfiguration)modDataRepositoryConnection).ConfigurationData = configurationData;
            // Passing true mounts the device and raises the connection's reference count before
            // the repository connection is initialized with it.
            EnsureACRNEMAMODConnection(true);
            ((IACRNEMADataRepositoryConnection)modDataRepositoryConnection).Init(this, acrnemaMODConnection);
            // # # !ACRNEMA specific # # #

            return modDataRepositoryConnection;
        }

        /// <summary>
        /// Version number of dictionary applicable to the device.
        /// </summary>
        /// <exception cref="NotPresentException">
        /// If repository has not been configured...
        /// </exception>
        public virtual string DataDictionaryIdVersion {
            get {return dataDictionary.DataDictionaryIdVersion;}
        }

        /// <summary>
        /// Issuer of the applicable information model dictionary.
        /// </summary>
        /// <exception cref="NotPresentException">
        /// If repository has not been configured...
        /// </exception>
        public virtual string DataDictionaryIdIssuer {
            get {return dataDictionary.DataDictionaryIdIssuer;}
        }

        /// <summary>
        /// Name of modality to which dictionary applies.
        /// </summary>
        /// <exception cref="NotPresentException">
        /// If repository has not been configured...
        /// </exception>
        public virtual string DataDictionaryIdModality {
            get {return dataDictionary.DataDictionaryIdModality;}
        }

        /// <summary>
        /// Gets the <see cref="IDataDictionary "/> applicable to the device.
        /// </summary>
        public virtual IDataDictionary Dictionary {
            get {return dataDictionary;}
        }

        /// <summary>
        /// Additional configuration data, which is needed to work with the actual repository.
        /// E.g. for ADES USB repositories.
        /// </summary>
        public virtual IDataObject ConfigurationData {
            get {return configurationData;}
            set {configurationData = value;}
        }

        /// <summary>
        /// Verifies whether the repository can be found and can be accessed.
        /// Does not change the state of the repository.
        /// </summary>
        /// <param name="statusCode">
        /// Optional status code for diagnosis purposes;
        /// reasons for unusability are application dependent.
        /// </param>
        /// <param name="statusText">
        /// Optional status text for diagnosis purposes;
        /// more presentable than the status code...
        /// </param>
        /// <returns>
        /// True, if repository is accessible.
        /// </returns>
        public virtual bool VerifyUsability(out uint statusCode, out string statusText) {
            IDataRepositoryConnection modDataRepositoryConnection = null;
            statusText = "Successfull connection to repository and connection to the MOD";
            statusCode = 0;
            try {
                #region Creating connection with all prerequests...
                // create a MOD object...
                modDataRepositoryConnection = (IDataRepositoryConnection) contextBroker.CreateInstance("IDataRepositoryConnection");
                ((ISetDictionary)modDataRepositoryConnection).Dictionary = dataDictionary;
                ((IConfiguration)modDataRepositoryConnection).ConfigurationData = configurationData;
                EnsureACRNEMAMODConnection(true);
                // eventually initialize things so that the connection works for the actual repository
                ((IACRNEMADataRepositoryConnection)modDataRepositoryConnection).Init(this, acrnemaMODConnection);
                #endregion
            }
            catch (IOException ioe) {
                // IO problems get status code 0x1000, failures keep their own error code, and
                // anything else gets 1.
                statusCode = 0x1000;
                statusText = ioe.Message;
                return false;
            }
            catch (FailException fe) {
                statusCode = (uint) ((IErrorReport)fe).ErrorCode;
                statusText = fe.Message;
                return false;
            }
            catch (Exception e) {
                statusCode = 1;
                statusText = e.Message;
                return false;
            }

            // close connection after the successful check...
            modDataRepositoryConnection.CloseRepositoryConnection();
            // The connection is closed only on success; on the failure paths it is dropped without
            // being closed.
            modDataRepositoryConnection = null;
            return true;
        }

        /// <summary>
        /// Path to different implementations.
        /// </summary>
        public virtual string BrokerContext {
            get {return brokerContext;}
            set {
                // Changing the context always fetches a new broker, and later CreateInstance calls
                // resolve through it.
                brokerContext = value;
                // Provides the proper context...
                contextBroker = Broker.GetBroker(brokerContext);
            }
        }

        /// <summary>
        /// A string identifying the volume currently present in removable media...
        /// </summary>
        public virtual String VolumeLabel {
            get {
                // lazy model instantiation
                if (!volumeLabelMounted) {
                    // Reading the label mounts the device, whereas subscribing to events does not.
                    EnsureACRNEMAMODConnection(true);
                    volumeLabelMounted = true;
                }

                // check whether connection behind repository provides a volume label...
                if (acrnemaMODConnection is IGetVolumeLabel) {
                    return ((IGetVolumeLabel)acrnemaMODConnection).VolumeLabel;
                }
                // This placeholder is returned when the connection cannot report a label.
                return "<unknown>";
            }
        }

        /// <summary>
        /// (Removable) Media Inserted event handler...
        /// </summary>
        public event MediaEventHandler Inserted {
            add {
                // lazy model instantiation
                if (acrnemaMODConnection == null) {
                    // Passing false creates the connection without mounting, so a listener can
                    // subscribe before any media is present.
                    EnsureACRNEMAMODConnection(false);
                }

                // check whether connection behind repository supports media events...
                if (acrnemaMODConnection is IMediaEvents) {
                    // if list for event handling is empty, connect the passthrough handler...
                    if (mediaInsertEventListenerList.Count == 0) {
                        ((IMediaEvents)acrnemaMODConnection).Inserted += new MediaEventHandler(MediaEvent);
                    }
                    // The pass-through handler is attached only for the first listener, so the
                    // connection invokes MediaEvent once per event however many listeners there
                    // are. If the connection has no media events, the listener is silently
                    // dropped.
                    mediaInsertEventListenerList.Add(value);
                }
            }
            remove {
                if (acrnemaMODConnection != null && acrnemaMODConnection is IMediaEvents) {
                    // The pass-through handler is detached when the last listener leaves; removing
                    // it with a new delegate works because delegates for the same target and
                    // method compare equal.
                    mediaInsertEventListenerList.Remove(value);
                    // there are no more event handlers...
                    if (mediaInsertEventListenerList.Count == 0) {
                        ((IMediaEvents)acrnemaMODConnection).Inserted -= new MediaEventHandler(MediaEvent);
                    }
                }
            }
        }

        /// <summary>
        /// (Removable) Media Ejected event handler...
        /// </summary>
        public event MediaEventHandler Ejected {
            add {
                // lazy model instantiation
                if (acrnemaMODConnection == null) {
                    EnsureACRNEMAMODConnection(false);
                }

                // check whether connection behind repository supports media events...
                if (acrnemaMODConnection is IMediaEvents) {
                    // if list for event handling is empty, connect the passthrough handler...
                    if (mediaEjectEventListenerList.Count == 0) {
                        ((IMediaEvents)acrnemaMODConnection).Ejected += new MediaEventHandler(MediaEvent);
                    }
                    // Same single pass-through scheme as Inserted, using the eject list.
                    mediaEjectEventListenerList.Add(value);
                }
            }
            remove {
                if (acrnemaMODConnection != null && acrnemaMODConnection is IMediaEvents) {
                    mediaEjectEventListenerList.Remove(value);
                    // there are no more event handlers...
                    if (mediaEjectEventListenerList.Count == 0) {
                        ((IMediaEvents)acrnemaMODConnection).Ejected -= new MediaEventHandler(MediaEvent);
                    }
                }
            }
        }

        /*--------------------------------------------------------
         * Private methods
         *--------------------------------------------------------*/
        #region Private methods
        /// <summary>
        /// Dispatches a MediaEvent to all media event listeners...
        /// </summary>
        /// <param name="sender">Sender of the event...</param>
        /// <param name="eventType">Type of Media Event Passed...</param>
        public void MediaEvent(object sender, int eventType) {
            ArrayList mediaEventListenerList = null;

            // select the right list to iterate over...
            if (eventType == 1) {
                mediaEventListenerList = mediaInsertEventListenerList;
            }
            else {
                mediaEventListenerList = mediaEjectEventListenerList;
            }

            // ok, dispatch the event now...
            lock (mediaEventListenerList) {
                // The count is taken under the lock, but add and remove do not take this lock, so
                // they can change the list while it is being iterated.
                int size = mediaEventListenerList.Count;
                for (int i = 0; i < size; i++) {
                    MediaEventHandler mediaEventListener = (MediaEventHandler) mediaEventListenerList[i];
                    mediaEventListener(this, eventType);
                }
            }
        }

        /// <summary>
        /// Ensure that our ACR-NEMA device connection is present...
        /// </summary>
        /// <param name="mountDevice">
        /// Flag determining whether the device shall be mounted...
        /// </param>
        private void EnsureACRNEMAMODConnection(bool mountDevice) {

            // create new connection object
            if (acrnemaMODConnection == null) {
                // get a MOD connection...
                acrnemaMODConnection = (IACRNEMAConnection) contextBroker.CreateInstance("IACRNEMAConnection");
                ((ISetDictionary)acrnemaMODConnection).Dictionary = dataDictionary;
                // pass context object to connection...
                ((IConfiguration)acrnemaMODConnection).ConfigurationData = configurationData;
                // pass brokerContext to connection...
                ((IBrokerContext)acrnemaMODConnection).BrokerContext = brokerContext;
            }

            // connect to the device if not yet connected...
            if (mountDevice) {
                // Only the first reference initializes the device; if Init fails the reference is
                // released, so a later call tries again.
                if (acrnemaMODConnection.AddRef() == 1) {
                    // ok, lets connect here...
                    try {
                        acrnemaMODConnection.Init();
                    }
                    catch (IOException e) {
                        acrnemaMODConnection.SubRef();
                        Log.LogNonRecoverableError(LogEvent.unknown, "Unable to get the ACRNEMAConnection during init, Caught exception: " + e.GetType().FullName, e);
                        throw new FailException("Unable to get the ACRNEMAConnection during init, Caught exception: " + e.GetType().FullName, e);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the data dictionary of the device through the broker...
        /// </summary>
        private void CreateDataDictionary() {
            // The dictionary is fetched once through the context broker that is active at
            // construction; a later context change does not replace it.
            if (dataDictionary == null) {
                IGetDataDictionary getDictionary = (IGetDataDictionary) contextBroker.CreateInstance("IGetDataDictionary");
                dataDictionary = getDictionary.Dictionary;
            }
        }
        #endregion
    }
}
