using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Services;
using Zentevik.EvvaVex.Private.Interfaces.Services.SystemController;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;

using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;

using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;

using Zentevik.EvvaVex.Public.InformationModels;

using Zentevik.EvvaVex.Public.Interfaces.Job;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
	/// <summary>
	/// Coordinates the activities of data storage at the SCP for all
	/// the import dimse services. Its subcomponents include the
	/// reader Thread, the Association Layer and the DataAccess Layer.
	/// </summary>
    public sealed class SCPPerformer : Zentevik.EvvaVex.Private.Base.Job.Performer.Performer, IEnableReadNextRequest, ISetTCPIPConnection, IResourceUsage, IResourceControlStatus
	{
		/// <summary>
		/// Sets the state of the class for reading.
		/// </summary>
		private int readState;

		/// <summary>
		/// Denotes the state of the class when waiting.
		/// </summary>
		private const int scpPerformerStateWait = 0;

		/// <summary>
		/// Denotes the state of the class when reading.
		/// </summary>
		private const int scpPerformerStateRead = 1;

		/// <summary>
		/// Denotes the state of the class when reading-ahead.
		/// </summary>
		private const int scpPerformerStateReadahead = 2;

		/// <summary>
		/// Indicates whether the read thread should keep running.
		/// </summary>
		private bool readThreadActive = true;

		/// <summary>
		/// Lock object shared by the performer and its read thread.
		/// </summary>
		private object readLock = new object();

		/// <summary>
		/// Represents the extended command that is returned by the read thread.
		/// </summary>
		private IDaemonCmd extendedCmdRead;

		/// <summary>
		/// Represents the exception read by the read thread.
		/// </summary>
		private Exception readThreadException;

		/// <summary>
		/// Indicates that the extended command is obtained by the read thread.
		/// </summary>
		private bool extendedCmdAvailable;

		/// <summary>
		/// Indicates if Find is in progress, then <c> readThread </c> should call
		/// the Cancel Find functionality for processing C-CANCEL-FIND-RQ.
		/// </summary>
		private bool findInProgress;

		/// <summary>
		/// Indicates if Move is in progress, then <c> readThread </c> should call
		/// the Cancel Move functionality for processing C-CANCEL-MOVE-RQ.
		/// </summary>
		private bool moveInProgress;


		/// <summary>
		/// Individual network connection passed from the DORLELIOServiceListener module.
		/// Tightly knit with DIMSE Daemon module and other modules. Responsible for
		/// communication between the client and the SCP.
		/// </summary>
		internal ITCPIPNetworkConnection networkConnection;

		/// <summary>
		/// Pimsys destination connection that contains protocols like SP printing
		/// and implements the DORLELIO channel.
		/// </summary>
		private IDataRepositoryConnection destinationConnection;

		/// <summary>
		/// Pimsys source connection that contains protocols like SP Import and receives requests.
		/// </summary>
		private IDataSourceConnection sourceConnection;

		/// <summary>
		/// Source configuration data.
		/// </summary>
		private IDataObject sourceConfigData;

		/// <summary>
		/// Pimsys sink connection that can store data like Storing in DB object or file system object.
		/// </summary>
		private IDataSinkConnection sinkConnection;

		/// <summary>
		/// Sink configuration data.
		/// </summary>
		private IDataObject sinkConfigData;

		/// <summary>
		/// Instance of the Retrieve Manager class performs the C-Get Retrieve
		/// operation along with the association with the client.
		/// </summary>
		private SCPRetrieveDelegate retrieveDelegate;

		/// <summary>
		/// Instance of the Find Manager class that performs the C-Find
		/// operation along with the association with the client.
		/// </summary>
		private SCPFindDelegate findDelegate;

		/// <summary>
		/// Instance of the Move Manager class that performs the C-Move
		/// operation along with the association with the client.
		/// </summary>
		private SCPMoveDelegate moveDelegate;

		/// <summary>
		/// Instance of the N-ACTION class that performs the N-ACTION delegation.
		/// </summary>
		private SCPNActionDelegate nactionDelegate;

		/// <summary>
		/// Stores all the System driven service locators.
		/// </summary>
		private IBroker contextBroker;

		/// <summary>
		/// To store the dictionary that is got from sink.
		/// </summary>
		private IDataDictionary sinkDictionary;

		/// <summary>
		/// Indicates that its a Dicom Copy functionality.
		/// </summary>
		private bool dicomCopy;

		/// <summary>
		/// Indicates the associated Job Queue for Move C-Store on Transfer Tasks.
		/// </summary>
		private IJobQueue jobQueueForTransfer;

		/// <summary>
		/// The attributes (can be nested) for which progress is reported to the
		/// client.
		/// </summary>
		private int[] progressAttributes;

		/// <summary>
		/// Used by server to determine the type of job.
		/// </summary>
		private string jobType;

		/// <summary>
		/// Indicates that its a modality move as a Dicom Copy functionality.
		/// This flag is used only when the Out-params is set for Evidence documents on Move for populating the correct ObjectAccessPurpose.
		/// </summary>
		private bool moveAsDicomCopy;

		/// <summary>
		/// Indicates whether image Availability of a composite object Instance is suppress for a C-Find.
		/// </summary>
		private bool suppressMetaAttributesForQuery;

		/// <summary>
		/// Indicates the type of COM COm-port
		/// </summary>
		private string converterCOMCLSID;

		/// <summary>
		/// For giving a hint to the force read-ahead caller.
		/// </summary>
		private bool waitingForCommand;

		/// <summary>
		/// To indicate we have logged the audit message for this task.
		/// </summary>
		private bool isAudited;

        /// <summary>
        /// These settings are read from myWall in field initializers. They come before the static
        /// myWall field in text order, so whether that field is already assigned at that point
        /// depends on C# static initialization order.
        /// </summary>
        private bool forcePushExtension = Wall.GetBoolean(myWall, "forcePushExtension", false);
        private bool includeFixation = Wall.GetBoolean(myWall, "includeFixation", true);
        private bool favorMemoryOptimizeOverCPU = Wall.GetBoolean(myWall, "favorMemoryOptimizeOverCPU", false);
        /// <summary>
        /// configure whether to use BulkDataCluster.
        /// </summary>
        private bool useBulkDataCluster = Wall.GetBoolean(myWall, "useBulkDataCluster", true);
        /// <summary>
        /// configure whether to use BulkCluster at Source for BulkData Retrieval.
        /// </summary>
        private bool useBulkDataClusterPreferAtSource = Wall.GetBoolean(myWall, "useBulkDataClusterPreferAtSource", false);

        /// <summary>
        /// the final decision for useBulkDataClusterPreferAtSource.
        /// </summary>
        private bool useBulkDataClusterAtSourceSide = true;

        /// <summary>
        /// the final decision for useBulkDataClusterPreferAtSource.
        /// </summary>
        private bool useBulkDataClusterAtPushSide = true;

        /// <summary>
        /// BulkDataCluster shared by sources
        /// </summary>
        private string clusterLevelType;

        /// <summary>
        /// Throttling rate in kbps.
        /// </summary>
        private int throttlingRateInKbps = -1;

		/// <summary>
		/// Represent the lock object for the resource control mechanism.
		/// </summary>
		private object lockObjForResourceControl = new object();

		/// <summary>
		/// Set when the last resource control action was received.
		/// </summary>
		private DateTime? lastResourceCtrlActionTime = null;

		/// <summary>
		/// Denotes the last resource control action that was received.
		/// </summary>
		private string lastResourceCtrlAction;
		
        /// <summary>
        /// sessionId
        /// </summary>
        private string sessionStoreID;

        /// <summary>
        /// indicate is sessionId owner
        /// </summary>
        private bool isSessionIdOwner;        

		/// <summary>
		/// Resource control plugin instance.
		/// </summary>
		private IResourceControlPlugin resourceCtrlPlugin;

		/// <summary>
		/// Counts up the number of instances of the class.
		/// </summary>
		private static int numberOfInstances = 0;

		/// <summary>
		/// Configuration wall of this performer.
		/// </summary>
		private static Wall myWall = Wall.RootGetWall("SCPPerformer");

        /// <summary>
        /// Creates an instance of SCPPerformer class.
        /// </summary>
        public SCPPerformer()
            : base()
        {
            // The post-increment is not atomic, so instances built concurrently may share a
            // number. The number only labels log lines.
            int instanceNumber = numberOfInstances++;
            string instanceName = ToString();
            // Only the part of the type name after the last period is kept, so log prefixes read
            // like "SCPPerformer 3: ".
            int periodIndex = instanceName.LastIndexOf(".");
            if (periodIndex > 0)
            {
                instanceName = instanceName.Substring(periodIndex + 1);
            }
            name = instanceName + " " + instanceNumber + ": ";
            if (LogEvent.performer.isOn)
            {
                Log.LogInfo(LogEvent.performer, name + "creating SCPPerformer");
            }

            contextBroker = Broker.GetBroker("DORLELIO_DICOM");

        }

        /// <summary>
        /// Executes the data import functionality of the system by leveraging the
        /// sub-components of the SCP Performer class. This method formulates the
        /// appropriate response message to the client.
        /// </summary>
        protected override void ExecuteStep()
        {
            // InitializeSteps leaves sourceConnection null when the source or target ids are
            // missing or the source or target repository cannot be created. The step therefore
            // fails immediately.
            if (sourceConnection == null)
            {
                Log.LogNonRecoverableError(LogEvent.performer, name + "No repository connection present!");

                //should not have received job to execute at all!!!
                FailExecution(1);
                return;
            }

            if (LogEvent.performer.isOn)
            {
                Log.LogInfo(LogEvent.performer, name + "Trigger Reading extended command");
            }

            IDaemonCmd extendedCmdRead;
            int cmdType;

            lock (readLock)
            {
                // The condition is checked again after every wake-up, because pulses also come
                // from EnableRead, cancel, abort and shutdown. Monitor.Wait releases readLock,
                // which lets the read thread take it and publish a command.
                while (!extendedCmdAvailable && readThreadException == null && !CancelFlag && !AbortFlag)
                {
                    if (!extendedCmdAvailable)
                    {
                        // Each pass puts the read thread into plain Read state and wakes it, so it
                        // pulls exactly one command. Read state also makes the read thread skip a
                        // C-CANCEL that arrives with no operation running.
                        EnableRead(false);
                    }
                    try
                    {
                        if (LogEvent.performer.isOn)
                        {
                            Log.LogInfo(LogEvent.performer, name + "Start wait for thread " + readState);
                        }
                        Monitor.Wait(readLock);
                    }
                    catch (ThreadInterruptedException ie)
                    {
                        Log.LogNonRecoverableError(LogEvent.performer, name + "Unable to read the Command Request!", ie);
                        FailExecution(2);
                        return;
                    }
                }

                if (LogEvent.performer.isOn)
                {
                    Log.LogInfo(LogEvent.performer, name + "Done wait for thread");
                }
                // An exception from the read thread is rethrown here, so it fails the step on the
                // performer's thread.
                if (readThreadException != null)
                {
                    throw readThreadException;
                }
                // The command is taken under the lock and the shared slot is cleared. A later
                // read-ahead can then publish the next command without overwriting this one.
                extendedCmdRead = this.extendedCmdRead;
                this.extendedCmdRead = null;
                extendedCmdAvailable = false;
                waitingForCommand = false;
            }

            // A null command means the source had no further request. The audit record is written
            // once here, and isAudited stops ReleaseResources from writing it again. Completion
            // then moves one step past the current progress.
            if (extendedCmdRead == null)
            {
                if (LogEvent.performer.isOn)
                {
                    Log.LogInfo(LogEvent.performer, name + "No new request: finished");
                }

                // The retrieve delegate exists only if a C-STORE arrived on this association. That
                // is why flush and audit happen only when it is non-null.
                if (retrieveDelegate != null)
                {
                    retrieveDelegate.Flush();
                    retrieveDelegate.LogAuditRecord();
                    isAudited = true;
                }

                SetCompletion(Progress + 1);
                return;
            }

            try
            {
                cmdType = extendedCmdRead.CmdType;
            }
            catch (NotPresentException ne)
            {
                Log.LogNonRecoverableError(LogEvent.performer, name + "Command type does not exists!", ne);
                if (retrieveDelegate != null)
                {
                    retrieveDelegate.Flush();
                    retrieveDelegate.LogAuditRecord();
                    isAudited = true;
                }
                FailExecution(2);
                return;
            }

            // The contents of extendedCmdRead may not be of much use after the functions are over.
            // To be safe we create a new object. Hence, if there are any values to be referred after the functions are executed,
            // make a copy of it here.
            switch (cmdType)
            {
                case DICOMConstants.C_STORE_RQ:
                    jobType = "RETRIEVE";
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, name + "Command type is Retrieve");
                    }
                    // One delegate is reused for all C-STOREs on the association, and only the
                    // command is swapped. Its state carries across stores, as the single final
                    // Flush, audit record and ProgressObject show.
                    if (retrieveDelegate == null)
                    {
                        retrieveDelegate = new SCPRetrieveDelegate(extendedCmdRead, sourceConnection, sourceConfigData, sinkConnection, sinkConfigData, sinkDictionary, destinationConnection, dicomCopy, progressAttributes);
                    }
                    else
                    {
                        retrieveDelegate.ExtendedCommand = extendedCmdRead;
					}
					// The rate is read under the resource-control lock because Control can change
					// it from another thread. -1 means no throttling, and so no call is made.
					lock (lockObjForResourceControl)
					{
						if (throttlingRateInKbps != -1)
							retrieveDelegate.Throttle(throttlingRateInKbps);
					}
                    retrieveDelegate.Perform();
                    break;

                case DICOMConstants.C_FIND_RQ:
                    jobType = "FIND";
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, name + "Command type is Find");
                    }
                    if (findDelegate == null)
                    {
                        findDelegate = new SCPFindDelegate(this, extendedCmdRead, sourceConnection, destinationConnection, suppressMetaAttributesForQuery);
                    }
                    else
                    {
                        findDelegate.ExtendedCommand = extendedCmdRead;
                    }
                    // findInProgress is set under readLock because the read thread checks it under
                    // the same lock when a C-CANCEL arrives. Outside this window a cancel for a
                    // find is not forwarded.
                    lock (readLock)
                    {
                        findInProgress = true;
                    }
                    findDelegate.Perform();
                    lock (readLock)
                    {
                        findInProgress = false;
                    }
                    break;

                case DICOMConstants.C_MOVE_RQ:
                    jobType = "MOVE";
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, name + "Command type is Move");
                    }
                    if (moveDelegate == null)
                    {
                        moveDelegate = new SCPMoveDelegate(this, extendedCmdRead, sourceConnection, sinkConnection, sinkConfigData, destinationConnection, jobQueueForTransfer, moveAsDicomCopy, converterCOMCLSID);
                    }
                    else
                    {
                        moveDelegate.ExtendedCommand = extendedCmdRead;
                    }
                    // This is the same cancel window as for find. The read thread sets MoveCancel
                    // only while moveInProgress is true.
                    lock (readLock)
                    {
                        moveInProgress = true;
                    }
                    moveDelegate.Perform();
                    lock (readLock)
                    {
                        moveInProgress = false;
                    }
                    break;

            case DICOMConstants.C_ECHO_RQ:
                    jobType = "ECHO";
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, name + "Command type is Echo");
                    }
                    extendedCmdRead.Response = 0x0000;// just reply success
					break;

				case DICOMConstants.N_ACTION_RQ:
					jobType = "N_ACTION";
					if (LogEvent.performer.isOn)
					{
						Log.LogInfo(LogEvent.performer, name + "Command type is N-ACTION");
					}
					if (nactionDelegate == null)
					{
						// The source connection is cast to a repository connection, so N-ACTION
						// requires the source to implement that interface. Otherwise the cast
						// throws.
						nactionDelegate = new SCPNActionDelegate(extendedCmdRead, (IDataRepositoryConnection)sourceConnection, InParameters);
					}
					else
					{
						nactionDelegate.ExtendedCommand = extendedCmdRead;
					}
					nactionDelegate.Perform();
					break;

				case DICOMConstants.N_EVENT_REPORT_RQ:
					jobType = "EVENT_REPORT";
					if (LogEvent.performer.isOn)
					{
						Log.LogInfo(LogEvent.performer, name + "Command type is Event Report");
					}

					IDataObject cmdData = extendedCmdRead.RequestCommand;
					IDataObject dataData = null;
					// The data set is pulled from the source only when the command declares one.
					// If there is none, dataData stays null and UpdateOutParams leaves the out
					// parameters unchanged.
					if (DICOMNServiceUtil.CommandHasDataSet(cmdData))
					{
						IRequestDataRepositoryConnection pimsys = (IRequestDataRepositoryConnection)sourceConnection;
						dataData = pimsys.PullDICOMRequestData();
					}
					SCPNEventReportDelegate.Perform(cmdData, dataData, destinationConnection, InParameters);

                    // For a Comparison SOP Class to be successful, the nEventReport-rsp needs to contain the comparison result in attribute (0000,1020)
                    // which is EventTypeId in our implementation. In this the value is updated with the status requested in nEventReport-rq message.
                    String sopClassUid = DAIUtil.GetStringValue(cmdData, 2u);
					// The SOP Class UID is compared by exact ordinal string equality. Only this
					// class copies the event data into the out parameters as a response.
					if (!String.IsNullOrEmpty(sopClassUid) && sopClassUid.Equals("1.2.840.10008.1.20.1"))
					{
						UpdateOutParams(dataData);
					}

					extendedCmdRead.Response = 0x0000;// just reply success
					break;

                default:
                    if (LogEvent.performer.isOn)
                    {
                        Log.LogInfo(LogEvent.performer, name + "Terminating the connection with Client");
                    }

                    //Audit a audit log for this performer 
                    if (retrieveDelegate != null)
                    {
                        retrieveDelegate.Flush();
                        retrieveDelegate.LogAuditRecord();
                        isAudited = true;
                    }

                    // Any other command type ends the association. Clearing sourceConnection means
                    // a further ExecuteStep fails at once through the null check at the top, and
                    // ReleaseResources does not close the source connection a second time.
                    sourceConnection.CloseSourceConnection();
                    sourceConnection = null;
                    SetCompletion(Progress + 1);
                    break;
            }

            if (favorMemoryOptimizeOverCPU)
            {
                //Suggest garbage collection at the end of each step. 
                Zentevik.EvvaVex.Private.Base.Utilities.GarbageCollector.SuggestGC();
            }
        }

        /// <summary>
        /// Cancels the request of the external service. If the performer is
        /// waiting for a command, the waiting thread is woken up by calling
        /// <c>Monitor.PulseAll</c>.
        /// </summary>
        public override void CancelRequest()
        {
            base.CancelRequest();

            lock (readLock)
            {
                // A pulse is needed only while ExecuteStep may be blocked waiting for a command.
                // The wait loop then sees CancelFlag or AbortFlag and exits.
                if (waitingForCommand)
                {
                    Monitor.PulseAll(readLock);
                }
            }
        }

        /// <summary>
        /// Aborts the request of the external service. If the performer is
        /// waiting for a command, the waiting thread is woken up by calling
        /// <c>Monitor.PulseAll</c>.
        /// </summary>
        public override void AbortRequest()
        {
            base.AbortRequest();

            lock (readLock)
            {
                if (waitingForCommand)
                {
                    Monitor.PulseAll(readLock);
                }
            }
        }

        /// <summary>
        /// Destroys the objects used in the class. It is usually called after the
        /// class has completed its job.
        /// </summary>
        /// <param name="newStatus"/>
        protected override void ReleaseResources(int newStatus)
        {
            base.ReleaseResources(newStatus);

            // Status 2 skips all teardown, leaving the connections, delegates, read thread, plugin
            // registration and session table in place. Only the garbage-collection hint below
            // still runs.
            if (newStatus != 2)
            {
                if (resourceCtrlPlugin != null)
                {
                    resourceCtrlPlugin.Unregister(this);
                    resourceCtrlPlugin = null;
                }

                //when we are reading ahead and we are stopping, or when something goes awry,
                //close the sink and kill it along with the sourceConnection

                if (sinkConnection != null)
                {
                    // Closing the sink also drops destinationConnection, which may be the same
                    // object when no push extension is used.
                    sinkConnection.CloseSinkConnection();
                    sinkConnection = null;
                    destinationConnection = null;
                }

                if (sourceConnection != null)
                {
                    sourceConnection.CloseSourceConnection();
                    sourceConnection = null;
                }

                if (retrieveDelegate != null)
                {
                    // The audit record is written here only if no completion path in ExecuteStep
                    // already wrote it, so each task is audited at most once.
                    if (!isAudited)
                    {
                        retrieveDelegate.LogAuditRecord();
                    }

                    retrieveDelegate.DisposeConnectionPlguin();
                }

                retrieveDelegate = null;
                findDelegate = null;
                moveDelegate = null;

                // Clearing readThreadActive under the lock and pulsing wakes the read thread if it
                // is waiting, so it can exit. A read that is blocked in the pull ends only when
                // that call returns.
                lock (readLock)
                {
                    readThreadActive = false;
                    Monitor.PulseAll(readLock);
                }

                // collect session log
                SessionStoreUtils.LogAllMessagesInSessionTableToService(sessionStoreID, newStatus);

                // remove session when job complete soon
                if (isSessionIdOwner)
                {
                    SessionStore.Instance.RemoveSessionTable(sessionStoreID);
                    sessionStoreID = null;
                }
            }

            //suggest garbage collection after the job execution has ended. 
            Zentevik.EvvaVex.Private.Base.Utilities.GarbageCollector.SuggestGC();
        }

        /// <summary>
        /// Initializes the associated objects for data communication with the client
        /// and the data import to the SCP server. This method initializes
        /// components like the Retrieve Delegate and the Query manager and
        /// sets the read thread to wait for activation.
        /// </summary>
        protected override void InitializeSteps()
        {
            if (LogEvent.performer.isOn)
            {
                Log.LogInfo(LogEvent.performer, name + "Initializing the SCPPerformer ");
            }

            resourceCtrlPlugin = (IResourceControlPlugin)contextBroker.CreateInstance(typeof(IResourceControlPlugin).Name);
            if (resourceCtrlPlugin != null)
                resourceCtrlPlugin.Register(this);

            // A missing source id leaves sourceConnection null. ExecuteStep then fails instead of
            // reading requests, and no read thread is started.
            string pimsSysID = DAIUtil.GetStringValue(InParameters, 805380101u);
            if (pimsSysID == null)
            {
                Log.LogUserRecoverableError(LogEvent.performer, name + "Could not find pimSourceRepositoryId in Inparameters.");
                sourceConnection = null;
                return;
            }
            IDataRepositoryFactory repositoryFact = Factory.DataRepositoryFactory;
            IDataSource from = ((IDataSourceFactory)repositoryFact).CreateDataSource(pimsSysID);

            if (from == null)
            {
                Log.LogNonRecoverableError(LogEvent.performer, name + "Could not create source DataRepository");
                sourceConnection = null;
                return;
            }

            ((IBrokerContext)from).BrokerContext = "DORLELIO_DICOM_SCP"; // Set the Broker Context

            IConfiguration theSource = (IConfiguration)from;
            sourceConfigData = theSource.ConfigurationData;

            // The session table is created before any connection exists, so that its id can be
            // handed to the source, the destination and the sink.
            SessionStoreUtils.CreateSessionTable(this, InParameters, out sessionStoreID, out isSessionIdOwner);

            if (from is ISessionID)
            {
                ((ISessionID)from).SessionID = sessionStoreID;
            }

            IDataObjectWriteAccess tempObj = (IDataObjectWriteAccess)sourceConfigData;
            tempObj.SetString(805376089u, 15, 10, new string[] { pimsSysID });

            // The modified configuration and the network connection must be set on the source
            // before ConnectToSource. After that call the connection is already built.
            theSource.ConfigurationData = sourceConfigData;
            ((ISetTCPIPConnection)from).TCPIPConnection = networkConnection;

            theSource = null;

            sourceConnection = from.ConnectToSource();

            // set InParams
            if (sourceConnection is IInParamsConfiguration)
            {
                ((IInParamsConfiguration)sourceConnection).InParamsData = InParameters;
            }

            // ISessionID
            if (sourceConnection is ISessionID && sessionStoreID != null)
            {
                ((ISessionID)sourceConnection).SessionID = sessionStoreID;
            }

            //Target is the destination..
            string pimSysID = DAIUtil.GetStringValue(InParameters, 805380097u);
            if (pimSysID == null)
            {
                Log.LogUserRecoverableError(LogEvent.performer, name + "Could not find pimTargetRepositoryId in Inparameters.");
                // A missing target id also closes and clears sourceConnection, so ExecuteStep
                // fails even though the source has already been connected.
                sourceConnection.CloseSourceConnection();
                sourceConnection = null;
                return;
            }

            IDataRepository sinkRepository = repositoryFact.CreateDataRepository(pimSysID);
            if (sinkRepository == null)
            {
                Log.LogNonRecoverableError(LogEvent.performer, name + "Could not create DataRepository");
                // The source connection is closed and cleared here as well, because the read
                // thread is not started and ExecuteStep must fail instead of waiting.
                sinkConnection = null;
                sourceConnection.CloseSourceConnection();
                sourceConnection = null;
                return;
            }

            clusterLevelType = ConfigUtil.GetConfiguredBulkClusterLevel(pimSysID);

            if (sinkRepository is IGetDataDictionary)
            {
                sinkDictionary = ((IGetDataDictionary)sinkRepository).Dictionary;
            }
            sinkConfigData = null;
            try
            {
                ConfigurationAccessLayer config = Factory.ConfigurationAccessLayer;
                sinkConfigData = config.GetRepositoryDefinition(pimSysID);
            }
            catch (InitializationException)
            {
            }

            if (sinkDictionary != null && from is ISetUsageContext)
            {
                if (LogEvent.imageTransfer.isOn)
                {
                    Log.LogInfo(LogEvent.imageTransfer, "Telling source about target dictionary and config");
                }
                ((ISetUsageContext)from).SetACPImportContext(sinkDictionary, sinkConfigData);
            }

            destinationConnection = sinkRepository.ConnectToRepository();

            //DRR tell both sides about each other...
            if (sourceConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)sourceConnection).SetACPImportContext(sinkRepository, destinationConnection, sinkConfigData);
            }
            if (destinationConnection is ISetConnectionUsageContext)
            {
                ((ISetConnectionUsageContext)destinationConnection).SetACPExportContext((IDataRepository)from, (IDataRepositoryConnection)sourceConnection, null);
            }

            // set InParams
            if (destinationConnection is IInParamsConfiguration)
            {
                ((IInParamsConfiguration)destinationConnection).InParamsData = InParameters;
            }

            // ISessionID
            if (destinationConnection is ISessionID && sessionStoreID != null)
            {
                ((ISessionID)destinationConnection).SessionID = sessionStoreID;
            }

            sinkRepository = null;

            // Exactly one side uses the bulk cluster, or neither does. The source side is chosen
            // only when it is preferred, the cluster level is unset or "root" in any casing, and
            // both connections support it. In every other case with clustering on, the push side
            // uses it.
            if (!useBulkDataCluster)
            {
                useBulkDataClusterAtSourceSide = false;
                useBulkDataClusterAtPushSide = false;
            }
            else if (useBulkDataClusterPreferAtSource
                && (clusterLevelType == null || clusterLevelType.ToLower(CultureInfo.InvariantCulture).Equals("root"))
                && (sourceConnection is IConfigBulkDataFactory && destinationConnection is IBulkClusterFactory))//both can configured to BulkCluster mode and BulkData Cluster type is root
            {
                useBulkDataClusterAtSourceSide = true;
                useBulkDataClusterAtPushSide = false;
            }
            else
            {
                useBulkDataClusterAtSourceSide = false;
                useBulkDataClusterAtPushSide = true;
            }

            if (useBulkDataClusterAtSourceSide)
            {
                ((IConfigBulkDataFactory)sourceConnection).BulkDataFactory = new BulkDataFactoryFromCluster(null, (IBulkClusterFactory)destinationConnection, clusterLevelType);
            }

            string dicomCopyStr = DAIUtil.GetStringValue(InParameters, 805376195u);
            if (dicomCopyStr != null)
            {
                // Only the text "true" in any casing enables the flag. Any other value, or a
                // missing attribute, leaves it false.
                dicomCopy = dicomCopyStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
            }

            // Progress attributes are read only for non-copy imports. In a DICOM copy they stay
            // null, and AdjustOutParameters then keeps the default out parameters.
            if (!dicomCopy)
            {
                progressAttributes = DAIUtil.GetInt32ArrayValue(InParameters, 805376054u);
            }

            string moveAsDicomCopyStr = DAIUtil.GetStringValue(InParameters, 805377026u);
            if (moveAsDicomCopyStr != null)
            {
                moveAsDicomCopy = moveAsDicomCopyStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
            }

            string supressMetaAttrStr = DAIUtil.GetStringValue(InParameters, 805377126u);
            if (supressMetaAttrStr != null)
            {
                suppressMetaAttributesForQuery = supressMetaAttrStr.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE");
            }
            converterCOMCLSID = DAIUtil.GetStringValue(InParameters, 805376003u);

            // A push extension wraps the destination when it is forced, or when the destination
            // cannot act as a sink itself. Otherwise the destination is used directly as the sink.
            if (forcePushExtension || !(destinationConnection is IDataSinkConnection))
            {
                IPushExtension localSink = (IPushExtension)Broker.GetBroker("DEFAULT").CreateInstance(typeof(IPushExtension).Name);
                localSink.Init(destinationConnection, sinkConfigData, useBulkDataClusterAtPushSide, clusterLevelType);
                if (sinkDictionary != null && ConfigUtil.NeedTargetPushFiltering(sourceConfigData, sinkConfigData))
                {
                    localSink.Filtering(true, sinkDictionary);  // for fixFilter
                }
                sinkConnection = (IDataSinkConnection)localSink;
            }
            else
            {
                sinkConnection = (IDataSinkConnection)destinationConnection;
            }

            //ISessionID
            if (sinkConnection is ISessionID)
            {
                ((ISessionID)sinkConnection).SessionID = sessionStoreID;
            }

            // read requests from this point onwards are handled by an independent thread.
            ReadRequest readReq = new ReadRequest(this);
            // The read thread starts only after every connection is set up, because its first pull
            // uses sourceConnection.
            System.Threading.Thread readThread;
            readThread = ThreadUtil.CreateThread(new ThreadStart(readReq.Run));
            readThread.Name = Thread.CurrentThread.Name + "-ReadRequest";
            readThread.Start();
        }

        /// <summary>
        /// Sets the parameters of the performer.
        /// </summary>
        /// <param name="theInParameters">In parameters.</param>
        /// <param name="theProgress">Progress.</param>
        /// <param name="theRunMode">Run mode.</param>
        public override void SetStartValues(IDataObject theInParameters, int theProgress, PerformerRunMode theRunMode)
        {
            base.SetStartValues(theInParameters, theProgress, theRunMode);

            //we should get something, anyway, but we need the in parameters....
            if (theInParameters.HasAttribute(1074204674u))
            {
                int uniqueID = DAIUtil.GetInt32Value(theInParameters, 1074204674u);
                networkConnection = (ITCPIPNetworkConnection)ConnectionAccepter.GetHashedObject(uniqueID);// returns networkConnection since it is a connection object

                jobQueueForTransfer = (IJobQueue)ConnectionAccepter.GetHashedObject(uniqueID + 1);// returns queueHandle since it is a Queue object. Its hashed internally with 1 increments. Keep this INCR BY 1 passing to reader factory in DaemonCommSCPService.
                ConnectionAccepter.RemoveHashedObject(uniqueID);
                ConnectionAccepter.RemoveHashedObject(uniqueID + 1);
            }
        }

        /// <summary>
        /// Adjust the outparameters before return to TM.
        /// </summary>
        protected override void AdjustOutParameters()
        {
            IDataObject cmdToClient = OutParameters;
            if (cmdToClient == null)
            {
                cmdToClient = (IDataObject)contextBroker.CreateInstance(typeof(IDataObject).Name);
                cmdToClient.Init("DicomSCPPerformerOutParams");
            }
            // When progress is tracked, the delegate's progress object replaces the out parameters
            // entirely. Anything set earlier, such as by UpdateOutParams, is dropped.
            if (retrieveDelegate != null && progressAttributes != null)
            {
                cmdToClient = retrieveDelegate.ProgressObject;
            }
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)cmdToClient, 805376243u, jobType);
			OutParameters = cmdToClient;
		}

		/// <summary>
		/// Sets the network connection for the SCP Performer class.
		/// From the interface <c>ISetTCPIPConnection </c>.
		/// </summary>
		public ITCPIPNetworkConnection TCPIPConnection
		{
			set
			{
				networkConnection = value;
			}
		}

		/// <summary>
		/// Enables the performer to read the request. It can read only the Command
		/// Request or the Command and data request. From <c> IEnableReadNextRequest </c>.
		/// </summary>
		/// <param name="readAhead">Set to true for reading both the command
		/// and data request. Set to false for reading only the command request.
		/// </param>
		public void EnableRead(bool readAhead)
		{
			lock (readLock)
			{
				// update read state and readAhead flag
				if (readAhead)
				{
					readState = scpPerformerStateReadahead;
				}
				else
				{
					readState = scpPerformerStateRead;
				}
				// waitingForCommand tells CancelRequest and AbortRequest that a pulse is needed to
				// wake the performer.
				waitingForCommand = true;
				Monitor.PulseAll(readLock);
			}
		}

		/// <summary>
		/// Update out parameters
		/// </summary>
		private void UpdateOutParams(IDataObject rspData)
		{
			if (rspData != null)
			{
				IDataObject outparams = OutParameters;
				if (outparams == null)
				{
					outparams = DataItemsFactoryUtil.CreateIDataObject(null);
					outparams.Init(null);
				}

				IDataObject rspCMD = PIIMUtils.CreateSCResponse(rspData);
				DAIUtil.SetDataObjectArrayValue(outparams, 805377283u, new[] { rspCMD });

				OutParameters = outparams;
			}
		}

        /// <summary>
        /// Handles reading the DICOM request over the TCP/IP network.
        /// </summary>
        public class ReadRequest
        {
            //
            // Members
            //

            /// <summary>
            /// The execution instance of the SCPPerformer that it belongs to.
            /// </summary>
            private SCPPerformer scpPerformer;

            //
            // Methods
            //

            /// <summary>
            /// Parameterised constructor.  Keeps track of the instance of the
            /// SCPPerformer that it is associated with.
            /// </summary>
            /// <param name="inputSCPPerformer">
            /// The instance of the SCPPerformer that contains this instance
            /// of the ReadRequest thread.
            /// </param>
            public ReadRequest(SCPPerformer inputSCPPerformer)
            {
                scpPerformer = inputSCPPerformer;
            }

            /// <summary>
            /// Reads the DICOM request over the TCP/IP network.
            /// </summary>
            public virtual void Run()
            {
                int cmdType = -1;
                try
                {
                    while (scpPerformer.readThreadActive)
                    {
                        try
                        {
                            lock (scpPerformer.readLock)
                            {

                                if (!scpPerformer.readThreadActive)
                                {
                                    break;
                                }
                                // The thread waits only in the Wait state. In Read or ReadAhead it
                                // proceeds straight to pulling a command.
                                if (scpPerformer.readState == scpPerformerStateWait)
                                {
                                    if (LogEvent.performer.isOn)
                                    {
                                        Log.LogInfo(LogEvent.performer, "Start waiting in the Read Thread");
                                    }
                                    Monitor.Wait(scpPerformer.readLock);
                                }
                            }
                            // This is checked again after the wake-up because shutdown pulses the
                            // same lock.
                            if (!scpPerformer.readThreadActive)
                            {
                                break;
                            }
                        }
                        catch (ThreadInterruptedException ie)
                        {
                            Log.LogNonRecoverableError(LogEvent.performer, "InterruptedException while waiting readRequest.", ie);
                            throw new FailException("InterruptedException while waiting readRequest.", ie);
                        }

                        if (LogEvent.performer.isOn)
                        {
                            Log.LogInfo(LogEvent.performer, "Reading extended command");
                        }
                        // The pull runs outside readLock so that the performer can still take the
                        // lock while a read blocks on the network. The result is published to the
                        // performer only under the lock just below, through extendedCmdAvailable.
                        scpPerformer.extendedCmdRead = ((IRequestDataRepositoryConnection)scpPerformer.sourceConnection).PullDICOMRequestCommand();
                        lock (scpPerformer.readLock)
                        {
                            cmdType = -1;
                            if (scpPerformer.extendedCmdRead != null)
                            {
                                try
                                {
                                    cmdType = scpPerformer.extendedCmdRead.CmdType;
                                }
                                catch (NotPresentException ne)
                                {
                                    Log.LogNonRecoverableError(LogEvent.performer, "Command type does not exists!", ne);
                                    // With the thread marked inactive, the loop ends after this
                                    // pass. cmdType stays -1, so the command still reaches
                                    // ExecuteStep and fails there on its own CmdType read.
                                    scpPerformer.readThreadActive = false;
                                }
                            }

                            // In read-ahead state a request can arrive while a move or find is
                            // still running. A C-CANCEL stops whichever of the two is flagged in
                            // progress and is then dropped. Any other request is parked for the
                            // next ExecuteStep. In both cases the thread goes back to waiting.
                            if (scpPerformer.readState == scpPerformerStateReadahead)
                            {
                                if (cmdType == DICOMConstants.C_CANCEL_RQ)
                                {
                                    if (scpPerformer.moveDelegate != null && scpPerformer.moveInProgress)
                                    {
                                        if (LogEvent.performer.isOn)
                                        {
                                            Log.LogInfo(LogEvent.performer, "Cancelling the Move");
                                        }
                                        scpPerformer.moveDelegate.MoveCancel = true;
                                    }
                                    else if (scpPerformer.findDelegate != null && scpPerformer.findInProgress)
                                    {
                                        if (LogEvent.performer.isOn)
                                        {
                                            Log.LogInfo(LogEvent.performer, "Cancelling The Query");
                                        }
                                        scpPerformer.findDelegate.CancelFind = true;
                                    }
                                    scpPerformer.extendedCmdRead = null;
                                    scpPerformer.extendedCmdAvailable = false;
                                }
                                else
                                {
                                    // A null command is also published as available. ExecuteStep
                                    // treats a null command as the end of the association.
                                    scpPerformer.extendedCmdAvailable = true;
                                }
                                Monitor.PulseAll(scpPerformer.readLock);
                                scpPerformer.readState = scpPerformerStateWait;
                            }
                            else if (scpPerformer.readState == scpPerformerStateRead)
                            {
                                // In plain read state a C-CANCEL with nothing running is
                                // discarded. The state stays Read and the loop pulls again at
                                // once, so the performer keeps waiting for a real request.
                                if (cmdType == DICOMConstants.C_CANCEL_RQ)
                                {
                                    scpPerformer.extendedCmdRead = null;
                                    scpPerformer.extendedCmdAvailable = false;
                                }
                                else
                                {
                                    scpPerformer.extendedCmdAvailable = true;
                                    scpPerformer.readState = scpPerformerStateWait;
                                    Monitor.PulseAll(scpPerformer.readLock);
                                }
                            }
                        }
                    }
                }// End of try

                catch (Exception e)
                {
                    // Any failure is handed to the performer through readThreadException and a
                    // pulse. The performer's wait loop then ends and rethrows it on the job
                    // thread, not on this one.
                    Log.LogNonRecoverableError(LogEvent.performer, "Exception in readThread " + e, e);
                    lock (scpPerformer.readLock)
                    {
                        scpPerformer.readThreadException = e;
                        Monitor.PulseAll(scpPerformer.readLock);
                    }
                } // End of catch

                // This runs on every exit path, so a performer blocked in ExecuteStep is woken
                // whenever the read thread stops.
                lock (scpPerformer.readLock)
                {
                    scpPerformer.readThreadActive = false;
                    Monitor.PulseAll(scpPerformer.readLock);
                }
            }
        }

        /// <summary>
        /// Controls the node according to the action type.
        /// </summary>
        /// <param name="action">The action given to the resource controller.</param>
        public void Control(IResourceControlAction action)
		{
			bool resourceControlActionRecognized;

			lock (lockObjForResourceControl)
			{
				resourceControlActionRecognized = false;
				if (action.ActionType.Equals("Throttle", StringComparison.Ordinal))
				{
					lastResourceCtrlActionTime = DateTime.Now;
					lastResourceCtrlAction = "Throttle";

					if (Zentevik.EvvaVex.Private.Base.Utilities.IO.LogEvent.SuspendResume.isOn)
						Log.LogInfo(Zentevik.EvvaVex.Private.Base.Utilities.IO.LogEvent.SuspendResume, "Received throttle performer action, jobType = " + TaskIdentity);

					resourceControlActionRecognized = true;
					// The Rate property must hold a boxed int. Any other type makes the cast
					// throw. The rate is stored as well, so a C-STORE delegate created later is
					// throttled at its first store.
					throttlingRateInKbps = (int)((IDictionary<string, object>)action.Properties)["Rate"];
					if (retrieveDelegate != null)
					{
						Log.LogInfoAlways(LogEvent.performer, "The system is in acquisition mode. Network usage of import tasks will be restricted to " + throttlingRateInKbps + " kbps.");
						retrieveDelegate.Throttle(throttlingRateInKbps);
					}
				}
				else if (action.ActionType.Equals("UnThrottle", StringComparison.Ordinal))
				{
					lastResourceCtrlActionTime = DateTime.Now;
					lastResourceCtrlAction = "UnThrottle";

					if (Zentevik.EvvaVex.Private.Base.Utilities.IO.LogEvent.SuspendResume.isOn)
						Log.LogInfo(Zentevik.EvvaVex.Private.Base.Utilities.IO.LogEvent.SuspendResume, "Received throttle performer action, jobType = " + TaskIdentity);

					// -1 is the no-throttle marker that ExecuteStep checks before each store.
					throttlingRateInKbps = -1;
					resourceControlActionRecognized = true;

					if (retrieveDelegate != null)
					{
                        Log.LogInfoAlways(LogEvent.performer, "The system is no longer in acquisition mode. Import tasks will run normally.");
						retrieveDelegate.Unthrottle();
					}
				}

				// Unknown action types are only logged, and the last action and its time stay
				// unchanged.
				if (!resourceControlActionRecognized)
				{
					var txt = "The control action cannot be interpreted. No action taken";
					Log.LogFailed(LogEvent.SCPPerformer, txt);
				}
			}
		}

		/// <summary>
		/// Gets the task identity.
		/// </summary>
		public string TaskIdentity
		{
			get
			{
				return ("DicomSCP");
			}
		}

        /// <summary>
        /// Gets the last resource control action that was received.
        /// </summary>
		public string LastResourceControlAction
		{
			get
			{
				return lastResourceCtrlAction;
			}
		}

        /// <summary>
        /// Gets the timestamp when the last action was received.
        /// </summary>
		public DateTime? LastResourceControlActionTime
		{
			get
			{
				return lastResourceCtrlActionTime;
			}
		}
    }
}
