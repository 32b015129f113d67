/*
 * Fetches one object by ROID through a DICOM C-MOVE. It first reads the callback repository's AE
 * title, port and host from configuration and builds a TCP/IP listener on that port. It then runs
 * two worker threads: one sends the move request to the peer, and the other accepts the peer's
 * incoming association and pulls the stored object. The calling thread waits on a shared monitor
 * while each worker writes its result or exception into the controller's fields and clears its
 * busy flag. Afterwards the caller closes any listener still open, aborts a lingering store
 * association if needed, and turns recorded failures or a timeout into a FailException before
 * returning the object.
 */
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Each AccessObject call resets and overwrites the state fields below, so they only ever
    /// describe the most recent call.
    /// </summary>
    public class DICOMMoveSCUStoreSCPController : DICOMNativeBase, IDataAccess
    {
        private IBroker contextBroker;
        private IDICOMController moveController = null;
        private string movableROID = null;
        private IDataObject compositeDataObject = null;
        private TCPIPNetwork network = null;
        private int callbackPortNumber;
        /// <summary>
        /// Created once per controller; only its Value is replaced per call, and it is passed to
        /// Move as the destination AE for the pushed data.
        /// </summary>
        private IString callbackAETitle = (IString)Broker.GetBroker(Broker.BROKER_DEFAULT).CreateInstance(typeof(IString).Name);
        private IDataObject callbackConfig = null;

        /// <summary>
        /// Guards the busy and arrived flags; both worker threads take it to clear their flag and
        /// pulse, which wakes the waiting caller.
        /// </summary>
        private object threadMonitor = new object();
        /// <summary>
        /// True only when Move returned without throwing; moveResult then holds its return value,
        /// and the two are checked together after the wait.
        /// </summary>
        private bool moveCompletedNormally = false;
        private bool moveResult = false;
        private bool moveStateBusy = false;
        private bool storeStateBusy = false;
        /// <summary>
        /// Set once the store thread has pulled the object; it shortens the caller's wait to 3
        /// seconds because only the association close is still outstanding.
        /// </summary>
        private bool storeStateCompositeArrived = false;
        /// <summary>
        /// Stays true until the store thread has accepted a connection and closed the listener; if
        /// still true after the wait, the caller closes the listener itself.
        /// </summary>
        private bool portListenerBusy = false;
        /// <summary>
        /// Workers record exceptions here instead of throwing, so the caller can rethrow them on
        /// its own thread.
        /// </summary>
        private Exception exceptionFromMoveThread;
        private Exception exceptionFromStoreThread;
        protected internal string formatClassName;

        public DICOMMoveSCUStoreSCPController()
        {
            // Broker used by AccessObjects to create the result list.
            contextBroker = Broker.GetBroker(Broker.BROKER_DICOM_SCU);
            formatClassName = this.ToString();
        }
        
        /// <summary>
        /// Must be called before AccessObject; the controller is later cast to IDICOMMove, and a
        /// failed cast is recorded as "C-Move SCU Failed".
        /// </summary>
        public virtual void Init(IDICOMController controller)
        {
            moveController = controller;
        }
        
        public virtual IPersistentDataObject AccessObject(string roid)
        {
            movableROID = roid;

            if (LogEvent.moveStore.isOn)
            {
                Log.LogInfo(LogEvent.moveStore, formatClassName + "MoveSCU - StoreSCP for .." + movableROID);
            }

            ConfigurationAccessLayer cfgLayer = null;
            string callBackRepositoryName = null;
            try
            {
                cfgLayer = Factory.ConfigurationAccessLayer;
        
                // The repository ID comes from this connection's configuration; if it is absent,
                // the alternate ID is read from the local DICOM network repository instead.
                callBackRepositoryName = DAIUtil.GetStringValue(((IConfiguration)this.connection).ConfigurationData, DAIDictionaryUtil.CALLBACK_REPOSITORY_ID_TAG);

                if (callBackRepositoryName == null)
                {
                    callbackConfig = cfgLayer.LocalDICOMNetworkRepository;
                    callBackRepositoryName = DAIUtil.GetStringValue(callbackConfig, DAIDictionaryUtil.ALTERNATE_CALLBACK_REPOSITORY_ID_TAG);
                }

                // Replaces the local repository that was held only to read the alternate ID; a
                // null ID or unknown definition ends here with a not-configured error.
                callbackConfig = cfgLayer.GetRepositoryDefinition(callBackRepositoryName);
                if (callbackConfig == null)
                {
                    FailException cfgEx = new FailException("non-configured MoveCallbackRepositoryID " + callBackRepositoryName);
                    cfgEx.ErrorCode = MCSErrorCodes.MOVE_CALLBACKREPOSITORY_NOT_CONFIGURED;
                    throw cfgEx;
                }

                callbackPortNumber = DAIUtil.GetIntegerValue(callbackConfig, DAIDictionaryUtil.ConfigDictionary, DAIDictionaryUtil.PORT_NUMBER_TAG);


                string destinationAE = DAIUtil.GetStringValue(callbackConfig, DAIDictionaryUtil.AET_TAG);
                // A port of zero or less counts as missing; when both values are missing, the
                // sub-code reports the AE title.
                if ((destinationAE == null) || (callbackPortNumber <= 0))
                {
                    FailException e = new FailException("Unable to determine destination AETitle or Port Number from Config..");
                    e.ErrorCode = MCSErrorCodes.MOVE_CALLBACKREPOSITORY_NOT_CONFIGURED;
                    e.SubErrorCode = (destinationAE == null) ? MCSErrorCodes.MOVE_CALLBACKREPOSITORY_AET_NOT_CONFIGURED : MCSErrorCodes.MOVE_CALLBACKREPOSITORY_PORT_NOT_CONFIGURED;
                    throw e;
                }

                callbackAETitle.Value = destinationAE;
            }
            catch (Public.Exceptions.InitializationException e1)
            {
                throw new FailException("Could not initialize Config Info Object", e1, MCSErrorCodes.ACCESS_LAYER_INITIALIZATION_FAILED);
            }

            if (LogEvent.moveStore.isOn)
            {
                Log.LogInfo(LogEvent.moveStore, formatClassName
                        + "CallbackRepositoryID: " + callBackRepositoryName + " Port: " + callbackPortNumber + " AETitle: " + callbackAETitle);
            }
 
            string callBackHostName = DAIUtil.GetStringValue(callbackConfig, DAIDictionaryUtil.HOST_NAME_TAG);
            string callBackIP = DAIUtil.GetStringValue(callbackConfig, DAIDictionaryUtil.HOST_IP_ADDRESS_TAG);

            try
            {
                string tlsCertThumb;
                bool tlsClientAuth;
                bool isConformanceMode;
                
                        
                // A true result selects a TLS listener using the certificate thumbprint and
                // client-auth flag; in both branches the host name is preferred, and the IP is
                // used only when no host name is set.
                if (ConfigUtil.GetTLSSecureInfo(callbackConfig, out tlsCertThumb, out tlsClientAuth, out isConformanceMode))
                {
                    network = new TCPIPNetwork(callbackPortNumber,
                        (callBackHostName == null) ? callBackIP : callBackHostName,
                        tlsCertThumb,
                        true, tlsClientAuth, isConformanceMode);
                }
                else
                {
                    network = new TCPIPNetwork((callBackHostName == null) ? callBackIP : callBackHostName,
                        callbackPortNumber);
                }
            }
            catch(IOException eIO)
            {              
                throw new FailException("Error occurred while creating listener, Caught exception: " + eIO.GetType().FullName, eIO);
            }
            
            // Clears leftovers from a previous call. The busy flags are set before either thread
            // starts, so the wait loop can never see a worker as finished before it has run.
            compositeDataObject = null;
            exceptionFromMoveThread = null;
            exceptionFromStoreThread = null;
            moveCompletedNormally = false;
            moveResult = false;
            moveStateBusy = true;
            storeStateBusy = true;
            storeStateCompositeArrived = false;
            portListenerBusy = true;
                
            MoveThread moveThr = new MoveThread(this);
            StoreThread storeThr = new StoreThread(this);

            if (LogEvent.moveStore.isOn)
            {
                        Log.LogInfo(LogEvent.moveStore, formatClassName + "Launching MoveSCU Thread..");
            }
            moveThr.Start();

            if (LogEvent.moveStore.isOn)
            {
                        Log.LogInfo(LogEvent.moveStore, formatClassName + "Launching StoreSCP Thread..");
            }
            storeThr.Start();

            bool finish = false;
            bool timeOut = false;
            bool abortedCallback = false;
            int waitTime;
            // Wait loop. timeOut copies the previous pass's finish, so once the flags differ (one
            // worker done), at most one more wait follows. Example: move finishes while the store
            // thread never got a connection, so finish and portListenerBusy are both true and the
            // loop breaks at once. If the store thread had accepted a connection, it gets one more
            // 30 s wait (3 s if the object has arrived), and then timeOut breaks. While both are
            // busy, the loop waits in 30 s slices with no limit.
            lock(threadMonitor)
            {
                while ((moveStateBusy || storeStateBusy) && (!timeOut))
                {
                    timeOut = finish;
                    if ((moveStateBusy != storeStateBusy))
                    {
                        finish = true;
                    }
                    if ((finish) && (storeStateBusy) && (portListenerBusy))
                    {
                        timeOut = true;
                    }   

                    if(timeOut)
                    {
                        break;
                    }

                    waitTime = 30000;
                    if ((!moveStateBusy) && (storeStateCompositeArrived))
                    {
                       // Got a Store request, but no "Data" in some time?
                       waitTime = 3000;
                    }

                    try
                    {       
                        // Wait releases the lock so workers can clear their flags; it returns on a
                        // pulse or when the interval expires.
                        Monitor.Wait(threadMonitor, TimeSpan.FromMilliseconds(waitTime));
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
            }

            // The store thread never accepted a connection, so the listener it was waiting on is
            // closed here; an IOException from closing is ignored.
            if(portListenerBusy)
            {
                try
                {
                    network.CloseListener();
                }
                catch(IOException)
                {
                }
            }
            
            // Move finished and the object arrived, but the peer kept the store association open;
            // the association is force-closed and the call is treated as a success.
            if(timeOut && (!moveStateBusy) && storeStateBusy && storeStateCompositeArrived)
            {
                if(LogEvent.moveStore.isOn)
                {
                    Log.LogInfo(LogEvent.moveStore, formatClassName + "Move completed, Store received, but store-association still open..... I now abort that One (MxView doesn't like it)");
                }
                
                // Clearing timeOut keeps the timeout check below from throwing for this case.
                timeOut = false;

                // This will interrupt "waiting" and abort the association
                storeThr.ForceCloseNow();
                
                abortedCallback = true;
            }

            network = null;

            // Move ran to completion but reported failure.
            if(moveCompletedNormally && !moveResult)
            {
                throw new FailException("Move Failed");
            }

            // A move-side exception is reported ahead of any store-side one.
            if(exceptionFromMoveThread != null)
            {                
                throw exceptionFromMoveThread;
            }

            if(exceptionFromStoreThread != null)
            {                
                // After a forced close, any store exception is ignored.
                if(!abortedCallback)
                {   
                    throw exceptionFromStoreThread;
                }
            }

            // Still true only if a worker was busy when the loop broke and the abort case above
            // did not apply.
            if(timeOut)
            {
                FailException e = new FailException("Thread Handling TimeOut..");
		        e.ErrorCode = MCSErrorCodes.MOVE_TIMEOUT;
		        e.SubErrorCode = MCSErrorCodes.CALLBACK_TIMEOUT;
		        throw e;
            }

            // Both workers can end without an exception and still deliver no object, for example
            // when the peer sent no request command.
            if(compositeDataObject == null)
            {
                throw new FailException("C-Store SCP Failed because did not receive data from network peer");
            }

            if (LogEvent.moveStore.isOn)
            {
                Log.LogInfo(LogEvent.moveStore, formatClassName + "Retrieved Object with RefROID - '" + movableROID + "'");
            }
            
            // The pulled object is cast to IPersistentDataObject on return.
            return (IPersistentDataObject)compositeDataObject;
        }
        /// <summary>
        /// Fetches each ROID in turn through AccessObject, so each fetch runs a full move and store
        /// cycle. Results keep the input order, an empty list gives an empty collection, and an
        /// exception on any ROID ends the loop and discards earlier results.
        /// </summary>
        public virtual IList AccessObjects (IList roidCltn)
        {
            IList objectCollection = (IList) contextBroker.CreateInstance(typeof(IList).Name);
            int roidCount = roidCltn.Count;
            for (int i = 0; i < roidCount; i++)
            {
                IPersistentDataObject pdo = AccessObject((string)roidCltn[i]);
                objectCollection.Add(pdo);
            }
            return objectCollection;
        }

        // MOVE SCU should kick off in its own thread as the "C-MOVE" needs to return back after repository data has been sent across
        private class MoveThread
        {
            private DICOMMoveSCUStoreSCPController moveSCUController;
            
            Thread moveThread;

            internal MoveThread(DICOMMoveSCUStoreSCPController controller)
            {
                moveSCUController = controller;
                // The thread runs Run once it is started.
                moveThread = ThreadUtil.CreateThread(new ThreadStart(this.Run));
                moveThread.Name = "DICOMMoveSCUStoreSCPController.MoveThread";
            }

            public  void Start()
            {
                moveThread.Start();
            }

            public virtual void Run()
            {
                try
                {
                    // Blocks until the peer answers the move; the returned bool is stored, and
                    // moveCompletedNormally is set only when no exception was thrown.
                    moveSCUController.moveResult = ((IDICOMMove)(moveSCUController.moveController)).Move(moveSCUController.movableROID, moveSCUController.callbackAETitle);
                    moveSCUController.moveCompletedNormally = true;
                }
                catch (IOException eIO)
                {                    
                    // The ROID is anonymized before it goes into the message.
                    moveSCUController.exceptionFromMoveThread = new FailException("Move SCU Controller did not succeed..to move ROID - '" + PatientAnonymization.AnonymizePatientInfoForDeployment(moveSCUController.movableROID) + "'", eIO);
                    ((FailException)moveSCUController.exceptionFromMoveThread).ErrorCode = MCSErrorCodes.MOVE_FAILED;
                }
                catch (Public.Exceptions.CancelledException x)
                {
                    moveSCUController.exceptionFromMoveThread = new FailException("Move Request Cancelled..", x);
		            ((FailException)moveSCUController.exceptionFromMoveThread).ErrorCode = MCSErrorCodes.MOVE_FAILED;
                }
                catch (Exception ex)
                {
                    moveSCUController.exceptionFromMoveThread = new FailException("C-Move SCU Failed..", ex);
                    ((FailException)moveSCUController.exceptionFromMoveThread).ErrorCode = MCSErrorCodes.MOVE_FAILED;
                }
                finally
                {
                    // Runs on success and failure alike, so the waiting caller is always woken
                    // when the move side ends.
                    lock(moveSCUController.threadMonitor)
                    {
                        moveSCUController.moveStateBusy = false;
                        Monitor.Pulse(moveSCUController.threadMonitor);
                    }
                }
            }
        }

        // STORE SCP takes care of the Connection and Listening and Waiting for the data to come in..
        private class StoreThread
        {
            private DICOMMoveSCUStoreSCPController storeSCPController;
            /// <summary>
            /// Assigned once the repository connection is open, so ForceCloseNow, called from the
            /// caller's thread, can close it.
            /// </summary>
            private IDataRepositoryConnection callbackConnection = null;

            Thread storeThread;

            internal StoreThread(DICOMMoveSCUStoreSCPController controller)
            {
                storeSCPController = controller;
                storeThread = ThreadUtil.CreateThread(new ThreadStart(this.Run));
                storeThread.Name = "DICOMMoveSCUStoreSCPController.StoreThread";
            }

            /// <summary>
            /// Does nothing before a connection exists; errors from closing are swallowed.
            /// </summary>
            public virtual void ForceCloseNow()
            {
                if (callbackConnection != null)
                {
                    try
                    {
                        callbackConnection.CloseRepositoryConnection();
                    }
                    catch (Exception) { }
                }
            }

            public  void Start()
            {
                storeThread.Start();
            }

            public virtual void Run()
            {
                // Stays true until a connection is opened, so the finally block closes only a
                // connection that exists.
                bool callbackConnectionClosed = true;
                try
                {
                    // Accepts a single association and closes the listener right away, so only one
                    // peer connection is served per call; clearing portListenerBusy stops the
                    // caller from closing the listener again.
                    ITCPIPNetworkConnection tcpConnection = storeSCPController.network.AcceptIncomingRequest();
                    storeSCPController.network.CloseListener();
                    storeSCPController.portListenerBusy = false;
                
                    // The SCP repository gets the callback config, its broker context and the
                    // accepted TCP connection before ConnectToRepository is called.
                    IDataRepository dataRepository = (IDataRepository)Broker.GetBroker("DICOM_SCP").CreateInstance(typeof(IDataRepository).Name);
                    dataRepository.Init(storeSCPController.callbackConfig);
                    ((IBrokerContext)dataRepository).BrokerContext = Broker.BROKER_DICOM_SCP;
                    ((ISetTCPIPConnection)dataRepository).TCPIPConnection = tcpConnection;

                    callbackConnection = dataRepository.ConnectToRepository();
                    callbackConnectionClosed = false;

                    // A null command leaves no object and no exception; the caller then reports
                    // that no data was received.
                    IDaemonCmd daemoncmd = ((IRequestDataRepositoryConnection)callbackConnection).PullDICOMRequestCommand();

                    if (daemoncmd != null)
                    {
                        int daemonCmdType = daemoncmd.CmdType;
                        if (daemonCmdType== DaemonCommand.DICOM_REQUEST)
                        {
                            int docType, troid;
                            
                            // Only the object is kept; docType and troid are not used afterwards.
                            storeSCPController.compositeDataObject = callbackConnection.PullObject(out docType, out troid);
                            
                            daemoncmd.Response = RESP_SUCCESS;
                            lock(storeSCPController.threadMonitor)
                            {
                                // Set under the lock because the caller's wait loop reads it to
                                // choose the shorter wait.
                                storeSCPController.storeStateCompositeArrived = true;
                            }
                            try
                            {
                                // After one object, the peer is expected to close the association,
                                // and the FailException this raises counts as that normal close.
                                // Any further request is recorded as an error, even though the
                                // object has already been stored.
                                daemoncmd = ((IRequestDataRepositoryConnection)callbackConnection).PullDICOMRequestCommand();           
                            }
                            catch(FailException)  // - The expected connection close by peer.
                            {
                                daemoncmd = null;
                            }

                            if (daemoncmd != null)
                            {
                                daemoncmd = null;
                                storeSCPController.exceptionFromStoreThread = new FailException("Did not expect another DICOM Request..");
                                ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                            }
                        }
                        else
                        {
                            // A command arrived, but it was not a DICOM request.
                            storeSCPController.exceptionFromStoreThread = new FailException("DICOM C-Store Request type is not present.");
                            ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                        }
                    }                    
                }
                catch (IOException eIO)
                {                    
                    storeSCPController.exceptionFromStoreThread = new FailException("Error occurred while listening forTCP/IP request from peer ", eIO);
                    ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                }
                catch (NotPresentException eNP)
                {                    
                    storeSCPController.exceptionFromStoreThread = new FailException("Request type is not present.. ", eNP);
                    ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                }
                catch (Public.Exceptions.NoConnectionException noCon)
                {                    
                    storeSCPController.exceptionFromStoreThread = new FailException("Data Object could not be pulled.. ", noCon);
                    ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                }
                catch (Exception ex)
                {
                    storeSCPController.exceptionFromStoreThread = new FailException("C-Store SCP Failed..", ex);
                    ((FailException)storeSCPController.exceptionFromStoreThread).ErrorCode = MCSErrorCodes.MOVE_STORE_FAILED;
                }
                finally
                {
                    // Closes the repository connection opened above; the flag stops a second
                    // close.
                    if (!callbackConnectionClosed)
                    {
                        callbackConnection.CloseRepositoryConnection();
                        callbackConnectionClosed = true;
                    }
                    // Clearing storeStateBusy and pulsing lets the caller's wait loop re-check
                    // both flags.
                    lock(storeSCPController.threadMonitor)
                    {
                        storeSCPController.storeStateBusy = false;
                        Monitor.Pulse(storeSCPController.threadMonitor);
                    }
                }
            }
        }
       
    }
}
