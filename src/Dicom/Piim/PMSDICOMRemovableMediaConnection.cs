/*
 * Exposes removable media as a read-only repository connection and relays media insert, eject and
 * repository-update notifications from the removable media service to local subscribers. Init
 * reads the archive directory from configuration, resolves it to a home directory and writes that
 * back to the configuration. It then subscribes for re-activation of the media service and asks
 * the service to wait for the drive before handing over to the base class. Each event keeps its
 * own listener list. The first subscriber registers one callback with the service and the last
 * removal unregisters it. Incoming callbacks are fanned out by posting one queued event per
 * listener, and a service re-activation re-registers each event kind that still has listeners.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services;
using Zentevik.EvvaVex.Public.Services.Foundation.Access;

using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

using Zentevik.EvvaVex.Private.Connectivity.Utilities;

using Zentevik.EvvaVex.Private.Interfaces.Services.SystemController;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;

#endregion

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// PMSDICOMRemovableMediaConnection is the Removable media (DVD, CDs, external hard disk) piim.
    /// It is a read only mode piim.
    /// </summary>
    public class PMSDICOMRemovableMediaConnection : PMSDICOMReadOnlyMediaDataRepositoryConnection, IMediaEvents, IRepositoryUpdatedEvent
    {
        /// <summary>
        /// Service id used for every service lookup here, including the media events, the drive
        /// check and, as the same literal, the repository-update registrations.
        /// </summary>
        private const string MediaServiceId = "RemovableMediaService";
        /// <summary>
        /// Configuration key whose string value is the archive directory. Init resolves it into
        /// homeDir, and the media event code passes it as the registration id.
        /// </summary>
        private const uint ArchiveDirKey = 805376089u;
        /// <summary>
        /// Configuration key under which Init writes the resolved home directory.
        /// </summary>
        private const uint BrokerLevelKey = 805376036u;
        /// <summary>
        /// Null until Init runs, so adding a RepositoryUpdated listener before Init stores the
        /// listener but registers nothing with the service.
        /// </summary>
        private string homeDir;
        /// <summary>
        /// Kept in a field because the subscription holds it only through a WeakReference; without
        /// this strong reference the delegate could be collected and re-activation notices silently
        /// lost.
        /// </summary>
        private ServiceReActivatedEventHandler serviceReActivatedEventHandler;
        /// <summary>
        /// Holds MediaEventHandler delegates and also serves as the lock object for eject
        /// bookkeeping; a change of count between 0 and 1 drives registration with the service.
        /// </summary>
        private ArrayList mediaEjectEventListenerList = new ArrayList(5);
        /// <summary>
        /// Insert counterpart of the eject list, with the same locking and 0-to-1 registration
        /// rule.
        /// </summary>
        private ArrayList mediaInsertEventListenerList = new ArrayList(5);

        #region Constructors


        /// <summary>
        /// Default constructor.
        /// </summary>
        public PMSDICOMRemovableMediaConnection()
        {
            if (LogEvent.repositoryConnection.isOn)
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMDatarepositoryConnection()");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Opens this data-repository connection and initializes it with given parameters and configuration.
        /// </summary>
        /// <param name="repository">Repository to present to users</param>
        /// <param name="dictionary">Data dictionary to be used for exporting internally obtained data, as defined by configuration</param>
        /// <param name="nativeLevel">Native level of given dictionary with exported data</param>
        /// <param name="newBrokerContext">New broker context, if any, given that the dictionary implements ScriptDictionary</param>
        /// <param name="config">Configuration object for this data-repository connection</param>
        public override void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel,
            string newBrokerContext, IDataObject config)
        {
            // GetString returns an array and only its first element is used, so an empty array
            // throws IndexOutOfRangeException before anything is set.
            string[] HomeDir = ((IDataObjectReadAccess)config).GetString(ArchiveDirKey);
            // The resolved path becomes the drive id for WaitForDriveReady and the id for
            // repository-update registration. It is written back to config before base.Init
            // receives config.
            homeDir = QStoreServiceUtilities.GetHomeDirPath(HomeDir[0]);
            ((IDataObjectWriteAccess)config).SetString(BrokerLevelKey, (int)PIIMConfigData.BrokerLevel.RootBroker,
                (int)BaseTypes.DataType.Integer, new string[] {homeDir});
            
            if (LogEvent.repositoryConnection.isOn)
                Log.LogInfo(LogEvent.repositoryConnection, "Subscribing for Service Re-activated event for RemovableMediaService");
            // The delegate is created only on the first Init, so later calls reuse the same
            // instance that the field keeps alive.
            if (serviceReActivatedEventHandler == null)
                serviceReActivatedEventHandler = AsyncMediaServicReActivated;
            // The handler is wrapped in a WeakReference so the notification source does not keep
            // this connection alive.
            ServiceNotification.SubscribeForServiceReActivated(MediaServiceId, new WeakReference(serviceReActivatedEventHandler));

            // A null result is tolerated below, but an object that is not an
            // IMediaManagementService makes the cast throw InvalidCastException.
            IMediaManagementService mediaService = (IMediaManagementService)ServiceCreation.GetService(GetType().Name, MediaServiceId);

            // The drive check is skipped when the service is unavailable or homeDir is null or
            // empty.
            if (mediaService != null && !string.IsNullOrEmpty(homeDir))
            {
                if (LogEvent.repositoryConnection.isOn)
                    Log.LogInfo(LogEvent.repositoryConnection, "Checking for Drive ready status.");
                // This runs before base.Init, so the drive check happens before the base
                // connection is initialised.
                mediaService.WaitForDriveReady(homeDir);
            }
            
            // Continue with base operation
            base.Init(repository, dictionary, nativeLevel, newBrokerContext, config);
        }

        #region Media events
        /// <summary>
        /// Occur when Optical Media (CDs/DVS) is inserted 
        /// </summary>
        public event MediaEventHandler Inserted
        {
            add
            {
                // The lock makes the count check, the service registration and the Add one step,
                // so two concurrent first subscribers cannot both register a callback.
                lock (mediaInsertEventListenerList)
                {
                // Only the transition from no listeners registers with the service. For example,
                // three subscribers cause one RegisterInsertEvent call, and each OnMediaEvent then
                // fans out to all three.
                if (mediaInsertEventListenerList.Count == 0)
                {
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                    // If the service or the id is missing, the listener is still stored below but
                    // never receives insert notifications until a re-activation re-registers.
                    if (mediaService != null && id != null)
                    {
                        mediaService.RegisterInsertEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
                // ArrayList accepts duplicates, so adding the same handler twice stores it twice
                // and it is posted twice per event.
                mediaInsertEventListenerList.Add(value);
                }
            }
            remove
            {
                lock (mediaInsertEventListenerList)
                {
                // ArrayList.Remove drops only the first matching entry and does nothing if the
                // value is absent.
                mediaInsertEventListenerList.Remove(value);
                if (mediaInsertEventListenerList.Count == 0)
                {
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                     string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    if (mediaService != null && id != null)
                    {
                        // This passes a new delegate over the same target and method, which
                        // compares equal to the one registered in add under delegate equality.
                        mediaService.UnregisterInsertEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                   
                }
                }
            }
        }

        
        /// <summary>
        /// Occur when Optical Media (CDs/DVS) is ejected
        /// </summary>
        public event MediaEventHandler Ejected
        {
            add
            {
                lock (mediaEjectEventListenerList)
                {
                // Mirrors the insert accessor: only the first eject subscriber registers the
                // shared OnMediaEvent callback with the service.
                if (mediaEjectEventListenerList.Count == 0)
                {
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    if (mediaService != null && id != null)
                    {
                        mediaService.RegisterEjectEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
                mediaEjectEventListenerList.Add(value);
                }
            }
            remove
            {
                lock (mediaEjectEventListenerList)
                {
                mediaEjectEventListenerList.Remove(value);
                // Unregisters only once the last eject listener is gone, so other subscribers keep
                // receiving notices.
                if (mediaEjectEventListenerList.Count == 0)
                {
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    if (mediaService != null && id != null)
                    {
                        mediaService.UnregisterEjectEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
                }
            }
        }

        /// <summary>
        /// Called when Media Service is re-activated.
        /// </summary>
        /// <param name="serviceID">Service ID</param>
        private void AsyncMediaServicReActivated( string serviceID)
        {
            // Moves the re-registration work onto the thread pool so the notifying caller does not
            // wait on service lookups and registration calls.
            WaitCallback callBack = new WaitCallback(OnMediaServiceReActivated);
            ThreadUtil.StartInThreadPool(callBack, serviceID);
        }

        /// <summary>
        /// Re-registers for the media events when the Media Service is re-activated
        /// </summary>
        /// <param name="obj">Service ID</param>
        public void OnMediaServiceReActivated(object obj)
        {
           
            // A null obj throws NullReferenceException here, before the id check.
            string sId = obj.ToString();
            Log.LogInfo(LogEvent.repository,
                "Recieved Media Service re-activated event. ServiceID: " + sId);
            // Ids are compared case-insensitively, so "removablemediaservice" also matches;
            // notices for other services are ignored.
            if (!string.IsNullOrEmpty(sId) && sId.Equals(MediaServiceId, StringComparison.InvariantCultureIgnoreCase))
            {
                // Re-registers only the event kinds that still have listeners. The lists
                // themselves are left unchanged, because their subscribers were never removed.
                if (mediaInsertEventListenerList.Count != 0)
                {
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    // The id received is passed to the lookup; after the check above it equals
                    // MediaServiceId apart from case.
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, sId);
                    if (mediaService != null && id != null)
                    {
                        if (LogEvent.repositoryConnection.isOn)
                            Log.LogInfo(LogEvent.repository,
                                    "Registering for Insert event. ServiceID: " + sId);

                        mediaService.RegisterInsertEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
                    
                // Checked independently of the insert case, so a connection with only eject
                // listeners re-registers eject alone.
                if (mediaEjectEventListenerList.Count != 0)
                {
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, sId);
                        
                    if (mediaService != null && id != null)
                    {
                        if (LogEvent.repositoryConnection.isOn)
                            Log.LogInfo(LogEvent.repository,
                                    "Registering for Eject event. ServiceID: " + sId);
                        mediaService.RegisterEjectEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
                
            }

        }
        /// <summary>
        /// Posts a media insert or eject event to the registered listeners
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="eventArgs">Removable media event arguments</param>
        public void OnMediaEvent(object sender, EventArgs eventArgs)
        {
            // Any other EventArgs type makes the cast throw InvalidCastException; only a null
            // argument reaches the null check and is ignored.
            RemovableMediaEventArgs args = (RemovableMediaEventArgs)eventArgs;
            if (args != null)
            {
            // Only INSERT and EJECT codes are handled; any other MediaEvent value is dropped
            // without a post.
            if (args.MediaEvent == (int)MediaEvent.INSERT)
            {
               lock (mediaInsertEventListenerList)
            {
                // The count is taken under the lock, which also blocks add and remove, so the loop
                // sees a stable list.
                int count = mediaInsertEventListenerList.Count;
                for (int i = 0; i < count; i++)
                {
                    MediaEventHandler d = (MediaEventHandler)mediaInsertEventListenerList[i];
                    // Each listener gets its own posted event with arguments this and the INSERT
                    // code. RemoveInsertHandler is supplied as the callback that removes that
                    // handler from this list.
                    PostedEvent changedEvent = new PostedEvent(
                                d,
                                new object[] { this, (int)MediaEvent.INSERT },
                                new RemoveTargetDelegate(this.RemoveInsertHandler));

                    // Handlers are posted to the shared queue rather than invoked here, so they do
                    // not run inside this lock.
                    PostedEventQueue.EventQueue.PostEvent(changedEvent);
                }
            }
             }
            else if (args.MediaEvent == (int)MediaEvent.EJECT)
            {
                lock (mediaEjectEventListenerList)
            {
                int count = mediaEjectEventListenerList.Count;
                for (int i = 0; i < count; i++)
                {
                    MediaEventHandler d = (MediaEventHandler)mediaEjectEventListenerList[i];
                    // The same fan-out for eject: each listener receives this and the EJECT code,
                    // with RemoveEjectHandler as its removal callback.
                    PostedEvent changedEvent = new PostedEvent(
                                d,
                                new object[] { this, (int)MediaEvent.EJECT },
                                new RemoveTargetDelegate(this.RemoveEjectHandler));

                    PostedEventQueue.EventQueue.PostEvent(changedEvent);
                }
            }
             }
            }
        }

            /// <summary>
            /// Removes eject event handler
            /// </summary>
            /// <param name="sender">Sender</param>
            /// <param name="target">target</param>
        private void RemoveEjectHandler(Object sender, Delegate target)
        {
            // Uses the same lock as the Ejected accessors, so removal cannot interleave with an
            // add or with the fan-out loop.
            lock (mediaEjectEventListenerList)
            {
                mediaEjectEventListenerList.Remove(target);

                // When the last eject listener leaves, the shared service callback is unregistered
                // just as in the remove accessor. Here only the service is checked for null before
                // the call.
                if (mediaEjectEventListenerList.Count == 0)
                {
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                    if (mediaService != null)
                    {
                        mediaService.UnregisterEjectEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
            }
        }

        /// <summary>
        /// Removes insert event handler
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="target">target</param>
        private void RemoveInsertHandler(Object sender, Delegate target)
        {
            // Insert counterpart of RemoveEjectHandler. It removes the given delegate and
            // unregisters from the service when the list becomes empty.
            lock (mediaInsertEventListenerList)
            {
                mediaInsertEventListenerList.Remove(target);

                if (mediaInsertEventListenerList.Count == 0)
                {
                    string id = DAIUtil.GetStringValue(this.ConfigurationData, ArchiveDirKey);
                    IMediaManagementServiceEvents mediaService = (IMediaManagementServiceEvents)ServiceCreation.GetService(this.GetType().Name, MediaServiceId);
                    if (mediaService != null)
                    {
                        mediaService.UnregisterInsertEvent(new RemovableMediaEventHandler(OnMediaEvent), id);
                    }
                }
            }
        }
        #endregion

        #region RepositoryUpdated
        /// <summary>
        /// Typed listener list that also serves as the lock for all repository-update bookkeeping.
        /// </summary>
        private List<RepositoryUpdatedEventHandler> repositoryUpdatedListenerList = new List<RepositoryUpdatedEventHandler>(5);
        /// <summary>
        /// Data repository connection has changed change event
        /// </summary>
        public event RepositoryUpdatedEventHandler RepositoryUpdated
        {
            add
            {
                lock (repositoryUpdatedListenerList)
                {
                // The first listener registers OnRepositoryUpdatedEvent with the service under
                // homeDir, so Init must have run for that registration to happen.
                if (repositoryUpdatedListenerList.Count == 0)
                {
                  
                    // Uses the same service id as the media events, cast to the repository-events
                    // interface; an object that does not implement it throws InvalidCastException.
                    IRepositoryServiceEvents repositoryServiceEvents = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
                    if (repositoryServiceEvents != null && homeDir != null)
                    {
                        repositoryServiceEvents.RegisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir); 
                    }
                }
                // List<T> also accepts duplicates, so a handler added twice is posted twice per
                // update.
                repositoryUpdatedListenerList.Add(value);
                }
            }
            remove
            {
                lock (repositoryUpdatedListenerList)
                {
                repositoryUpdatedListenerList.Remove(value);

                // Unregisters when the last listener is removed, again using a fresh delegate that
                // compares equal to the registered one.
                if (repositoryUpdatedListenerList.Count == 0)
                {
                   
                    IRepositoryServiceEvents repositoryServiceEvents = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
                    if (repositoryServiceEvents != null && homeDir != null)
                    {
                        repositoryServiceEvents.UnregisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir);
                    }
                }

                }
            }
        }

        /// <summary>
        /// Posts the repository updated event to the registered listeners.
        /// </summary>
        /// <param name="sender">Sender</param>
        public void OnRepositoryUpdatedEvent(object sender)
        {

            // The lock keeps the list stable while one posted event per listener is queued.
            lock (repositoryUpdatedListenerList)
            {

                int count = repositoryUpdatedListenerList.Count;

                for (int i = 0; i < count; i++)
                {
                    RepositoryUpdatedEventHandler d = (RepositoryUpdatedEventHandler)repositoryUpdatedListenerList[i];

                    // Each posted event carries only this as its argument and
                    // RemoveRepositoryUpdatedHandler as its removal callback.
                    PostedEvent changedEvent = new PostedEvent(
                                d,
                                new object[] { this },
                                new RemoveTargetDelegate(this.RemoveRepositoryUpdatedHandler));

                    PostedEventQueue.EventQueue.PostEvent(changedEvent);
                }

            }
        }

        /// <summary>
        /// Removes the given handler and unregisters from the service when none remain. A target of
        /// another delegate type makes the cast throw InvalidCastException.
        /// </summary>
        private void RemoveRepositoryUpdatedHandler(Object sender, Delegate target)
        {
            lock (repositoryUpdatedListenerList)
            {

                repositoryUpdatedListenerList.Remove((RepositoryUpdatedEventHandler)target);

                if (repositoryUpdatedListenerList.Count == 0)
                {
                    IRepositoryServiceEvents repositoryServiceEvents = (IRepositoryServiceEvents)ServiceCreation.GetService(this.GetType().Name, "RemovableMediaService");
                    if (repositoryServiceEvents != null)
                    {
                        // homeDir is passed without the null check used in the remove accessor.
                        repositoryServiceEvents.UnregisterRepositoryUpdateEvent(new RepositoryUpdatedEventHandler(OnRepositoryUpdatedEvent), homeDir);
                    }
                }

            }
        }
        #endregion

        #endregion
    }
}
