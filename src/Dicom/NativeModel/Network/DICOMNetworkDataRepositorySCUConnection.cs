/*
 * Acts as the requesting (SCU) side of a DICOM network repository. ConnectToRepository composes
 * the configuration, gets an IDICOMConnection from the context broker, associates, prepares the
 * dictionaries and reads the retry settings. It must run before any service call, because
 * CheckConnection throws NoConnectionException while no connection exists. Each service entry
 * point (query, store, N-CREATE, N-SET, move, echo, storage commit, service session, stream write)
 * makes a matching SCU object the single shared controller, runs it, and clears the
 * controllerInUse busy flag. Requests that hit an IOException are repeated through
 * ResetNumberOfAttempts, StartNewAttempt, ShouldRetryRequest and FinishAttempt, forcing
 * re-association between attempts.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network {
    using System;
    using System.Collections;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.InformationModels.Dicom;

    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;

    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Query;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;

    /// <summary>
    /// DICOMNetworkDataRepositorySCUConnection class
    /// </summary>

    public class DICOMNetworkDataRepositorySCUConnection : DICOMNetworkDataRepositoryConnection, IDataAccess, IGetDataQueryExpressionFactory, ICancelDataQueryEvaluate, IIntermediateQueryResult, IDataQueryEvaluate, IDICOMQueryModels, IDICOMNCreate, IDICOMNSet, IDICOMMove, ICancelDICOMMove, IVerifyUsability, IStorageCommit, IDICOMServiceSession, IDataSinkConnection, IDICOMStreamOutput, ISetPresentationContext, IDICOMAssociationContext, ISessionID
    {
        /// <summary>
        /// Fallback given to the storage-commit SCU's Timeout when the configuration has no value
        /// for its wait-time attribute; see InitializeStorageCommitSCU.
        /// </summary>
        private const int defaultStorageCommitMaxReplyWaitingTime = 60;
        
        /// <summary>
        /// Created from the context broker on the first connect, given the root-model dictionary by
        /// InitializeFactories, exposed through DataQueryExpressionFactory and set to null by
        /// Reset.
        /// </summary>
        protected internal IDataQueryExpressionFactory expressionFactory;
        /// <summary>
        /// When true, query results are pulled one at a time through NextIntermediateQueryResult,
        /// and EvaluateRestrictedDomain neither clears the busy flag nor treats a null result as a
        /// failure. In this class only SetIntermediateQueryResultMode sets it.
        /// </summary>
        protected internal bool intermediateQueryResultMode;

        /// <summary>
        /// Checked by PushObject and PushObjects: when true, a Stop or StopForced transfer control
        /// releases the association after the push.
        /// </summary>
        private bool pushStopImpliesReleaseAssociation;
        /// <summary>
        /// Busy flag for the shared controller. Most Initialize methods set it, and each service
        /// method clears it when done. CheckConnection throws through LogSCUInUse while it is true,
        /// so one request must finish before the next one starts.
        /// </summary>
        private bool controllerInUse;
        /// <summary>
        /// Last response data and status of a successful N-CREATE or N-SET. They are written only
        /// on success, so after a failed call they still hold the previous request's values.
        /// </summary>
        private IDataObject nCreateResponseData;
        private IDataObject nSetResponseData;
        private ushort nCreateResponseStatus;
        private ushort nSetResponseStatus;
        /// <summary>
        /// Set by every Abort and Cancel override and read by ShouldRetryRequest. It is private and
        /// nothing in this class sets it back to false, so after the first abort or cancel no later
        /// request on this instance is retried.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Recomputed by ConnectToRepository as one plus the configured retry count.
        /// </summary>
        protected uint maxNumberOfAttempts = 1;             // Global default, meaning 1 attempt and 0 retries if not otherwise set
        /// <summary>
        /// Converted from seconds to milliseconds in ConnectToRepository and slept by
        /// ShouldRetryRequest before each retry.
        /// </summary>
        protected uint waitBetweenRetries;                  // Global default, meaning no waiting between retries (except attempts)
        /// <summary>
        /// Attempt counter for the current request; ResetNumberOfAttempts sets it to zero and
        /// StartNewAttempt increments it.
        /// </summary>
        protected uint numberOfAttempts;
        /// <summary>
        /// Handed to the connection together with ForceReassociate on each retry.
        /// ConnectToRepository replaces a configured value of zero or less with 10, the seconds
        /// named in its log message.
        /// </summary>
        protected int waitBeforeAssociatingForRetry = 10;
        /// <summary>
        /// Filled together with sessionStoreID by SessionStoreUtils.CreateSessionTable when
        /// InitializeFindSCU has to create the session table.
        /// </summary>
        protected Boolean isSessionIdOwner = true;

        /// <summary>
        /// The object's ToString result becomes the prefix of the error messages built in
        /// CheckConnection and LogSCUInUse.
        /// </summary>
        public DICOMNetworkDataRepositorySCUConnection() : base() {
            this.formatClassName = this.ToString();
            BrokerContext = "DICOM_SCU";
        }

        /// <summary>
        /// Connects in two stages. The first call, made while there is no connection yet, builds
        /// and configures the connection. Every call then associates and initializes the factories;
        /// on success it reads the retry settings and returns this. Association failures arrive as
        /// IOException and become a NoConnectionException after the session table is updated and
        /// the instance reset.
        /// </summary>
        public override IDataRepositoryConnection ConnectToRepository() {

            if (LogEvent.dicomConnection.isOn) {
                Log.LogInfo(LogEvent.dicomConnection, "Configuration data:\n" + this.configurationData);
            }
            // Runs only while no connection object exists, so a repeated call reuses the
            // connection, its expression factory and the already composed configuration.
            if (this.connection == null) {
                // if not initialized prior (second call to connect continue) and no CCD set -> exception
                if (this.configurationData == null) {
                    // Raised when neither a connection nor configuration data exists;
                    // configuration must be supplied before the first connect.
                    StringBuilder messageBuffer = new StringBuilder();
                    messageBuffer.Append("DICOMNetworkDataRepositorySCPConnection");
                    messageBuffer.Append(" is not yet initialized");
                    FailException e = new FailException (messageBuffer.ToString());
                    e.ErrorCode = 4096;
                    e.SubErrorCode = 4097;
                    throw e;
                }

                // get local entity to compose the all repositories.
                // if ccp is coming null get only localparameters from local settings
                IDataObject ccd = null;
                try {
                    // Without a local repository entry, the configuration is kept as it is.
                    // If composing throws, the configuration is left uncomposed,
                    // only a warning is logged, and connecting goes on with it.
                    IDataObject localRepositoryInCCD = configurationAccessLayer.LocalDICOMNetworkRepository;
                    if (localRepositoryInCCD != null) {
                        // The composed result replaces configurationData, so the connection and
                        // the retry lookups below see the merged settings.
                        ccd = this.composeConfigSettings.ComposeDICOMNetworkSCURepositories(localRepositoryInCCD, this.configurationData, DICOMSOPConstants.dicomACPDefaultNetworkSCUSOPs);
                        this.configurationData = ccd;
                    }
                } catch (ConfigComposeSettingsException e) {
                    Log.LogWarning(LogEvent.dicomConnection, "Could not compose config data!", e);
                } catch (Exception e) {
                    Log.LogWarning(LogEvent.dicomConnection, "Could not compose config data!", e);
                }

                // get DICOM Connection from context broker
                this.connection = (IDICOMConnection)contextBroker.CreateInstance("IDICOMConnection");
                // A session table ID that is already known is passed to a connection that accepts
                // one, so both use the same session ID.
                if (this.connection is ISessionID && sessionStoreID != null) {
                    ((ISessionID)this.connection).SessionID = sessionStoreID;
                }

                // Must exist before InitializeFactories, which assigns the root-model dictionary
                // to it.
                expressionFactory = (IDataQueryExpressionFactory)contextBroker.CreateInstance("IDataQueryExpressionFactory");

                // set configuration to connection object
                ((IConfiguration)this.connection).ConfigurationData = this.configurationData; 

            }    // ENDOF - if (this.connection==null) 


            if (LogEvent.dicomConnection.isOn) {
                Log.LogInfo(LogEvent.dicomConnection, "Composed configuration data:\n" + this.configurationData);
            }
            // Association comes first because InitializeFactories reads AssociatedSOPs and
            // requires that list to be non-empty. Only IOException is handled here. Anything else,
            // such as the FailException that InitializeFactories raises when no SOPs are
            // associated, passes through without Abort or Reset.
            try {
                AssociateConnection(); 
                InitializeFactories(); 
            }
            catch (IOException ioException) 
            {
                StringBuilder messageBuffer = new StringBuilder("Unable to connect to repository, exception: " + 
                                                                ioException.Message + ". ");
                // The descriptor of the failed association decides which error codes and which
                // session-table entry are produced; without it only the exception message is
                // recorded.
                IDICOMAssociate associate = (IDICOMAssociate)this.connection;
                IDICOMAssociateDescriptor associateDescriptor = associate.AssociateDescriptor;
                int newError = 4096;
                int subErrorCode = 0;
                // Starting values are newError 4096 and subErrorCode 0; only the branches below
                // change them.
                if (associateDescriptor != null) {
                    messageBuffer.Append(associateDescriptor.AssociationStateString);
                    byte incomingReasonCode = associateDescriptor.IncomingRejectReason;

                    // Reject reason 7 is recorded against the called AE title and 3 against the
                    // calling AE title, each with its own sub-error code. Any other reason goes on
                    // to the transport and socket checks.
                    if (incomingReasonCode == 7) {
                        ConnectivityErrorSupport.UpdateSessionTableWithAssociationErrorDetailsSCU(incomingReasonCode, associateDescriptor.CalledAETitle, this.sessionStoreID, 101);
                        subErrorCode = InternalError.ErrorClusterID | InternalError.ENG_CLDENY;
                    }
                    else if (incomingReasonCode == 3) {
                        ConnectivityErrorSupport.UpdateSessionTableWithAssociationErrorDetailsSCU(incomingReasonCode, associateDescriptor.CallingAETitle, this.sessionStoreID, 101);
                        subErrorCode = InternalError.ErrorClusterID | InternalError.ENG_CADENY;
                    }
                    else {
                        // A transport I/O sub-state overrides the reject reason: the error becomes
                        // 6 with the transport sub-error, and no session-table entry is written on
                        // this path.
                        if (associateDescriptor.AssociationSubState == DICOMAssociationDefinitionConstants.stateTransportIOError) {
                            // this reason code is false, because the error is on transport level
                            // assume that the AE is reachable anyway
                            newError = 6;
                            subErrorCode = InternalError.ErrorClusterID | InternalError.ENG_TRAER;
                        }
                        else {
                            // When a SocketException is the cause, TCPIPUtils extracts its code,
                            // the local and peer endpoints and a reason text, and these go into
                            // the session table under the two TCP/IP message IDs. Otherwise the
                            // association error is recorded with the calling AE title.
                            if (ioException.InnerException is SocketException) {
                                // error messages which contain more than one message
                                uint[] messageIDArray = 
                                         new uint[] { FormatMessageID.MSpecificTCPIPResult, 
                                                      FormatMessageID.ESpecificTCPIPResult};
                                // and get as many properties as can be
                                // retrieved out of the exceptions
                                SocketException socketException = (SocketException)ioException.InnerException;
                                string[] endPointAddress;
                                string[] peerEndPointAddress;
                                string reasonDescription;
                                int socketErrorCode;
                                int error;
                                TCPIPUtils.GetSocketErrorDetails(socketException, null, 0, out socketErrorCode, out 
                                    error, out endPointAddress, out peerEndPointAddress, out reasonDescription);

                                SessionStoreUtils.AddMessageToSessionTable(sessionStoreID, socketErrorCode, error, endPointAddress, 
                                                                           peerEndPointAddress, reasonDescription, messageIDArray, 
                                                                           101);
                            }
                            else {
                                ConnectivityErrorSupport.UpdateSessionTableWithAssociationErrorDetailsSCU(incomingReasonCode, associateDescriptor.CallingAETitle, this.sessionStoreID, 101);
                            }
                        }
                    }
                }
                else {
                    // Without a descriptor, the failure is recorded as a connectFailed message
                    // that carries only the IOException text.
                    string processID = sessionStoreID;
                    SessionStoreUtils.AddMessageToSessionTable(processID, LogEvent.connectFailed, new string[] { ioException.Message }, null, 
                                                               101);
                }

                // An association that did come up is aborted before Reset; this Abort override
                // also sets stopRequested.
                if (Associated) {
                    // tear down connection
                    Abort();
                } 
                
                // Reset runs before the throw, so the instance is left in its reset state; in this
                // class Reset also drops the expression factory.
                Reset();
                // and throw that exception to the one who calls
                throw new NoConnectionException(messageBuffer.ToString(), ioException, newError, subErrorCode);
            }

            this.BulkDataFactory = this.bulkDataFactory;

            // read the retry settings from the configuration
            uint numberOfRetries = 0;
            // Retry count from the configuration. An absent attribute counts as 0, giving one
            // attempt; a configured value of 2 gives maxNumberOfAttempts 3.
            IUInt32 retriesValue = (IUInt32)ConfigUtil.GetConfigAttributeValue(this.configurationData, 0x30011411u, false);
            if (retriesValue != null) {
                numberOfRetries = retriesValue.Value;
            }
            this.maxNumberOfAttempts = 1 + numberOfRetries;

            // An absent attribute leaves the current field value in place. Either way the value is
            // then multiplied by 1000, so 5 becomes 5000 for Thread.Sleep.
            IUInt32 waitBetweenRetriesValue = (IUInt32)ConfigUtil.GetConfigAttributeValue(this.configurationData, 0x30011412u, false);
            if (waitBetweenRetriesValue != null) {
                this.waitBetweenRetries = waitBetweenRetriesValue.Value;
            }
            // configured in seconds, used in milliseconds
            this.waitBetweenRetries *= 1000;

            IUInt32 waitBeforeAssociatingValue = (IUInt32)ConfigUtil.GetConfigAttributeValue(this.configurationData, 0x3001143Au, false);
            if (waitBeforeAssociatingValue != null) {
                this.waitBeforeAssociatingForRetry = (int)waitBeforeAssociatingValue.Value;
            }
            // A zero or negative result falls back to 10, so re-association on a retry always gets
            // a positive wait.
            if (this.waitBeforeAssociatingForRetry <= 0) {
                if (LogEvent.dicomConnection.IsOn) {
                    Log.LogInfo(LogEvent.dicomConnection, "WaitBeforeAssociatingForRetry is set to less than zero, Re-setting it to default 10 seconds");
                }
                this.waitBeforeAssociatingForRetry = 10;
            }
            return this;
        }
        
        /// <summary>
        /// Returns a data object for a ROID. A ROID starting with the reference marker is handed to
        /// the move-SCU/store-SCP controller for retrieval. Any other ROID is turned into a
        /// parent-linked chain of data objects, and the deepest member of the chain is returned.
        /// </summary>
        public virtual IPersistentDataObject AccessObject(string roid) {
            // A null ROID is reported as a bad-argument FailException rather than failing in the
            // string comparison below.
            if (roid == null) {
                FailException fe = new FailException("Cannot access object when roid = null.");
                fe.ErrorCode = ErrorConstants.BadArgumentErrorCode;
                fe.SubErrorCode = 4097;
                throw fe;
            }

            // Example: a ROID of "<ref>1.2.3" is looked up as "1.2.3".
            if (String.Compare(roid, 0, "<ref>", 0, 4) == 0) {
                roid = roid.Substring(5, (roid.Length - 5));

                IPersistentDataObject retrievedObject = null;

                // CheckConnection throws while another operation holds the controller, so this
                // lookup cannot interleave with that operation.
                CheckConnection();
                // A different or missing controller is replaced by a fresh move-SCU/store-SCP
                // controller, whose initializer marks it busy; an existing one is reused and
                // marked busy here. Both paths clear the flag in finally, so a failed retrieval
                // does not leave the connection blocked.
                if (this.controller == null || !(this.controller is DICOMMoveSCUStoreSCPController)) {
                    this.controller = InitializeMoveSCUStoreSCPController();
                    try {
                        retrievedObject = ((IDataAccess)this.controller).AccessObject(roid);
                    }
                    finally {
                        this.controllerInUse = false;
                    }
                }
                else if (this.controller != null && this.controller is DICOMMoveSCUStoreSCPController) {
                    this.controllerInUse = true;

                    try {
                        retrievedObject = ((IDataAccess)this.controller).AccessObject(roid);
                    }
                    finally {
                        this.controllerInUse = false;
                    }
                }
                this.controllerInUse = false;
                return retrievedObject;
            }
            else {
                // build, based on the given ROID, the needed chain of dataobjects

                // 1. determine the highest level ROID belongs to
                int roidLevel = DICOMROIDConvert.GetHierarchyLevel(roid, this.IsStudyRootModelActive);

                // 2. find key values and roids
                IPersistentDataObject parentDataObject = null;
                IPersistentDataObject thisDataObject = null;
                // Row 0 holds the unique key value for each level and row 1 the ROID of the object
                // at that level, indexed from 0 up to roidLevel.
                string[][] hierarchyKeysAndRoids = DICOMROIDConvert.GetHierarchyKeysAndROIDS(roid, roidLevel);
                // Builds from the top level down. Each object gets the previous one as parent and
                // copies its attributes, so the returned object carries the keys of all levels
                // above it. Every pass reads IsStudyRootModelActive, which runs CheckConnection
                // and puts a Find SCU in the controller slot.
                for (int level = 0; level <= roidLevel; level++) {
                    string dataObjectType = DICOMROIDConvert.roidObjectTypes[level];
                    uint uniqueTag = DICOMROIDConvert.roidUniqueTags[level];
                    string uniqueKeyValue = hierarchyKeysAndRoids[0][level];
                    string objectRoid = hierarchyKeysAndRoids[1][level];
                    // With the study-root model active, no level-0 object is created; its key is
                    // written into the level-1 object as patient ID instead.
                    if (level == 0 && this.IsStudyRootModelActive) {
                        continue;
                    }
                    thisDataObject = (IPersistentDataObject)contextBroker.CreateInstance("IPersistentDataObject");
                    ((IPersistentDataObjectInit)thisDataObject).Init(dataObjectType, this.Dictionary, objectRoid);
                    ((IDICOMNetworkHierarchicalDataObject)thisDataObject).Connection = this;

                    // A level without a key value gets no unique-tag attribute, but its object is
                    // still created with its ROID.
                    if (uniqueKeyValue != null) {
                        ((IDataObjectWriteAccess)thisDataObject).SetString(uniqueTag, 15, -1, uniqueKeyValue);
                    }
                    if (parentDataObject != null) {
                        ((IHierarchicalDataObjectModify)thisDataObject).Parent = parentDataObject;
                        ((IPkgDataObject)thisDataObject).CopyFrom(parentDataObject);
                    }
                    // Example, study root with roidLevel 2: level 0 is skipped, the level-1 object
                    // has no parent but gets the level-0 key as patient ID, and the level-2 object
                    // is linked to it and copies the level-1 object's attributes.
                    if (level == 1 && this.IsStudyRootModelActive && hierarchyKeysAndRoids[0][0] != null) {
                        uniqueKeyValue = hierarchyKeysAndRoids[0][0];
                        uniqueTag = DICOMUniqueTags.patientID;
                        ((IDataObjectWriteAccess)thisDataObject).SetString(uniqueTag, 15, -1, uniqueKeyValue);
                    }
                    parentDataObject = thisDataObject;
                }
                // For roidLevel 0 under the study-root model the loop creates nothing, so null is
                // returned.
                return thisDataObject;
            }
        }

        /// <summary>
        /// Always builds a new move-SCU/store-SCP controller, which replaces the current one, and
        /// passes the whole list to it. The busy flag set by the initializer is left as it is.
        /// </summary>
        public virtual IList AccessObjects(IList roidCltn) 
        {
            this.controller = InitializeMoveSCUStoreSCPController();
            return ((IDataAccess)this.controller).AccessObjects(roidCltn);
        }

        /// <summary>
        /// IDataQueryExpressionFactory 
        /// </summary>

        public virtual IDataQueryExpressionFactory DataQueryExpressionFactory {
            get {
                return this.expressionFactory;
            }
        }

        #region IDataQueryEvaluate Members

        /// <summary>
        /// Evaluate IDataQueryEvaluate
        /// </summary>

        public virtual IList Evaluate(IDataQuery dataQuery) {
            // CheckConnection() included in EvaluateRestrictedDomain
            CheckConnection();
            // Passes null as the domain, so the Find SCU evaluates the query without a ROID list.
            return EvaluateRestrictedDomain(dataQuery, null);
        }

        #region IDataQueryEvaluateRestrictedDomain Members
        /// <summary>
        /// This method evaluates newly created row-data queries within the scope of several restricted ROIDs.
        /// </summary>
        /// <param name="dataQuery">DataObjectQuery</param>
        /// <param name="domain">ROIDs</param>
        /// <returns>list of IHierarchicalDataObject</returns>
        public virtual IList EvaluateRestrictedDomain(IDataQuery dataQuery, IList domain) {
            CheckConnection();
            // check, whether the underlying controller is already initialized
            if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                // Any controller other than a Find SCU is replaced. InitializeFindSCU returns null
                // when no Find SOP class is associated.
                this.controller = InitializeFindSCU();
            }

            IList queryResult = null;

            try {
                //Now we need to make a decision as to whether we should retry the request
                //on an SocketException
                //Max number of attempts has to be at least 1
                Boolean retryMe;

                // Retry loop of the same form as in PushObject, Create, Set, Commit and Perform.
                // The attempt counter is reset, each pass is counted, only IOException is retried,
                // and ForceReassociate is cleared after every pass. With maxNumberOfAttempts 3,
                // the first two IOExceptions are followed by retries and the third is rethrown.
                ResetNumberOfAttempts();
                do {
                    StartNewAttempt();
                    try {
                        queryResult = ((IDataQueryEvaluate)this.controller).EvaluateRestrictedDomain(dataQuery, domain);
                        retryMe = false;
                    }
                    catch (IOException) {
                        retryMe = this.ShouldRetryRequest;
                        if (!retryMe) {
                            // after exhausting the retry process obey the exception being thrown
                            throw;
                        }
                        //else continue to the next loop
                    }
                    finally {
                        FinishAttempt();
                    }
                } while (retryMe);
            }
            catch (DICOMPeerException) {
                // The remote side responded with some error code or by a primitive
                // (but not with an IOExceptin, which would be thrown by the called method)
                // We need to release (thus leaving the Connection open), since the service user should be able to
                // retry the same request again, or to try a different request.
                controllerInUse = false;
                throw;
            }
            catch (NotPresentException) {
                // A NotPresentException is handled like a peer error: the busy flag is cleared,
                // the association kept and the exception rethrown.
                controllerInUse = false;
                throw;
            }
            catch (SystemException) {
                // In .NET IOException derives from SystemException, so an IOException left after
                // the last retry lands here. The association is aborted with reason 0 and the
                // exception is rethrown unchanged.
                Abort((byte)0);
                throw;
            }
            catch (Exception e) {
                // Any other exception is logged, aborts the association and is rethrown wrapped in
                // a FailException with code 4097.
                Log.LogUserRecoverableError(LogEvent.Internal, 
                    "Connection error while evaluating the Restricted Domain, " +
                    "Caught exception: " + e.GetType().FullName, e);
                Abort((byte)0);
                throw new FailException("evaluateRestrictedDomain", e,
                                        4097);
            }

            // Each result is pointed back at this connection; the cast requires every element to
            // implement IDICOMNetworkHierarchicalDataObject.
            if (queryResult != null) {
                int size = queryResult.Count;
                for (int n = 0; n < size; n++) {
                    IDICOMNetworkHierarchicalDataObject dataObject = (IDICOMNetworkHierarchicalDataObject)queryResult[n];
                    dataObject.Connection = this;
                }
            }
            // Outside intermediate mode the query is complete here. The busy flag is cleared, and
            // a null result is treated as a failed exchange: the association is aborted and a
            // FailException with code 4097 is thrown. In intermediate mode the flag is left as it
            // is.
            if (!this.intermediateQueryResultMode) {
                // if queryResult == null -> Abort!!!
                this.controllerInUse = false;
                if (queryResult == null) {
                    Abort((byte)0);
                    FailException fe = new FailException("Abort");
                    fe.ErrorCode = 4097;
                    throw fe;
                }
            }
            return queryResult;
        }
        #endregion

        #endregion

        #region NextIntermediateQueryResult Members
        /// <summary>
        /// This method returns (if available) the next intermediate query result
        /// </summary>
        public virtual IHierarchicalDataObject NextIntermediateQueryResult {
            // The controller must already be a Find SCU; otherwise LogSCUInUse throws a
            // FailException. The busy flag is set for the fetch and cleared before a result is
            // returned or a peer error is rethrown.
            get {
                if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                    LogSCUInUse();
                }
                this.controllerInUse = true;
                // Requires intermediate mode and a controller that supports it. Otherwise the flag
                // is cleared and the call ends in the FailException thrown by LogSCUInUse.
                if (this.intermediateQueryResultMode && this.controller is IIntermediateQueryResult) {
                    try {
                        IHierarchicalDataObject queryResult = ((IIntermediateQueryResult)this.controller).NextIntermediateQueryResult;
                        // A null result is returned as it is; only objects of the network
                        // hierarchical type are given this connection.
                        if (queryResult != null && queryResult is IDICOMNetworkHierarchicalDataObject) {
                            ((IDICOMNetworkHierarchicalDataObject)queryResult).Connection = this;
                        }

                        this.controllerInUse = false;
                        return queryResult;
                    }
                    catch (DICOMPeerException) {
                        // The remote side responded with some error code or by a primitive
                        // (but not with an IOExceptin, which would be thrown by the called method)
                        // We need to release (thus leaving the Connection open), since the service user should be able to
                        // retry the same request again, or to try a different request.
                        this.controllerInUse = false;
                        throw;
                    }
                    catch (SystemException) {
                        // System and connection failures abort the association with reason 0
                        // before being rethrown. Any other exception also aborts and is wrapped in
                        // a FailException with code 4096.
                        Abort((byte)0);
                        throw;
                    } 
                    catch (NoConnectionException) {
                        Abort((byte)0);
                        throw;
                    }
                    catch (Exception e) {
                        Abort((byte)0);
                        throw new FailException("getNextIntermediateQueryResult", e, 4096);
                    }
                }
                else {
                    this.controllerInUse = false;
                    LogSCUInUse();
                    return null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Marks the connection as stopped, so ShouldRetryRequest refuses further retries, then
        /// aborts in the base class with reason 0.
        /// </summary>
        public override void Abort() {
            this.stopRequested = true;
            Log.LogInfo(LogEvent.dicomConnection, "Abort requested");
            base.Abort((byte)0);
        }

        /// <summary>
        /// Same as Abort, except that the caller's reason byte is passed to the base class.
        /// </summary>
        public override void Abort(byte abortReason) {
            this.stopRequested = true;
            Log.LogInfo(LogEvent.dicomConnection, "Abort requested");
            base.Abort(abortReason);
        }

        /// <summary>
        /// Only sets the stop flag and logs. The association is left untouched; within this class
        /// the effect is that no further retry is made for any request.
        /// </summary>
        public override void Cancel() {
            this.stopRequested = true;
            Log.LogInfo(LogEvent.dicomConnection, "Cancel requested");
        }

        #region IIntermediateQueryResult Members
        /// <summary>
        /// Sets the mode for Find SCUs that InitializeFindSCU creates later and also switches an
        /// existing Find SCU controller, so this can be called before or after the first query.
        /// </summary>
        public virtual void SetIntermediateQueryResultMode() {
            this.intermediateQueryResultMode = true;
            if (this.controller != null && this.controller is DICOMFindSCU) {
                ((IIntermediateQueryResult)this.controller).SetIntermediateQueryResultMode();
            }
        }
        #endregion

        #region IQueryRootModel Members

        /// <summary>
        /// Patient root query model
        /// </summary>
        public virtual bool IsPatientRootModelActive {
            // Each query-model property ensures a Find SCU controller, reads the value from it and
            // clears the busy flag. When no Find SOP class is associated the controller is null,
            // the type test fails and false is returned.
            get {
                CheckConnection();
                // check, whether the underlying controller is already initialized
                if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                    this.controller = InitializeFindSCU();
                }
                bool retVal = false;
                if (this.controller is IDICOMQueryModels) {
                    retVal = ((IDICOMQueryModels)this.controller).IsPatientRootModelActive;
                }
                this.controllerInUse = false;
                return retVal;
            }
        }

        /// <summary>
        /// Study root query model
        /// </summary>
        public virtual bool IsStudyRootModelActive {
            // Also read in every loop pass of AccessObject, so each such read may create a Find
            // SCU and leaves the busy flag cleared.
            get {
                CheckConnection();
                if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                    this.controller = InitializeFindSCU();
                }
                bool retVal = false;
                if (this.controller is IDICOMQueryModels) {
                    retVal = ((IDICOMQueryModels)this.controller).IsStudyRootModelActive;
                }
                this.controllerInUse = false;
                return retVal;
            }
        }

        /// <summary>
        /// Patient study only query model.
        /// </summary>
        public virtual bool IsPatientStudyOnlyModelActive {
            // Same pattern; returns false when no Find SCU could be created.
            get {
                CheckConnection();
                if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                    this.controller = InitializeFindSCU();
                }
                bool retVal = false;
                if (this.controller is IDICOMQueryModels) {
                    retVal = ((IDICOMQueryModels)this.controller).IsPatientStudyOnlyModelActive;
                }
                this.controllerInUse = false;
                return retVal;
            }
        }

        /// <summary>
        /// Set the current activeRootModel
        /// </summary>
        public virtual string ActiveRootModel {
            // The value reaches only a Find SCU that implements IDICOMQueryModels; without one it
            // is dropped without an error.
            set {
                CheckConnection();
                if (this.controller == null || !(this.controller is DICOMFindSCU)) {
                    this.controller = InitializeFindSCU();
                }
                if (this.controller is IDICOMQueryModels) {
                    ((IDICOMQueryModels)this.controller).ActiveRootModel = value;
                }
                this.controllerInUse = false;
            }
        }
        #endregion

        #region ICancelDataQueryEvaluate memebers

        /// <summary>
        /// Does nothing without a controller and throws through LogSCUInUse when the controller is
        /// not a Find SCU. Otherwise the cancel timeout is applied to the connection, the cancel is
        /// sent, and the caller blocks in WaitForCancel until the controller is signalled or the
        /// reply timeout passes.
        /// </summary>
        public virtual void CancelDataQueryEvaluate() 
        {
            if (this.controller != null)
            {
                if (!(this.controller is DICOMFindSCU))
                {
                    LogSCUInUse();
                    return;
                }
                if (this.controller is ICancelDataQueryEvaluate)
                {   
                    
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutCancelEvaluate);
                    ((ICancelDataQueryEvaluate)this.controller).CancelDataQueryEvaluate();
                    WaitForCancel(RemoteCommands.CFind);
                }
            }
        }

        #endregion

        #region IDataSink Members

        /// <summary>
        /// Push
        /// </summary>
        public virtual void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl) {
            // A Store SCU is created when the current controller is anything else;
            // InitializeStoreSCU does not check the associated SOP classes.
            CheckConnection();
            // check, whether the underlying controller is already initialized
            if (this.controller == null || !(this.controller is DICOMStoreSCU)) {
                this.controller = InitializeStoreSCU();
            }
            try {
                // The inner block retries the write only on IOException; a FailException is
                // rethrown at once and never retried.
                try {
                    bool retryMe;

                    ResetNumberOfAttempts();
                    do {
                        StartNewAttempt();
                        try {
                            ((IDataObjectOutput)this.controller).WriteDataObject(dataObject);
                            retryMe = false;
                        }
                        catch (FailException) {
                            throw;
                        }
                        catch (IOException) {
                            retryMe = this.ShouldRetryRequest;
                            if (!retryMe) {
                                throw;
                            }
                        }
                        finally {
                            FinishAttempt();
                        }
                    } while (retryMe);
                }
                catch (Exception e) {
                    // Every failure is logged and recorded in the session table as pushFailed. The
                    // association is aborted unless the peer itself answered with an error, so a
                    // DICOMPeerException leaves it open for another push.
                    StringBuilder messageBuffer = new StringBuilder("Failed to push dataobject, exception: ");
                    messageBuffer.Append(e.Message);
                    String message = messageBuffer.ToString();
                    Log.LogInfoAlways(LogEvent.dicomRequest, message);
                    if (!(e is DICOMPeerException)) {
                        Abort((byte)0);
                    }

                    // Add message to SessionTable wrt all library logs
                    string processId = this.sessionStoreID;
                    SessionStoreUtils.AddMessageToSessionTable(processId, LogEvent.pushFailed, new string[] { e.Message }, null, 101);

                    // Error codes are adjusted so a failure never carries the success code. A
                    // FailException with the success code gets 4097 and is rethrown as the same
                    // object. An IOException is wrapped, with 4096 when the new wrapper carries
                    // the success code. Anything else is wrapped with 4097.
                    if (e is FailException) {
                        FailException fe = (FailException)e;
                        if (fe.ErrorCode == ErrorConstants.SucceededErrorCode) {
                            fe.ErrorCode = 4097;
                        }
                        throw;
                    }
                    else if (e is IOException) {
                        FailException fe = new FailException(message, e);
                        if (fe.ErrorCode == ErrorConstants.SucceededErrorCode) {
                            fe.ErrorCode = 4096;
                        }
                        throw fe;
                    }
                    else {
                        throw new FailException(message, e, 4097);
                    }
                }
            }
            finally {
                // Runs on success and failure alike. A Stop or StopForced push releases the
                // association when pushStopImpliesReleaseAssociation is set, and the busy flag is
                // always cleared so the next PushObject passes CheckConnection.
                if (this.pushStopImpliesReleaseAssociation) {
                    if ((transferControl == DataSinkTransferControl.Stop) ||
                        (transferControl == DataSinkTransferControl.StopForced)) {
                        ReleaseConnection("The last Object (of a sequence) is stored.");
                    }
                }
                this.controllerInUse = false;
            }
        }

        public virtual void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber,
                                    int transferControl, IBulkDataCluster dataCluster) {
            CheckConnection();
            throw new SystemException("Method is not implemented yet.");
        }

        /// <summary>
        /// Pushes each object as Continue, so no single push releases the association; the caller's
        /// transferControl is applied once after the loop. For example, three objects with Stop
        /// give three Continue pushes, then one release when pushStopImpliesReleaseAssociation is
        /// set. A null list returns after the connection check without pushing anything.
        /// </summary>
        public virtual void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl) {
            CheckConnection();
            if (dataObjects == null) {
                return;
            }
            int size = dataObjects.Count;
            for (int n = 0; n < size; n++) {
                IDataObject dataObject = (IDataObject)dataObjects[n];
                PushObject(dataObject, parentSequenceNumber, DataSinkTransferControl.Continue);
            }
            if (this.pushStopImpliesReleaseAssociation) {
                if ((transferControl == DataSinkTransferControl.Stop) ||
                    (transferControl == DataSinkTransferControl.StopForced)) {
                    ReleaseConnection("The last Object (of a sequence) is stored.");
                }
            }
            this.controllerInUse = false;
        }

        public virtual void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber,
                                                int transferControl, IBulkDataCluster dataCluster) {
            throw new SystemException("Method is not implemented yet.");
        }

        /// <summary>
        /// Closing the sink closes the whole repository connection.
        /// </summary>
        public virtual void CloseSinkConnection() {
            CloseRepositoryConnection();
        }
        #endregion

        #region IDICOMNCreateSCU
        public virtual IDataObject NCreateResponseData {
            get { return this.nCreateResponseData; }
        }

        public virtual ushort NCreateResponseStatus {
            get { return this.nCreateResponseStatus; }
        }

        /// <summary>
        /// Runs an N-CREATE through an N-CREATE SCU inside the shared retry loop and keeps its
        /// response data and status. InitializeCreateSCU does not set the busy flag. On success the
        /// controller is dropped, so the next request builds its own.
        /// </summary>
        public virtual void Create(IDataObject mppsData) 
        {
            CheckConnection();

            //check, whether the underlying controller is already initialized
            if(this.controller==null || !(this.controller is DICOMNCreateSCU))
            {
               this.controller = InitializeCreateSCU();
            }
                
            try
            {
                // there are two causes that the reqest can be retried here.
                // either the processing was too slow, and the peer closed the
                // channel from their perspective (causing a socket exception)
                // In the second situation the peer returned a partial reply.
                // All other anomalies cause eception.

                bool retryMe;

                ResetNumberOfAttempts();
                do {
                    StartNewAttempt();
                    try {
                        ((IDICOMNCreateSCU)this.controller).Create(mppsData);

                        this.nCreateResponseData      = ((IDICOMNCreateSCU)this.controller).ResponseData;
                        this.nCreateResponseStatus    = ((IDICOMNCreateSCU)this.controller).ResponseStatus;
        
                        retryMe = false;
                    }
                    catch (IOException) {
                        retryMe = this.ShouldRetryRequest;
                        if (!retryMe) {
                            throw;
                        }
                    }
                    finally {
                        FinishAttempt();
                    }
                } while (retryMe);
            }
            catch (IOException e) {
                // IOException occurrs in case of socket errors, abort is reasonable
                ReleaseConnection("Create Failed: Releasing Connection");
                // IOException and FailException both release the association with the same
                // message. The IOException is wrapped in a FailException that names its type, and
                // the FailException is rethrown. Other exceptions pass through without a release.
                throw new FailException("Create Failed: Releasing Connection, " +
                                        "Caught exception: " + e.GetType().FullName,
                    e);
            }
            catch (FailException)
            {
                ReleaseConnection("Create Failed: Releasing Connection");
                throw;
            }

            this.controller = null;
        }
            
        #endregion

        #region IDICOMNSetSCU
        public virtual IDataObject NSetResponseData { 
            get { return this.nSetResponseData; }
        }

        public virtual ushort NSetResponseStatus {
            get { return this.nSetResponseStatus; }
        }
       
        /// <summary>
        /// Same flow as Create, but for N-SET. On success both the busy flag and the controller are
        /// cleared.
        /// </summary>
        public virtual void Set(IDataObject mppsData, bool isFinal) 
        {
            CheckConnection();

            //check, whether the underlying controller is already initialized
            if(this.controller==null || !(this.controller is DICOMNSetSCU))
            {
               this.controller = InitializeSetSCU();
            }
                
            try
            {
                // there are two causes that the reqest can be retried here.
                // either the processing was too slow, and the peer closed the
                // channel from their perspective (causing a socket exception)
                // In the second situation the peer returned a partial reply.
                // All other anomalies cause eception.

                bool retryMe;

                ResetNumberOfAttempts();
                do {
                    StartNewAttempt();
                    try {
                        ((IDICOMNSetSCU)this.controller).NSet(mppsData);

                        this.nSetResponseData         = ((IDICOMNSetSCU)this.controller).ResponseData;
                        this.nSetResponseStatus       = ((IDICOMNSetSCU)this.controller).ResponseStatus;
                        retryMe = false;
                    }
                    catch (IOException) {
                        retryMe = this.ShouldRetryRequest;
                        if (!retryMe) {
                            throw;
                        }
                    }
                    finally {
                        FinishAttempt();
                    }
                } while (retryMe);
            }
            catch (IOException e) {
                // IOException occurrs in case of socket errors, abort is reasonable
                ReleaseConnection("Set Failed: Releasing Connection");
                throw new FailException("Set Failed: Releasing Connection, Caught exception: " +
                                        e.GetType().FullName,
                    e);
            }
            catch (FailException)
            {
                ReleaseConnection("Set Failed: Releasing Connection");
                throw;
            }

            this.controllerInUse=false;
            this.controller = null;
        }
        #endregion

        #region IDICOMMoveSCU
        /// <summary>
        /// Reuses a Move SCU controller or builds one through InitializeMoveSCU, which marks it
        /// busy, and returns the SCU's own result.
        /// </summary>
        public virtual bool Move (string movableROID, IString destinationAETitle)
        {
            CheckConnection();

            // check, whether the underlying controller is already initialized
            if (this.controller == null || !(this.controller is DICOMMoveSCU))
            {
                this.controller = InitializeMoveSCU();
            }
            // No retry happens here. controllerInUse is cleared even if the move throws.
            bool retVal;
            try {
                retVal = ((IDICOMMove)this.controller).Move(movableROID, destinationAETitle);
            }
            finally {
                this.controllerInUse = false;
            }
            return retVal;
        }

        /// <summary>
        /// Moves several ROIDs in one call with no retry. The busy flag is cleared only after
        /// MoveObjects returns normally.
        /// </summary>
        public virtual IList MoveObjects (string[] movableROIDs, IString destinationAETitle)
        {
            CheckConnection();

            // check, whether the underlying controller is already initialized
            if (this.controller == null || !(this.controller is DICOMMoveSCU))
            {
                this.controller = InitializeMoveSCU();
            }

            IList moveResultObjectList = ((IDICOMMove)this.controller).MoveObjects(movableROIDs, destinationAETitle);
            this.controllerInUse = false;
            return moveResultObjectList;
        }
        #endregion

        #region ICancelDICOMMove
        /// <summary>
        /// Mirrors CancelDataQueryEvaluate for C-MOVE. Without a controller nothing happens, and a
        /// controller that is not a Move SCU throws through LogSCUInUse. Otherwise the move-cancel
        /// timeout is applied, the cancel is sent and WaitForCancel blocks.
        /// </summary>
        public virtual void CancelMove ()
        {
            if(this.controller!=null)
            {
                if(!(this.controller is DICOMMoveSCU))
                {
                    LogSCUInUse();
                    return;             
                }
                if (this.controller is ICancelDICOMMove)
                {  
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutCancelMove);
                    ((ICancelDICOMMove)this.controller).CancelMove();
                    WaitForCancel(RemoteCommands.CMove);
                }
            }
        }
            
        /// <summary>
        /// Asks the move controller to abort, then aborts the whole association with reason 0 and
        /// sets the stop flag, so nothing further is retried.
        /// </summary>
        public virtual void AbortMove ()
        {
            if(this.controller!=null)
            {
                if(!(this.controller is DICOMMoveSCU))
                {
                    LogSCUInUse();
                    return; 
                }

                if (this.controller is ICancelDICOMMove)
                {  
                    ((ICancelDICOMMove)this.controller).AbortMove();

                    Abort();
                }
            }
        }
        #endregion

        #region IVerifyUsability
        /// <summary>
        /// Checks with an echo whether the connection is usable.
        /// </summary>
        public virtual bool VerifyUsability (out uint statusCode, out string statusText) 
        {
            // Reports the problems it checks for through statusCode and statusText instead of
            // throwing: no connection, a busy controller or no echo SCU each give code 4096. It
            // does not call CheckConnection, so a busy controller yields a status rather than an
            // exception.
            bool retVal = false;
            statusCode  = ErrorConstants.NoErrorCode;
            statusText  = "?";

            if(this.connection==null)
            {
                statusCode  = 4096;
                statusText  = "Connection is not established.";
                return retVal;
            }

            // if in use by other service user return previous error state
            if (this.controllerInUse)
            {
                statusCode  = 4096;
                statusText  = "SCU already in use for other operation.";
                return retVal;
            }

            // create or get scu
            try {
                // InitializeEchoSCU returns null when the association is broken or no verification
                // SOP class is associated. It fills statusText only in the first case, so the text
                // stays "?" when only the SOP class is missing. An exception leaves the previous
                // controller in place.
                this.controller = InitializeEchoSCU(ref statusText);
            }
            catch (Exception) {
                if (controller == null)
                {
                    statusCode  = 4096;
                    return retVal;
                }
            }
            if (this.controller == null)
            {
                statusCode  = 4096;
                return retVal;
            }

            // execute service
            retVal = ((IVerifyUsability)this.controller).VerifyUsability(out statusCode, out statusText);
            this.controllerInUse = false;
            return retVal;
        }
        #endregion

        #region IStorageCommit Members
        /// <summary>
        /// Does not throw from the commit exchange: an exception left after the retries is logged
        /// with its stack trace and reported as result 1 with a null item list. If building the SCU
        /// throws, AssociateConnection is run again and null is returned with result left at the
        /// no-error code; a failure of that re-association does propagate.
        /// </summary>
        public virtual IDataObject Commit (IDataObject[] requestArray, string transactionUID, out int result)
        {
            result = ErrorConstants.NoErrorCode;
            IDataObject itemList = null;
            CheckConnection();

            try
            {
                if(this.controller==null || !(this.controller is DICOMStorageCommitSCU))
                {
                    this.controller = InitializeStorageCommitSCU();
                }
            }
            catch(Exception)
            {
                AssociateConnection();
                return null;
            }
                
            // A null controller means the association is not verified or no storage-commit SOP
            // class is associated; the caller gets null and the no-error result code.
            if (this.controller == null)
            {
                return null;
            }
            try
            {
                // there are two causes that the reqest can be retried here.
                // either the processing was too slow, and the peer closed the
                // channel from their perspective (causing a socket exception)
                // In the second situation the peer returned a partial reply.
                // All other anomalies cause eception.

                bool retryMe;

                ResetNumberOfAttempts();
                do {
                    StartNewAttempt();
                    try {
                        itemList = ((DICOMStorageCommitSCU)this.controller).Commit(requestArray, transactionUID, out result);
                        retryMe = false;
                    }
                    catch (IOException) {
                        retryMe = this.ShouldRetryRequest;
                        if (!retryMe) {
                            throw;
                        }
                    }
                    finally {
                        FinishAttempt();
                    }
                } while (retryMe);
            }
            catch (Exception e)
            {
                Log.LogStackTrace(LogEvent.Internal, e);
                result = 1;
            }
            this.controllerInUse=false;
            return itemList;
        }
        #endregion

        #region IDICOMServiceSession
        /// <summary>
        /// Runs the service-session request through the shared retry loop. The busy flag is cleared
        /// in finally, and an exception left after the retries reaches the caller unchanged.
        /// </summary>
        public virtual int Perform (IDataObjectArray requestArray) 
        {
            CheckConnection();
            if (this.controller == null || !(this.controller is DICOMServiceSessionSCU))
            {
                this.controller = InitializeServiceSessionSCU();
            }
            int result = 0;

            // execute
            try {
                // there are two causes that the reqest can be retried here.
                // either the processing was too slow, and the peer closed the
                // channel from their perspective (causing a socket exception)
                // In the second situation the peer returned a partial reply.
                // All other anomalies cause eception.

                bool retryMe;
                ResetNumberOfAttempts();

                do {
                    StartNewAttempt();
                    try {
                        result = ((IDICOMServiceSession)this.controller).Perform(requestArray);
                        retryMe = false;
                    }
                    catch (IOException) {
                        retryMe = this.ShouldRetryRequest;
                        if (!retryMe) {
                            throw;
                        }
                    }
                    finally {
                        FinishAttempt();
                    }
                } while (retryMe);
            }
            finally {
                this.controllerInUse = false;
            }
            return result;
        }
        #endregion

        #region IDICOMStreamOutput members
        /// <summary>
        /// To store an image object directly from compressed bytes without prior un/deflate operation.
        /// </summary>
        /// <param name="byteStream">The byte storage pointer.</param>
        /// <param name="commandObject">The image object on which the storage is performed.</param>
        /// <param name="transferSyntaxUID">
        /// The transfer syntax UID "1.2.840.10008.1.2.4.80" for loss-less jpeg compression and "1.2.840.10008.1.2.4.50" 
        /// for lossy jpeg "1.2.2.840.10008.1.2.1" for uncompressed little endian encoding.
        /// </param>
        /// <returns>0 represents successful storage else some error code.</returns>
        public virtual int WriteStream(IByteInputStream byteStream, IDataObject commandObject, string transferSyntaxUID, string connectionID)
        {
            // Writes pre-encoded bytes through a Store SCU with no retry. A FailException is
            // rethrown as it is, without an abort. Any other exception is logged, aborts the
            // association with reason 0 and is wrapped with code 4097. The busy flag is cleared on
            // all paths.
            CheckConnection();
            // check, whether the underlying controller is already initialized
            if (this.controller == null || !(this.controller is DICOMStoreSCU))
            {
                this.controller = InitializeStoreSCU();
            }
            int retVal = 0;
            try 
            {
                retVal = ((IDICOMStreamOutput)this.controller).WriteStream(byteStream, commandObject, transferSyntaxUID, connectionID);
            }
            catch (FailException) 
            {
                throw;
            }
            catch (Exception e) 
            {
                StringBuilder messageBuffer = new StringBuilder("The dataobject can not be pushed. ");
                messageBuffer.Append("Caught exception: " + e.GetType().FullName);
                String message = messageBuffer.ToString();
                Log.LogInfoAlways(LogEvent.dicomRequest, message, e);
                Abort((byte)0);

                throw new FailException(message, e, 4097);
            }
            finally 
            {
                this.controllerInUse = false;
            }
            return retVal;
        }
        #endregion

        #region internal member functions
        
        /// <summary>
        /// Requires at least one associated SOP class and fails with a not-supported FailException
        /// otherwise. The dictionary factory receives the SOP list first. Only then is its
        /// root-model dictionary handed to the expression factory, which must already exist from
        /// ConnectToRepository.
        /// </summary>
        protected internal virtual void InitializeFactories() {
            IList supportedSOPs = AssociatedSOPs;
            if (supportedSOPs == null || supportedSOPs.Count == 0) {
                FailException fe = new FailException("No SOPs are associated");
                fe.ErrorCode = ErrorConstants.NotSupportedErrorCode;
                fe.SubErrorCode = InternalError.ErrorClusterID | InternalError.ENG_NOTSUB;
                throw fe;
            }
            // Initiating dtat dictionaries by query/retrieving SOP-Class UIDs (SERVICES)
            ((IDICOMNetworkDataDictionaryFactory)this.dictionaryFactory).SupportedSOPs = supportedSOPs;
            // Initiating expression factory   by query/retrieving SOP-Class UIDs (SERVICES)
            ((ISetDictionary)this.expressionFactory).Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
        }

        /// <summary>
        /// create AssociateDescriptor, check abstract syntaxes and configure 
        /// </summary>
        protected internal virtual IDICOMController InitializeFindSCU() {
            // The session table is created on first use, filling sessionStoreID and
            // isSessionIdOwner; Find SCUs and the Store SCU created later reuse that ID.
            if (this.sessionStoreID == null) {
                SessionStoreUtils.CreateSessionTable(this, null, out this.sessionStoreID, out this.isSessionIdOwner);
            }
            IList supportedSOPs = AssociatedSOPs;
            // The first associated SOP that matches any of the three Find SOP classes yields the
            // Find SCU, built the same way whichever one matched. When none matches, the AE titles
            // are logged and null is returned.
            for (int n = 0; n < supportedSOPs.Count; n++) {
                string supportedSOP = (string)supportedSOPs[n];
                if (supportedSOP.Equals(DICOMSOPConstants.dicomFindPatientRootSOPClassUID) ||
                    supportedSOP.Equals(DICOMSOPConstants.dicomFindStudyRootSOPClassUID) ||
                    supportedSOP.Equals(DICOMSOPConstants.dicomFindPatientStudyOnlySOPClassUID)) {
                    DICOMFindSCU findSCU = new DICOMFindSCU();
                    findSCU.SessionID = this.sessionStoreID;
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutFind);
                    // Connection includes setting the transfersyntax
                    findSCU.Connection = this.connection;
                    // set the Query SOP for the datadictionary with the active rootmodel
                    findSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
                    // Copies the current intermediate mode into the new SCU, which covers a
                    // SetIntermediateQueryResultMode call made before any Find SCU existed.
                    if (this.intermediateQueryResultMode) {
                        findSCU.SetIntermediateQueryResultMode();
                    }
                    bool isPatientRootModelActive = findSCU.IsPatientRootModelActive;
                    controllerInUse = true;
                    return findSCU;
                }
            }                
            LogAETitles(" have NO commonly supported Find SOP Classes.");        
            return null;
        }

        /// <summary>
        /// Reset
        /// </summary>
        protected internal override void Reset() {
            // Besides the base reset, the expression factory is dropped; a later connect recreates
            // it only while no connection object exists.
            base.Reset();
            this.expressionFactory = null;
        }

        /// <summary>
        /// A refused association becomes an IOException, so the IOException handling in
        /// ConnectToRepository produces the NoConnectionException with session-table details.
        /// </summary>
        private void AssociateConnection() {

            IDICOMAssociateDescriptor associateDescriptor = CreateAssociateDescriptor(); 
            IDICOMAssociate associate = (IDICOMAssociate)this.connection;
            if(!associate.Associate(associateDescriptor)) {
                throw new IOException("Association not established.");
            }

        }

        /// <summary>
        /// Initilaize the create SCU.
        /// </summary>
        /// <returns></returns>
        private IDICOMController InitializeCreateSCU() 
        {
            // Returns null when the association is not verified or no MPPS SOP class is
            // associated; no busy flag is set on any path.
            if (!VerifyAssociation()) {
                return null;
            }
            IList supportedSOPs = AssociatedSOPs;
            for (int n = 0; n < supportedSOPs.Count; n++)
            {
                string supportedSOP = (string) supportedSOPs[n];
                if (supportedSOP.Equals(DICOMSOPConstants.mppsSOPClassUID))
                {
                    DICOMNCreateSCU createSCU = new DICOMNCreateSCU();
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutCreate);
                    createSCU.Connection = this.connection;
                    createSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
                    return createSCU;
                }
            }
            LogAETitles(" have NO commonly supported Mpps SOP Class " + DICOMSOPConstants.mppsSOPClassUID);
            return null;
        }

        /// <summary>
        /// Initialize the set SCU.
        /// </summary>
        /// <returns></returns>
        private IDICOMController InitializeSetSCU()
        {
            // Same as InitializeCreateSCU apart from the SCU type and the timeout setting used.
            if (!VerifyAssociation()) {
                return null;
            }
            IList supportedSOPs = AssociatedSOPs;
            for (int n = 0; n < supportedSOPs.Count; n++)
            {
                string supportedSOP = (string) supportedSOPs[n];
                if(supportedSOP.Equals(DICOMSOPConstants.mppsSOPClassUID))
                {
                    DICOMNSetSCU setSCU = new DICOMNSetSCU();
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutSet);
                    setSCU.Connection = this.connection;
                    setSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
                    return setSCU;
                }
            }
            LogAETitles(" have NO commonly supported Mpps SOP Classes " + DICOMSOPConstants.mppsSOPClassUID);
            return null;
        }

        /// <summary>
        /// Initailize the Move scu.
        /// </summary>
        /// <returns></returns>
        private IDICOMController InitializeMoveSCU() 
        {
            // Takes the first associated SOP that matches one of the three Move SOP classes. No
            // VerifyAssociation call is made here; CheckConnection verifies the association only
            // when no controller exists.
            IList supportedSOPs = AssociatedSOPs;
            for (int n = 0; n < supportedSOPs.Count; n++)
            {
                string supportedSOP = (string) supportedSOPs[n];
                if(supportedSOP.Equals(DICOMSOPConstants.dicomMovePatientRootSOPClassUID) || 
                                                supportedSOP.Equals(DICOMSOPConstants.dicomMoveStudyRootSOPClassUID) || 
                                                supportedSOP.Equals(DICOMSOPConstants.dicomMovePatientStudyOnlySOPClassUID))
                {
                    DICOMMoveSCU moveSCU = new DICOMMoveSCU();
                    // It will first check whether there is an on-going session table created during association establishment
                    // if connection can provide that session log Id only we pass to move it will be used during move scu;
                    // otherwise a new session log table will be created during move operation
                    if (this.connection is ISessionID) {
                        moveSCU.SessionID = ((ISessionID)this.connection).SessionID;
                    } 
                   
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutMove);
                    moveSCU.Connection = this.connection;
                    moveSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
                    // The move SCU reports progress to the listener held by this connection.
                    moveSCU.ProgressListener = progressListener;
                    controllerInUse=true;
                    return moveSCU;
                }
            }
            LogAETitles(" have NO commonly supported Move SOP Classes.");
            return null;
        }

        /// <summary>
        /// Initialize Echo SCU.
        /// </summary>
        /// <param name="statusText"></param>
        /// <returns></returns>
        private IDICOMController InitializeEchoSCU(ref string statusText) 
        {
            // A broken association gives null with the text "Association broken."; a missing
            // verification SOP class gives null with statusText unchanged.
            if (!VerifyAssociation()) {
                statusText = "Association broken.";
                return null;
            }
            IList supportedSOPs = AssociatedSOPs;

            for (int n = 0; n < supportedSOPs.Count; n++)
            {
                string supportedSOP = (string) supportedSOPs[n];
                if(supportedSOP.Equals(DICOMSOPConstants.dicomVerificationClassUID))
                {
                    DICOMEchoSCU echoSCU = new DICOMEchoSCU();
                    SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutEcho);
                    echoSCU.Connection = this.connection;
                    echoSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
                    controllerInUse=true;
                    return echoSCU;
                }
            }
            LogAETitles(" have NO commonly supported Echo SOP Classes.");
            return null;
        }

        /// <summary>
        /// Initialize Store SCU.
        /// </summary>
        /// <returns></returns>
        private IDICOMController InitializeStoreSCU() 
        {
            // No SOP class check is made: the Store SCU is built whenever requested and takes the
            // session ID that InitializeFindSCU may have created, which can still be null.
            DICOMStoreSCU storeSCU = new DICOMStoreSCU();
            SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutStore);
            storeSCU.Connection = this.connection;
            storeSCU.SessionID = this.sessionStoreID;
            storeSCU.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
            controllerInUse = true;
            return storeSCU;
        }

        /// <summary>
        /// Initialize Storage Commit SCU.
        /// </summary>
        /// <returns></returns>
        private IDICOMController InitializeStorageCommitSCU()
        {
            // Builds the storage-commit SCU only when the association is verified and the listed
            // SOP class UID is associated, then sets its reply timeout from the configuration.
            DICOMStorageCommitSCU commitSCU = null;
            if (!VerifyAssociation()) {
                return null;
            }
            IList supportedSOPs = AssociatedSOPs;
            for (int n = 0; n < supportedSOPs.Count; n++)
            {
                string supportedSOP = (string) supportedSOPs[n];
                if(supportedSOP.Equals("1.2.840.10008.1.20.1"))
                {
                    commitSCU = new DICOMStorageCommitSCU();
                    commitSCU.ConfigurationData = this.configurationData;
                    commitSCU.Connection = this.connection;
                    commitSCU.Dictionary = ((IDICOMGetDataDictionary)dictionaryFactory).RootModelDictionary;
                    controllerInUse = true;
                    break;
                }
            }
            if (commitSCU == null)
            {
                LogAETitles(" have NO commonly supported storage commit SOP Classes.");
                return null;
            }

            // How long to wait for response
            int waitTime;
            // A missing attribute gives the 60 fallback. A value of -1 leaves the SCU's Timeout
            // untouched, and a Timeout setter that throws turns the whole result into null.
            try {
                waitTime = DAIUtil.GetIntegerValue(this.configurationData, DAIDictionaryUtil.ConfigDictionary, 0x30011064u);
            }
            catch (NotPresentException) {
                waitTime = defaultStorageCommitMaxReplyWaitingTime;
            }
            if (waitTime != -1) {
                try {
                    commitSCU.Timeout=waitTime;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return commitSCU;
        }

        private IDICOMController InitializeServiceSessionSCU () {
            // Built without any association or SOP class check and marked busy.
            DICOMServiceSessionSCU scu = new DICOMServiceSessionSCU();
            SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutService);
            scu.Connection = this.connection;
            scu.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
            this.controllerInUse=true;
            return scu;
        }

        private IDICOMController InitializeMoveSCUStoreSCPController() {
            // Wraps a move SCU, which comes from InitializeMoveSCU and is null when no Move SOP
            // class is associated. Both initializers set the busy flag.
            DICOMMoveSCUStoreSCPController controller = new DICOMMoveSCUStoreSCPController();
            SetCommandSpecificTimeout(this.connection, this.configurationData, DICOMNetworkSCUDefaults.TimeoutMove);
            controller.Connection = this.connection;
            controller.Dictionary = ((IDICOMGetDataDictionary)this.dictionaryFactory).RootModelDictionary;
            IDICOMController move = InitializeMoveSCU();
            controller.Init(move);
            this.controllerInUse = true;
            return controller;
        }

        /// <summary>
        /// Gate run at the start of most service methods. Without a connection it throws
        /// NoConnectionException. Without a controller, the busy flag is cleared and the
        /// association is verified, with NoConnectionException on failure; when a controller exists
        /// the association is not checked here. A set busy flag ends in the FailException from
        /// LogSCUInUse.
        /// </summary>
        private void CheckConnection() {
            if (this.connection == null) {
                StringBuilder messageBuffer = new StringBuilder(this.formatClassName);
                messageBuffer.Append(" Connection is not established.");
                String message = messageBuffer.ToString();
                Log.LogUserRecoverableError(LogEvent.dicomConnection, message);
                throw new NoConnectionException(message);
            }

            if (this.controller == null) {
                this.controllerInUse = false;

                if (!VerifyAssociation()) {
                    StringBuilder messageBuffer = new StringBuilder(this.formatClassName);
                    messageBuffer.Append(" Verify Association failed.");
                    String message = messageBuffer.ToString();
                    Log.LogUserRecoverableError(LogEvent.dicomConnection, message);
                    throw new NoConnectionException(message);
                }
            }
            if (this.controllerInUse) {
                LogSCUInUse();
            }
        }

        #region ISetPresentationContext Members

        /// <summary>
        /// Write-only property: the array is stored in the base field presentationContextArray.
        /// </summary>
        public virtual IPresentationContext[] PresentationContexts {
            set {
                presentationContextArray = value;
            }
        }

        #endregion

        /// <summary>
        /// Always throws after logging. The message names the current controller through its
        /// ToString, and the FailException carries code 4097, so callers use it as a throw and not
        /// only as a log.
        /// </summary>
        private void LogSCUInUse() {
            StringBuilder messageBuffer = new StringBuilder(this.formatClassName);
            messageBuffer.Append(" SCU already in use for other operation: ");
            messageBuffer.Append((Object)this.controller);
            String message = messageBuffer.ToString();
            Log.LogUserRecoverableError(LogEvent.dicomConnection, message);
            FailException fe = new FailException(message);
            fe.ErrorCode = 4097;
            throw fe;
        }

        /// <summary>
        /// Resets the counter of attempts for a new request
        /// </summary>
        private void ResetNumberOfAttempts() {
            this.numberOfAttempts=0;
        }

        /// <summary>
        /// Between the request attempts reset the connection.
        /// </summary>
        private void StartNewAttempt(){
            // The increment is unchecked, so the counter wraps instead of throwing in a checked
            // build. For example, the second pass sets ForceReassociate and logs Retry# 1.
            unchecked {
                // Increment the number of attempts.
                this.numberOfAttempts++;
            }
            // From the second attempt on, the connection is told to re-associate, waiting
            // waitBeforeAssociatingForRetry first, before the request is sent again.
            if (this.numberOfAttempts > 1) {
                // a previous attempt was tried, let's reset
                // the connection.

                // In either case of failure (e.g. when the server was too slow
                // to process the request, or when the partial response from
                // the server terminated the request too early) re-association is needed.

                ((IDICOMForceReassociate)this.connection).ForceReassociate=true;
                ((IDICOMForceReassociate)this.connection).WaitBeforeAssociatingForRetry = waitBeforeAssociatingForRetry;

                Log.LogInfoAlways(LogEvent.dicomConnection, "Network Request is being retried on IOexception.  Retry# " + (this.numberOfAttempts - 1));
            }
        }

        /// <summary>
        /// After a request attempt is complete, need to reset the flag which
        /// causes re-association.
        /// </summary>
        private void FinishAttempt(){
            ((IDICOMForceReassociate)this.connection).ForceReassociate=false;
        }

        /// <summary>
        /// Decides whether a connection attempt should be retried or not
        /// </summary>
        /// <returns>
        ///     true/false depending on configured values and number of attempts
        ///     already made.
        /// </returns>
        private bool ShouldRetryRequest{
            get {
                bool retVal=false;
                Log.LogInfo(LogEvent.dicomConnection, "Wait between retries set to (ms): " + waitBetweenRetries + " Max number of attempts: " + maxNumberOfAttempts);

                // Retries only while no Abort or Cancel was requested and fewer than
                // maxNumberOfAttempts attempts were made; with the default of one attempt, the
                // first IOException is rethrown. When a retry is allowed, the property sleeps
                // waitBetweenRetries milliseconds itself, so reading it delays the caller. An
                // interrupt during the sleep ends the wait early and still allows the retry.
                if (!stopRequested && this.numberOfAttempts < this.maxNumberOfAttempts) {
                    // Check the retry status here
                    retVal = true;
                    Log.LogInfo(LogEvent.dicomConnection, "Retry allowed");
                    try {
                        Thread.Sleep((int)this.waitBetweenRetries);
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
                else {
                     // otherwise do not retry
                    Log.LogInfoAlways(LogEvent.dicomConnection, "Abort/Cancel requested. So no retry allowed!!!");
                    retVal = false;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Blocks on the controller's monitor until another thread pulses the controller or the
        /// timeout passes; Monitor.Wait releases the lock while waiting. The descriptor's timeout
        /// is in seconds and is converted only when positive, so 30 becomes 30000 ms, while 0 or a
        /// negative value is passed on as it is.
        /// </summary>
        private void WaitForCancel(string request) {
            // wait for the notification that the reply was received or the request was aborted
            lock (this.controller) {
                IDICOMAssociateDescriptor assocDescr = ((IDICOMAssociate)this.connection).AssociateDescriptor;
                int specificCancelTimeout = assocDescr.SpecificReplyTimeout;      // seconds
                if (specificCancelTimeout > 0) {
                    specificCancelTimeout = specificCancelTimeout * 1000;         // milliseconds
                }
                try {
                    Monitor.Wait(this.controller, specificCancelTimeout);
                }
                catch (System.Threading.ThreadInterruptedException) {}
            }
        }

        #endregion

        /// <summary>
        /// Explicit interface setter; the value is kept in the base field associationContext.
        /// </summary>
        string IDICOMAssociationContext.AssociationUsage {
            set {
                this.associationContext = value;
            }
        }
    }
}
