/*
 * Listens on one configured DICOM network endpoint on a background thread and hands each accepted
 * connection to an SCP session. A session runs either as a job on a configured scheduler queue or
 * as a directly started SCPPerformer. The constructor reads host, port, TLS settings, queue names
 * and the association limit from the import daemon's configuration, builds the network listener
 * and starts the accept loop in Run. Each connection passes a per-process throttle on untrusted or
 * previously flagged addresses, then must claim a slot from a counter guarded by scpResourcesSync.
 * The job or performer change callbacks give the slot back once the session ends, and connections
 * that get no slot are refused through a separate rejection thread.
 */
#region

using System;
using System.IO;
using System.Threading;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;

using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;
using Zentevik.EvvaVex.Public.Interfaces.Job.Queue;
using Zentevik.EvvaVex.Public.Interfaces.Job.Scheduler;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Performer
{
    /// <summary>
    /// Start listening for Network connections
    /// 
    /// </summary>
    public class ConnectionAccepter
    {
        /// <summary>
        /// Background thread running Run; created and started at the end of the constructor.
        /// </summary>
        private Thread connectionAccepterThread;
        /// <summary>
        /// Set by StopListening; ends the accept loop and keeps failures raised after it from being
        /// logged as errors.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Source of the job scheduler, asked again on every connection. Run also casts it to
        /// PMSDICOMSCPPerformer for the trust check on remote addresses.
        /// </summary>
        private IGetJobScheduler getScheduler;
        private IJobScheduler jobScheduler;
        /// <summary>
        /// Resolved by name on first use and then cached. While null, a session runs as a directly
        /// started SCPPerformer instead of a queued job.
        /// </summary>
        private IJobQueue queueForSCP;
        /// <summary>
        /// Cached like queueForSCP, and stored in the shared table next to each connection so the
        /// session can find it.
        /// </summary>
        private IJobQueue queueForTransfer;

        private IBroker contextBroker;
        private IDataObject importDeamon;
        private TCPIPNetwork network;
        /// <summary>
        /// Configured association limit after the MPPS adjustment in the constructor; zero means no
        /// limit.
        /// </summary>
        private int maxNrAssociations;
        /// <summary>
        /// Free slot count, starting at maxNrAssociations. With a limit of 4 it runs from 4 down to
        /// 0. With no limit it starts at 0 and goes negative, so -3 means three sessions running.
        /// </summary>
        private int scpResources;
        /// <summary>
        /// Always true here, so refused connections get a DICOM association reject rather than a
        /// plain close.
        /// </summary>
        private bool useDICOMRejectProtocol = true;
        private string queueNameForSCP, queueNameForTransfer;
        /// <summary>
        /// Seconds a refused connection may take to send its association request; replaced by the
        /// configured value when one is present.
        /// </summary>
        private uint artimTimeoutSeconds = 60; /* A-ASSOCIATE timeout: 60 seconds */
        private object scpResourcesSync = new Object();
        /// <summary>
        /// Milliseconds ClaimScpResource waits for a freed slot before refusing the connection.
        /// </summary>
        private int resourceTimeOut = 30000;

        // Audit Message Support
        private IAuditTrail auditTrailComponent;

        /// <summary>
        /// Configuration section for the job submission defaults read below.
        /// </summary>
        private static Wall myWall = Wall.RootGetWall("DICOMSCPPerformer");
        /// <summary>
        /// Configuration section holding the throttle thresholds read below.
        /// </summary>
        private static Wall attackWall = Wall.RootGetWall("DOSattack");

        /// <summary>
        /// Shared by all instances in the process; used only to number thread names and incremented
        /// once per constructor call.
        /// </summary>
        private static int numberOfInstances = 0;
        /// <summary>
        /// Next even key for the shared connection table, shared by all instances; reset to 0
        /// whenever the table is empty.
        /// </summary>
        private static int jobIndex = 0;
        /// <summary>
        /// Maps an even key to a session's connection and the following odd key to its transfer
        /// queue. CreateInParameters fills it; GetHashedObject and RemoveHashedObject read and
        /// empty it.
        /// </summary>
        internal static System.Collections.Hashtable connectionAndJobQueueHash = new System.Collections.Hashtable();
        /// <summary>
        /// Lets PreLoadDataDictionaries touch the dictionaries once per process.
        /// </summary>
        private static bool preLoadedDataDictionaries = false;

        /// <summary>
        /// Remote addresses flagged by the throttle, shared by all instances. Each constructor
        /// replaces it with a new empty list, and Run clears it after the configured list reset
        /// time passes with no flagged connection.
        /// </summary>
        private static System.Collections.Generic.IList<string> potentialAttacker = null;
        /// <summary>
        /// Count of flagged connections since the last reset; drives the tiers in GetDelay.
        /// </summary>
        private static int numberOfAttackAttempts = 0;
        /// <summary>
        /// Running mean of the gaps between flagged connections, updated by UpdateAttackData with
        /// integer division.
        /// </summary>
        private static int avgAttackTimeGap = 0; //this variable is in millisecond
        /// <summary>
        /// Time of the latest flagged connection; the safe-mode and reset timers in Run all measure
        /// from it.
        /// </summary>
        private static DateTime timeOfLastAttack = DateTime.Now;
        /// <summary>
        /// While set, every flagged connection is closed at once with no delay.
        /// </summary>
        private static bool safeModeOn = false;

        /// <summary>
        /// Throttle thresholds, read once per process with defaults. The safe-mode timeout is in
        /// minutes, the two reset times in hours, and the three counts are compared with the
        /// flagged-connection count in GetDelay.
        /// </summary>
        private static double safeModeTimeOut = Wall.GetDouble(attackWall, "SafeModeTimeOut", 30);
        // default 30 minutes
        private static double attackDataResetTime = Wall.GetDouble(attackWall, "AttackDataResetTime", 2);
        // default 2 hours
        private static double attackerListResetTime = Wall.GetDouble(attackWall, "AttackerListResetTime", 5);
        // default 5 hours
        private static int allowUnconfiguredConnections = Wall.GetInt(attackWall, "AllowConnections", 15);
        // default 15 connections are allowed to exceed but no delay in connection
        private static int delayedConnections = Wall.GetInt(attackWall, "DelayedConnections", 40);
        // default 40 connections are allowed to exceed but with delay in connection
        private static int safeModeLimit = Wall.GetInt(attackWall, "SafeModeLimit", 80);

        // default 80 connections are allowed to exceed and enter into Safe Mode

        // defaults for use when DMS is unavailable
        private static int priority = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetInt(myWall, "Priority", 100);
        /// <summary>
        /// Together with the priority above, these are the fixed values passed to SubmitContextJob
        /// for each queued session.
        /// </summary>
        private static string submitter = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetString(myWall, "Submitter", "PSC");
        private static int retainTime = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetInt(myWall, "RetainTime", 1800);
        /// <summary>
        /// Offsets in seconds added to the current time for a queued job's earliest and latest
        /// start. With the defaults 0 and 60, a job may start from now until one minute later.
        /// </summary>
        private static int earliestDateTimeFromNow = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetInt(myWall, "EarliestDateTimeFromNow", 0);
        private static int latestDateTimeFromNow = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetInt(myWall, "LatestDateTimeFromNow", 60);


        /// <summary>
        /// Key of this instance's session message table, built from the hash code.
        /// LogSessionToService flushes the table and sets this to null.
        /// </summary>
        private string sessionStoreID;


        #region helper functions
        /// <summary>
        /// Takes one slot and returns true, or returns false if none frees up within
        /// resourceTimeOut. With no limit the counter simply goes further negative. Otherwise it
        /// waits once on the monitor and checks once more, so a timeout or a wake with no free slot
        /// refuses the connection. Run calls this on the accept thread, so no other connection is
        /// accepted during the wait.
        /// </summary>
        private bool ClaimScpResource()
        {
            bool result;
            lock (scpResourcesSync)
            {
                if (maxNrAssociations <= 0 || scpResources > 0)
                {
                    scpResources--;
                    result = true;
                }
                else
                {
                    if (LogEvent.connectionAcceptor.isOn)
                        Log.LogInfo(LogEvent.connectionAcceptor, "Waiting for resources, time-out " + resourceTimeOut + " msec.");
                    try
                    {
                        // Wait releases the lock while waiting; FreeScpResource's Pulse wakes it
                        // early.
                        Monitor.Wait(scpResourcesSync, resourceTimeOut);
                    }
                    catch (ThreadInterruptedException)
                    { ;
                    }
                    // Checked again because Wait also returns on timeout or interrupt without any
                    // slot having been freed.
                    if (scpResources > 0)
                    {
                        if (LogEvent.connectionAcceptor.isOn)
                            Log.LogInfo(LogEvent.connectionAcceptor, "Resources available again.");
                        scpResources--;
                        result = true;
                    }
                    else
                        result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Gives back one slot and wakes one thread blocked in ClaimScpResource. Each successful
        /// claim is matched by one call, either from a failure path in Run or from a change
        /// callback.
        /// </summary>
        private void FreeScpResource()
        {
            lock (scpResourcesSync)
            {
                scpResources++;
                Monitor.Pulse(scpResourcesSync);
            }
        }

        /// <summary>
        /// Describes slot use for log lines. With no limit it negates the counter to show how many
        /// are running.
        /// </summary>
        private string ResourceInfo()
        {
            string result;
            lock (scpResourcesSync)
            {
                if (maxNrAssociations > 0)
                    result = "(free SCP Resources: " + scpResources + " of " + maxNrAssociations + ")";
                else
                    result = "(unlimited SCP resources, " + -scpResources + " now running)";
            }
            return result;
        }

        /// <summary>
        /// Closes a connection and ignores an IOException from the close.
        /// </summary>
        private static void CloseConnection(ITCPIPNetworkConnection connection)
        {
            try
            {
                ((IIOControl) connection).Close();
            }
            catch (IOException) { ;}
        }
        #endregion

        /// <summary>
        /// constructor..
        /// </summary>
        /// <param name="anImportDeamon">the repository asking for a connection accepter</param>
        /// <param name="runAsDaemon">if true, always accept, otherwise after form accepted request, perform-loop with hostname and port-number ends.</param>
        /// <param name="getJobScheduler">to find out 1) if premature socket close should be logged, and 2) to attach jobs to.</param>
        /// <exception cref="System.IO.IOException">when no ip address found, or no jobScheduler configured.</exception>
        public ConnectionAccepter(IDataObject anImportDeamon, bool runAsDaemon, IGetJobScheduler getJobScheduler)
        {
            // Each instance gets its own session message table keyed by its hash code.
            // LogSessionToService flushes and removes it on StopListening or when the listener
            // fails to open.
            this.sessionStoreID = GetHashCode().ToString();
            SessionStore.Instance.CreateSessionTable(sessionStoreID);

            // Post-increment, so the first instance is numbered 0 in its thread name.
            int instanceNr = numberOfInstances++;
            PreLoadDataDictionaries();

            getScheduler = getJobScheduler;
            contextBroker = Broker.GetBroker("DEFAULT");
            importDeamon = anImportDeamon;

            /* Fetch job queues. */
            potentialAttacker = new System.Collections.Generic.List<string>();

            queueNameForSCP = DAIUtil.GetStringValue(anImportDeamon, 805376242u);
            /* read it as a string from common attribute as that is the name we find in repository definition */
            queueNameForTransfer = DAIUtil.GetStringValue(anImportDeamon, 805376245u);

            string importRepositoryId = DAIUtil.GetStringValue(anImportDeamon, 805376086u);
            Log.LogInfo(LogEvent.connectionAcceptor,
                        "\nQueue for SCP: " + (queueNameForSCP == null ? "<<not configured>>" : queueNameForSCP) +
                        " and \nQueue for Transfer: " + (queueNameForTransfer == null ? "<<not configured>>" : queueNameForTransfer) +
                        " attached to " + importRepositoryId);


            // The repository definition found through this id supplies the ip, hostname, port,
            // timeout and TLS settings.
            string cRepositoryId = DAIUtil.GetStringValue(anImportDeamon, 805376134u);
            IConfigurationAccessLayer configurationAccessLayer = (IConfigurationAccessLayer) Factory.ConfigurationAccessLayer;
            IDataObject dicomStorage = configurationAccessLayer.GetRepositoryDefinition(cRepositoryId);
// ReSharper disable PossibleNullReferenceException
            string ip = DAIUtil.GetStringValue(dicomStorage, 805376048u);
            string hostname = DAIUtil.GetStringValue(dicomStorage, 805376049u);
// ReSharper restore PossibleNullReferenceException
            if (hostname == null && ip == null)
            {
                // At least one of hostname and ip is needed. When both are set, hostname is used.
                Log.LogUserRecoverableError(LogEvent.connectionAcceptor, "No ip address or hostname configured!");
                throw new IOException("No ip address or hostname configured!");
            }

            bool found = false;
            // found tells a missing value apart from a stored zero.
            int port = (int) DAIUtil.GetUInt32Value(dicomStorage, 805376041u, ref found);
            if (!found)
            {
                Log.LogUserRecoverableError(LogEvent.connectionAcceptor, "No port number configured!");
                throw new IOException("No port number configured!");
            }


            found = false;
            // Optional; without it the 60 second default stays.
            uint getTimeout = DAIUtil.GetUInt32Value(dicomStorage, 805376038u, ref found);
            if (found)
                artimTimeoutSeconds = getTimeout;

            try
            {
                string certChainPemFile;
                bool verifyPeer, sendCert;
                // GetTLSSecureInfo chooses between two listeners: a TLS one with the certificate
                // chain and peer options, or a plain TCP one.
                if (ConfigUtil.GetTLSSecureInfo(dicomStorage, out certChainPemFile, out verifyPeer, out sendCert))
                {
                    // TLS -> Transport Layer Security
                    network = new TCPIPNetwork(port, hostname == null ? ip : hostname, certChainPemFile,
                                                                          true, verifyPeer, sendCert, sessionStoreID);
                }
                else
                {
                    // IP -> Internet Protocol, no security
                    network = new TCPIPNetwork(hostname == null ? ip : hostname, port, sessionStoreID);
                }

            }
            catch (IOException)
            {
                // Flushes and removes the session table before rethrowing, because no accept
                // thread will start for this instance.
                LogSessionToService();
                throw;
            }

            found = false;
            maxNrAssociations = 0;
            // An absent value leaves 0, meaning unlimited.
            int getNrProcesses = DAIUtil.GetInt16Value(anImportDeamon, 805376051u, ref found);
            if (found)
                maxNrAssociations = getNrProcesses;

            if (maxNrAssociations < 0)
            {
                string msg = "Illegal config: Negative MAXIMUM_NR_ASSOCIATIONS " + maxNrAssociations;
                Log.LogUserRecoverableError(LogEvent.connectionAcceptor, msg);
                throw new IOException(msg);
            }

            // A limit of exactly 1 skips this block. For other values, the repository named by
            // this id is checked for the DICOMMediaRepository kind. If it matches, a value from
            // 13200 to 13299 is reduced by 13200 (13205 gives 5, 13200 gives 0, i.e. unlimited),
            // and any other value, including 0, is forced to 1.
            if (maxNrAssociations != 1)
            {
                // if this is an MPPS SCP, override the limit of 1.
                bool match = false;
                string receivedImagesRepositoryId = DAIUtil.GetStringValue(anImportDeamon, 805376135u);
                IDataObject receivedImages = null;
                if (receivedImagesRepositoryId != null)
                    receivedImages = configurationAccessLayer.GetRepositoryDefinition(receivedImagesRepositoryId);

                if (receivedImages != null)
                    match = receivedImages.IsKindOfType("DICOMMediaRepository");

                if (match)
                {
                    bool isMPPS = maxNrAssociations >= 13200 && maxNrAssociations <= 13299;
                    if (isMPPS)
                        maxNrAssociations -= 13200;
                    else
                    {
                        string nrMessAssoc = "unlimited";
                        if (maxNrAssociations != 0) nrMessAssoc = "configured value " + maxNrAssociations;
                        Log.LogInfoAlways(LogEvent.connectionAcceptor, "O V E R R U L I N G  MaximumNrAssociations from "
                            + nrMessAssoc + " to value 1.");
                        maxNrAssociations = 1;
                    }
                }
            }

            // The counter starts full; Run claims from it and the callbacks give back.
            scpResources = maxNrAssociations;
            connectionAccepterThread = ThreadUtil.CreateThread(Run);

            if (hostname != null)
                connectionAccepterThread.Name = "ConnectionAcceptor " + instanceNr + " [" + hostname + ":" + port + "]";
            else
                connectionAccepterThread.Name = "ConnectionAcceptor " + instanceNr + "[" + ip + ":" + port + "]";

            // Background, so the accept thread does not keep the process alive.
            connectionAccepterThread.IsBackground = true;
            connectionAccepterThread.Start();
        }

        /// <summary>
        /// Touches each dictionary property once per process under a lock on the type, so their
        /// load time falls in a constructor rather than in the first SCP session.
        /// </summary>
        private static void PreLoadDataDictionaries()
        {
            lock (typeof(ConnectionAccepter))
            {
                if (!preLoadedDataDictionaries)
                {
                    preLoadedDataDictionaries = true;

                    // trigger the MIP dictionary access to prevent waiting for its load-time within the SCP windows (notably: the first MPPS of the image transfer)
                    if (DAIDictionaryUtil.PIIMDictionary != null) { }
                    if (DAIDictionaryUtil.PIMDictionary != null) { }
                    if (DAIDictionaryUtil.DICOMDictionary != null) { }
                }
            }
        }
        /// <summary>
        /// waits for new connections on the Connectionnetwork
        /// if it receives a connections, and we have sutficient scp's left, it create an DicomSCPPerformer to handle it.
        /// if it receives a connections, and we have no scp's left, it rejects it.
        /// </summary>
        public virtual void Run()
        {
            /* 
             * Running until a PerformerRunOnce ends or the runAsDaemon flag
             * is true in which case we need a StopListening() being called.
             */

            // to handle 'use case' that ConnectionAccepter is created but thereafter abandoned.
            if (sessionStoreID == null)
            {
                // LogSessionToService sets sessionStoreID to null; if Run is entered after that, a
                // fresh table is made under the same key.
                sessionStoreID = GetHashCode().ToString();
                SessionStore.Instance.CreateSessionTable(sessionStoreID);
            }

            // Each pass accepts one connection, applies the throttle, claims a slot and resolves
            // the scheduler and queues. It then queues a job, starts a direct performer or refuses
            // the connection. The loop ends on stopped, an unexpected IOException, missing
            // repository ids or a failed direct start, and always goes on to StopListening.
            while (!stopped)
            {
                ITCPIPNetworkConnection incomingConnection = null;
                if (LogEvent.connectionAcceptor.isOn)
                    Log.LogInfo(LogEvent.connectionAcceptor, "Start listening " + ResourceInfo());

                try
                {
                    // Blocks until a client connects. The timers below are checked only when a
                    // connection arrives, so safe mode and the counters expire lazily.
                    incomingConnection = network.AcceptIncomingRequest();

                    // Measured from the previous flagged connection, before this one is counted.
                    TimeSpan diffTime = DateTime.Now.Subtract(timeOfLastAttack);
                    // Safe mode ends only after safeModeTimeOut minutes with no flagged
                    // connection, since each flagged connection moves the last-flagged time
                    // forward.
                    if (safeModeOn && diffTime.TotalMinutes >= safeModeTimeOut)
                    {
                        safeModeOn = false;
                        Log.LogInfo(LogEvent.connectionAcceptor, "SafeMode tunred OFF");
                    }
                    // With the defaults, the counters are cleared after 2 quiet hours and the
                    // flagged list after 5.
                    if (diffTime.TotalHours >= attackDataResetTime)
                    {
                        numberOfAttackAttempts = 0;
                        avgAttackTimeGap = 0;
                    }
                    if (diffTime.TotalHours >= attackerListResetTime)
                    {
                        potentialAttacker.Clear();
                    }

                    string ipAdd = null;
                    // Plain connections expose a Socket; TLS connections take the address from the
                    // TLS socket instead.
                    if (incomingConnection.Socket != null)
                    {
                        // The address is taken from the remote endpoint, without the port.
                        ipAdd = ((System.Net.IPEndPoint) incomingConnection.Socket.RemoteEndPoint).Address.ToString();
                    }
                    else
                    {
                        ipAdd = ((Zentevik.EvvaVex.Private.Base.Tls.TLSSocket) incomingConnection.TLSSocket).PeerAddress;
                    }
                    // A connection is flagged if its address was flagged before or the scheduler
                    // source does not trust it. Once listed, an address stays flagged, even if
                    // trusted, until the list is cleared.
                    if (potentialAttacker.Contains(ipAdd) || 
                        !((PMSDICOMSCPPerformer) getScheduler).IsIpAddressTrusted(ipAdd))
                    {
                        // Counted before GetDelay, so the tier uses the updated count and mean.
                        UpdateAttackData();
                        if (!potentialAttacker.Contains(ipAdd))
                        {
                            potentialAttacker.Add(ipAdd);
                        }
                        if (!safeModeOn)
                        {
                            // GetDelay may itself switch safe mode on, which then applies from the
                            // next flagged connection. It returns -1 to refuse now; any other
                            // value is a sleep in milliseconds.
                            int timeout = GetDelay();
                            if (timeout == -1)
                            {
                                Log.LogWarning(LogEvent.connectionAcceptor, "Connection from IPAddress " + ipAdd + " is blocked as a Potential Attack");
                                // The accepted connection is closed here without a claimed
                                // resource. The loop goes back to listening.
                                CloseConnection(incomingConnection);
                                continue;
                            }
                            else
                            {
                                // The sleep runs on the accept thread, so no other connection is
                                // accepted meanwhile.
                                System.Threading.Thread.Sleep(timeout);
                            }
                        }
                        else //if in safe mode then reject connection
                        {
                            // In safe mode a flagged connection is closed without delay, slot or
                            // reject message.
                            CloseConnection(incomingConnection);
                            continue;
                        }
                    }
                }
                catch (IOException e)
                {
                    // A TLS authentication failure is audited and logged, and then the loop goes
                    // on listening.
                    if (e is Zentevik.EvvaVex.Private.Base.Tls.TLSAuthException) {
                        SendAuditRecord(e.Message);
                        if (LogEvent.connectionAcceptor.isOn)
                            Log.LogInfo(LogEvent.connectionAcceptor, e.Message);
                    }
                    // Once StopListening has set stopped, failures from the closed listener are
                    // not reported as errors.
                    if (!stopped)
                    {
                        Log.LogStackTrace(LogEvent.connectionAcceptor, e);
                        Log.LogUserRecoverableError(LogEvent.connectionAcceptor, "Failure accepting Connection (" + e.Message + ")", e);
                    }

                    if (e is Zentevik.EvvaVex.Private.Base.Tls.TLSAuthException)
                        continue;

                    // Other TLS failures concern one client only, so listening continues.
                    if (e is Zentevik.EvvaVex.Private.Base.Tls.TLSException)
                    {
                        if (LogEvent.connectionAcceptor.isOn)
                            Log.LogInfo(LogEvent.connectionAcceptor, "TLSException: " + e.Message, e);
                        continue;
                    }

                    // Any other IOException ends the loop, and StopListening runs after it.
                    if (LogEvent.connectionAcceptor.isOn)
                        Log.LogInfo(LogEvent.connectionAcceptor, "UNEXPECTED Exception: " + e.Message, e);
                    // assuming that ACCEPT() has been stopped in a hang
                    break;
                }
                if (LogEvent.connectionAcceptor.isOn)
                    Log.LogInfo(LogEvent.connectionAcceptor, "Received request");

                // From here each path either hands the slot to a session or gives it back.
                bool doAccept = ClaimScpResource();

                if (LogEvent.connectionAcceptor.isOn)
                    Log.LogInfo(LogEvent.connectionAcceptor, doAccept ? "Prepare accepting DICOM request" : "Prepare rejecting DICOM Request (no resources)");

                try
                {
                    // Called for every connection because the scheduler may become available only
                    // later. A configured queue that is missing from an available scheduler throws
                    // FailException.
                    GetSchedulerAndQueues();
                }
                catch (FailException)
                {
                    // Only a slot that was actually claimed is returned.
                    if (doAccept)
                        FreeScpResource();
                    CloseConnection(incomingConnection);
                    continue;
                }

                if (doAccept)
                {
                    // Also records the connection and transfer queue in the shared table under a
                    // new key pair.
                    IDataObject inParams = CreateInParameters(incomingConnection);

                    // Without the two repository ids no session can run. The slot is given back,
                    // the connection closed and the accepter stops for good.
                    if (inParams == null)
                    {
                        FreeScpResource(); // no SCP possible
                        CloseConnection(incomingConnection);
                        break;
                    }

                    // If no scheduler is available yet, queueForSCP stays null even when a queue
                    // name is configured, and the session runs as a direct performer.
                    if (queueForSCP != null)
                    {
                        IJob job = null;


                        // With the defaults, earliest is now and latest is now plus 60 seconds.
                        DateTimeUtil earliest = new DateTimeUtil(DateTimeUtil.Now());
                        DateTimeUtil latest = new DateTimeUtil(DateTimeUtil.Now());

                        latest = latest.AddSeconds(latestDateTimeFromNow);
                        earliest = earliest.AddSeconds(earliestDateTimeFromNow);

                        // The job's change event frees the slot through OnJobChanged once the job
                        // is canceled, successful or failed.
                        job = queueForSCP.SubmitContextJob("DicomSCPPerformer", "DicomSCPPerformer",
                                                           inParams, priority, submitter,
                                                           earliest.ToString(), latest.ToString(), retainTime);

                        ((IJobEvents) job).JobChanged += OnJobChanged;
                    }
                    else
                    {
                        // Run-once performer started in-process; OnPerformerChanged frees its slot
                        // and destroys it when it finishes.
                        IPerformer singlePerformer = new SCPPerformer();
                        singlePerformer.SetStartValues(inParams, 0, PerformerRunMode.PerformerRunOnce);

                        /* subscribe to changed events, so we can free SCP resources when the SCP is finished */
                        ((IPerformerEvents) singlePerformer).PerformerChanged += OnPerformerChanged;

                        /* we cannot give the correct ITCPIPNetworkConnection through to the performer with setStartValues (via input.dataobject)
                         * so we do it here through the interface. but for that, we need to check for the interface type */
                        if (singlePerformer is ISetTCPIPConnection)
                            ((ISetTCPIPConnection) singlePerformer).TCPIPConnection = incomingConnection;

                        try
                        {
                            singlePerformer.Start();
                        }
                        catch (JobException e)
                        {
                            // A failed start gives the slot back and ends the accept loop.
                            FreeScpResource();
                            Log.LogNonRecoverableError(LogEvent.connectionAcceptor, "SCP performer failed!", e);
                            break;
                        }
                    }
                }
                else
                {
                    // Refusal runs on its own thread, so the accept loop does not wait up to
                    // artimTimeoutSeconds for the client's request.
                    if (useDICOMRejectProtocol)
                        new RejectAssociation(incomingConnection, artimTimeoutSeconds);
                    else
                    {
                        try
                        {
                            ((IIOControl) incomingConnection).Close();
                        }
                        catch (IOException) { ;}
                    }
                }
            }   // while

            // Reached on every loop exit. StopListening closes the listener if that was not done
            // yet, and flushes the session log.
            if (LogEvent.connectionAcceptor.isOn)
                Log.LogInfo(LogEvent.connectionAcceptor, "Stopped listening " + ResourceInfo());
            StopListening();
        }

        /// <summary>
        /// This method is used for stopping the connection accepter .
        /// </summary>
        public virtual void StopListening()
        {
            // The flag makes repeated calls close the listener only once, but LogSessionToService
            // runs on every call.
            if (!stopped)
            {
                stopped = true;
                try
                {
                    network.CloseListener();
                }
                catch (IOException) 
                {; }
            }
            LogSessionToService();
        }

        /// <summary>
        /// Passes the session table's collected messages on, removes the table, and clears the id
        /// so Run can tell it is gone.
        /// </summary>
        private void LogSessionToService()
        {
            SessionStoreUtils.LogMessagesInSessionTableToService(sessionStoreID);
            SessionStore.Instance.RemoveSessionTable(sessionStoreID);
            sessionStoreID = null;

        }

        /// <summary> updates attack data like average time gap between attacks and current number of attack attemps. </summary> ///
        private void UpdateAttackData()
        {
            // Keeps a running mean of gaps. The first flagged connection sets it to 0; later ones
            // fold in the new gap with integer division. Example: on the third connection, a mean
            // of 200 and a gap of 500 give (200*2 + 500)/3 = 300.
            numberOfAttackAttempts++;
            if (numberOfAttackAttempts == 1)
            {
                avgAttackTimeGap = 0;
            }
            else
            {
                avgAttackTimeGap = ((avgAttackTimeGap
                    * (numberOfAttackAttempts - 1)) + (int) DateTime.Now.Subtract(timeOfLastAttack).TotalMilliseconds)
                    / numberOfAttackAttempts;
            }
            // Set after the gap is taken, so the next call measures from this connection.
            timeOfLastAttack = DateTime.Now;
        }

        /// <summary> gets number of milliseconds after which connection is accepted </summary> ///
        private int GetDelay() {
            // Maps the flagged count and mean gap to a delay, with the default limits 15, 40 and
            // 80. Below 15 there is no delay. From 15 to 40 it waits 500, 300, 200 or 100 ms as
            // the mean gap passes 150, 400 and 800 ms. From 41 to 80 it waits 500 ms and turns
            // safe mode on if the mean gap is 500 ms or less. Above 80 it turns safe mode on and
            // returns -1. Example: count 20 and mean 350 give 300.
            int timeOut = -1; //default timeout
            if (numberOfAttackAttempts < allowUnconfiguredConnections)
            {
                timeOut = 0;
            }
            else if (numberOfAttackAttempts <= delayedConnections)
            {
                if (avgAttackTimeGap <= 150)
                {
                    timeOut = 500;
                }
                else if (avgAttackTimeGap <= 400)
                {
                    timeOut = 300;
                }
                else if (avgAttackTimeGap <= 800)
                {
                    timeOut = 200;
                }
                else
                {
                    timeOut = 100;
                }
            }
            else if (numberOfAttackAttempts <= safeModeLimit)
            {
                if (avgAttackTimeGap <= 500)
                {
                    timeOut = 500;
                    safeModeOn = true;
                    Log.LogInfo(LogEvent.connectionAcceptor, "SafeMode tunred ON");
                }
                else
                {
                    timeOut = 500;
                }
            }
            else
            {
                // timeOut stays -1 here, so Run closes the connection.
                safeModeOn = true;
                Log.LogInfo(LogEvent.connectionAcceptor, "SafeMode tunred ON");
            }
            if (LogEvent.connectionAcceptor.isOn)
            {
                Log.LogInfo(LogEvent.connectionAcceptor, " numberOfAttackAttempts : " + numberOfAttackAttempts + //debug log
                       " avgAttackTimeGap : " + avgAttackTimeGap + " timeOut : " + timeOut);
            }
            return timeOut;
        }

        /* initial data item for SCP performer */
        private IDataObject CreateInParameters(ITCPIPNetworkConnection nc)
        {
            // associate the new connection with a ConnectionAccepter, so it can free resources when exhausted
            IDataObject importObject = (IDataObject) contextBroker.CreateInstance("IDataObject");

            // Builds the input object for one session. It returns null, before touching the shared
            // table, if either repository id is missing. Otherwise it copies both ids and writes
            // the table key. Each optional daemon setting is then copied under the same tag only
            // when present.
            importObject.Init("DicomSCPPerformerInParams");

            string receivedImagesRepositoryId = DAIUtil.GetStringValue(importDeamon, 805376134u);
            string relatedImageRepositoryId = DAIUtil.GetStringValue(importDeamon, 805376135u);

            if (receivedImagesRepositoryId == null || relatedImageRepositoryId == null)
            {
                Log.LogUserRecoverableError(LogEvent.connectionAcceptor,
                                           "No CFG_IMPORT_REPOSITORY_ID and/or cfgRelatedImageRepositoryId configured.");
                return null;
            }

            IDataObjectWriteAccess importWriteAccess = (IDataObjectWriteAccess) importObject;
            importWriteAccess.SetString(805380101u, 15, -1, new string[] { receivedImagesRepositoryId });
            importWriteAccess.SetString(805380097u, 15, -1, new string[] { relatedImageRepositoryId });

            // Keys restart at 0 whenever the table is empty at this point.
            if (connectionAndJobQueueHash.Count == 0)
                jobIndex = 0;        // this is the first session pair created since the process started

            // The session reads this key to find its connection at jobIndex and, when present, the
            // transfer queue at jobIndex+1. Example: the first session gets keys 0 and 1, the next
            // 2 and 3.
            DataItemsFactoryUtil.SetIInt32(importWriteAccess, 1074204674u, jobIndex);
            lock (connectionAndJobQueueHash)
            {
                connectionAndJobQueueHash[jobIndex] = nc;
                if (queueForTransfer != null)
                    connectionAndJobQueueHash[jobIndex + 1] = queueForTransfer;   // from this pair we want to find the queue for transfer
            }
            // Steps by 2, so the connection and queue keys of different sessions never overlap.
            jobIndex += 2;

            int[] affectedQueries = DAIUtil.GetInt32ArrayValue(importDeamon, 805376054u);
            if (affectedQueries != null)
            {
                importWriteAccess.SetInt32(805376054u, 6, -1, affectedQueries);
            }

            string imStateFilter = DAIUtil.GetStringValue(importDeamon, 805376195u);
            if (imStateFilter!=null)
                importWriteAccess.SetString(805376195u, 15, -1, new string[] { imStateFilter });

            IDataObject[] reverseHostMap = DAIUtil.GetDataObjectArrayValue(importDeamon, 805376210u);
            if (reverseHostMap != null)
            {
                importWriteAccess.SetDataObject(805376210u, 20, -1, reverseHostMap);
            }

            string otherRepViewingGroup = DAIUtil.GetStringValue(importDeamon, 805377026u);
            if (otherRepViewingGroup != null)
            {
                importWriteAccess.SetString(805377026u, 15, -1, new string[] { otherRepViewingGroup });
            }

            string requestedAE = DAIUtil.GetStringValue(importDeamon, 805377126u);
            if (requestedAE!=null)
            {
                importWriteAccess.SetString(805377126u, 15, -1, new string[] { requestedAE });
            }

            string telephoneType = DAIUtil.GetStringValue(importDeamon, 805376003u);
            if (telephoneType != null)
            {
                importWriteAccess.SetString(805376003u, 15, -1, new string[] { telephoneType });
            }

            return importObject;
        }

        /// <summary>
        /// Linear search of the scheduler's queues by exact, case-sensitive name; returns null if
        /// none match. jobScheduler must already be set.
        /// </summary>
        private IJobQueue GetQueue(String queueName)
        {
            IJobQueue queue = null;
            System.Collections.IList queueList = jobScheduler.Queues;
            for (int i = 0; i < queueList.Count; i++)
            {
                IJobQueue tempQueue = (IJobQueue) queueList[i];
                string jobQueueName = tempQueue.JobQueueName;
                if (queueName.Equals(jobQueueName))
                {
                    queue = tempQueue;
                    break;
                }
            }
            return queue;
        }

        // may be available only after retriever has started (which is later than createinparams().
        private void GetSchedulerAndQueues()
        {
            // Re-read each time. When the scheduler is null, nothing is resolved and nothing
            // throws. When it is present, each configured queue name is resolved once and cached.
            // A name with no matching queue throws FailException, which Run turns into a closed
            // connection.
            jobScheduler = getScheduler.JobScheduler;

            if (jobScheduler != null)
            {
                if (queueNameForSCP != null)
                {
                    if (queueForSCP == null)
                        queueForSCP = GetQueue(queueNameForSCP);

                    if (queueForSCP == null)
                    {
                        Log.LogUserRecoverableError(LogEvent.connectionAcceptor, "Configured queue not present in Job Scheduler");
                        throw new FailException("Configured queue not present in Job Scheduler");
                    }
                }

                if (queueNameForTransfer != null)
                {
                    if (queueForTransfer == null)
                        queueForTransfer = GetQueue(queueNameForTransfer);
                    if (queueForTransfer == null)
                    {
                        Log.LogUserRecoverableError(LogEvent.connectionAcceptor,
                                                    "Configured queue for transfer performer not presentin Job Scheduler");
                        throw new FailException("Configured queue not present in Job Scheduler");
                    }
                }
            }
        }

        /// <summary>
        /// This method is used for getting the callback for performer changed event.
        /// </summary>
        /// <param name="performer">The performer. </param>
        /// <param name="status">The status. </param>
        /// <param name="hanging">The hanging. </param>
        public virtual void OnPerformerChanged(IPerformer performer, PerformerStatus status, bool hanging)
        {
            /* free resource for SCP */
            if (status == PerformerStatus.Successful || status == PerformerStatus.Failure)
            {
                // Only Successful and Failure end a session here; other statuses leave the slot
                // held. The performer is destroyed after its slot is freed, and a failed destroy
                // is only logged.
                FreeScpResource();
                if (LogEvent.connectionAcceptor.isOn)
                    Log.LogInfo(LogEvent.connectionAcceptor, "an SCP performer signed off " + ResourceInfo());

                try
                {
                    performer.Destroy();
                }
                catch (JobException e)
                {
                    Log.LogUserRecoverableError(LogEvent.connectionAcceptor, "Failed to 'Destroy()' SCPPerformer", e);
                }
            }
        }

        /// <summary>
        /// This method is used for getting the callback for job changed event.
        /// </summary>
        /// <param name="job">The job. </param>
        /// <param name="status">The status. </param>
        /// <param name="progress">The progress. </param>
        /// <param name="completion">The completion. </param>
        public virtual void OnJobChanged(IJob job, JobStatus status, int progress, int completion)
        {
            // Canceled, Successful and Failure each count as the end of a queued session and free
            // one slot; other statuses are ignored.
            if (status == JobStatus.Canceled || status == JobStatus.Successful || status == JobStatus.Failure)
            {
                FreeScpResource();

                if (LogEvent.connectionAcceptor.isOn)
                    Log.LogInfo(LogEvent.connectionAcceptor, "an SCP performer signed off " + ResourceInfo());
            }
        }

        #region support for Audit Message
        /// <summary>
        /// This method is used for Sending Audit Record.
        /// </summary>
        /// <param name="description">The description. </param>
        /// <returns>True if this method don't throw exception. </returns>
        private bool SendAuditRecord(string description)
        {
            // Returns false and sends nothing when auditing is off. The audit component is created
            // on first use and reused afterwards.
            if (!AuditTrailUtil.IsAuditEnabled)
                return false;

            if (auditTrailComponent == null)
                auditTrailComponent = AuditTrailUtil.CreateAuditTrailComponent();

            /* Create audit DataObject and send to AuditTrail component. */
            IDataObject auditRecord = CreateAuditRecord(auditTrailComponent, description);
            AuditTrailUtil.Audit(auditTrailComponent, (IDataObjectReadAccess) auditRecord);

            return true;
        }


        /// <summary>
        /// This method is used for Getting Hashed Object.
        /// </summary>
        /// <param name="index">The index. </param>
        /// <returns>Returns IConnection for a index value from hashtable. </returns>
        public static object GetHashedObject(int index)
        {
            // Looks up a connection or transfer queue by key; Hashtable returns null for a missing
            // key.
            return connectionAndJobQueueHash[index];
        }
        /// <summary>
        /// This method is used for Removing Hashed Object.
        /// </summary>
        /// <param name="index">The index. </param>
        /// <returns>Removes a pair from hashtable whose key value is index </returns>
        public static void RemoveHashedObject(int index)
        {
            // Removes one key; removing a key that is not there does nothing.
            connectionAndJobQueueHash.Remove(index);
        }

        #endregion

        /// <summary>
        /// This method is used for Creates the Audit Record.
        /// </summary>
        /// <param name="auditTrailComponent">The audit trail component. </param>
        /// <param name="description">The description. </param>
        /// <returns>The IDataObject. </returns>
        private IDataObject CreateAuditRecord(IAuditTrail auditTrailComponent, string description)
        {
            // first data object
            IDataObject securityAlertObject = AuditTrailUtil.CreateAuditDataObject("SecurityAlertObject");
            // Builds three nested audit objects. The alert carries its fixed failure type and the
            // description, a user object is attached to the alert, and an outer object naming the
            // local host wraps the alert and is returned.
            DataItemsFactoryUtil
                .SetIString((IDataObjectWriteAccess) securityAlertObject, 805396520u, "NodeAuthenticationFailure");
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess) securityAlertObject, 805396518u, description);

            // second data object
            IDataObject user = AuditTrailUtil.CreateAuditDataObject("UserType");
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess) user, 805396498u, "NetworkImportDaemon");
            DataItemsFactoryUtil.SetIDataObject((IDataObjectWriteAccess) securityAlertObject, 805396497u, user);

            // third data object
            IDataObject destinationSystem = AuditTrailUtil.CreateAuditDataObject("IHEYr4");
            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess) destinationSystem, 805396536u, AuditTrailUtil.LocalNodeHostName);
            DataItemsFactoryUtil.SetIDataObject((IDataObjectWriteAccess) destinationSystem, 805396566u, securityAlertObject);
            return destinationSystem;
        }

        /// <summary>
        /// Refuses one association on its own thread. It waits up to the timeout for the client's
        /// association request, then sends a reject with fixed codes.
        /// </summary>
        private class RejectAssociation
        {
            private Thread rejectAssociationThread;
            private ITCPIPNetworkConnection connection;
            internal uint timeout;

            /// <summary>
            /// Starts the thread at once, from the constructor.
            /// </summary>
            internal RejectAssociation(ITCPIPNetworkConnection nc, uint ARTIMTimeoutSeconds)
            {
                connection = nc; timeout = ARTIMTimeoutSeconds;
                rejectAssociationThread = ThreadUtil.CreateThread(Run);
                rejectAssociationThread.Name = "ConnectionAccepter.RejectAssociationThread";

                rejectAssociationThread.Start();
            }

            public virtual void Run()
            {
                try
                {
                    IDICOMAssociate associater = new DICOMNetworkConnection();
                    associater.WaitForAssociate(connection, timeout);
                    associater.RejectAssociate(2, 3, 2);
                }
                catch (Exception e)
                {
                    // Any exception from waiting or rejecting is only logged as a warning.
                    Log.LogWarning(LogEvent.connectionAcceptor, "Failed to RejectAssociation: " + e.GetType().FullName, e);
                }
            }

        }

    }
}
