/*
 * Forwards media insert, eject and repository-update notifications from the RemovableMediaService
 * to this repository's own subscribers. Each of the three events keeps a listener list. The first
 * subscriber registers this repository's callback with the service, and removing the last one
 * unregisters it, so the service holds one registration per event while listeners exist. Service
 * callbacks do not call listeners inline: they post one queued event per listener, and each posted
 * event carries a remove callback that drops that listener and unregisters once its list empties.
 * Init should run before the first subscription, because registrations pass the repository id and
 * home directory it reads, and both are null before then. When the service is re-activated,
 * registrations for the insert and eject lists that still have listeners are restored on a pool
 * thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using DorlelioLog = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using ServiceCreation = Zentevik.EvvaVex.Public.Services.Foundation.Access.ServiceCreation;
using ServiceNotification = Zentevik.EvvaVex.Public.Services.Foundation.Access.ServiceNotification;
using Event = Zentevik.EvvaVex.Private.Base.Utilities.Threading.PostedEvent;
using RemoveTargetDelegate = Zentevik.EvvaVex.Private.Base.Utilities.Threading.RemoveTargetDelegate;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using DAIStreamUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIStreamUtil;
using RemovableMediaEventArgs = Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media.RemovableMediaEventArgs;

using PBUThreadUtil = Zentevik.EvvaVex.Private.Base.Utilities.Threading.ThreadUtil;

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Services.SystemController;

using ConfigUtil = Zentevik.EvvaVex.Private.Base.Utilities.Config.ConfigUtil;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// This class is a native PMSDICOM Media repository. In addition to
    /// being a native PMSDICOM repository, it implements interfaces for 
    /// handling media notifications as well as repository update notifications.
    /// <par>
    /// This repository is different from its base class (PMSDICOMDataRepository)
    /// in that it accesses IMediaManagementService. The service connects to media
    /// and gets notified about any media "Insert" or "Eject" (and hence "Repository update")
    /// events.
    /// </par>
    /// </summary>
    public class PMSDICOMRemovableMediaRepository : PMSDICOMDataRepository, IMediaEvents, IDICOMHomeDir, IRepositoryUpdatedEvent
    {
        /// <summary>
        /// Name used for every ServiceCreation lookup below, and compared case-insensitively
        /// against the id delivered with a re-activation notice.
        /// </summary>
        private const String MediaServiceId = "RemovableMediaService";
        
        /// <summary>
        /// Local copy of the home directory; the DICOMHomeDir getter returns it only when the
        /// native repository does not implement IDICOMHomeDir.
        /// </summary>
        private String dicomHomeDir;
        /// <summary>
        /// Identifier passed to every media-service registration, unregistration and query; stays
        /// null until Init finds it in the configuration.
        /// </summary>
        private String repositoryId;
        /// <summary>
        /// Kept in a field because the service is given only a WeakReference to this delegate; this
        /// strong reference keeps the handler alive as long as the repository, so re-activation
        /// notices keep arriving.
        /// </summary>
        private ServiceReActivatedEventHandler serviceReActivatedEventHandler;
        #region Constructor and repository init
        
        /// <summary>
        /// Subscribes for re-activation in the constructor, before Init, so notices are received
        /// for the object's whole lifetime; the log line is written only when the repository log
        /// switch is on.
        /// </summary>
        public PMSDICOMRemovableMediaRepository()
        {
            if (LogEvent.repository.isOn)
            {
                DorlelioLog.LogInfo(LogEvent.repository, "Subscribing for Service Re-activated event for RemovableMediaService");
            }
            serviceReActivatedEventHandler = AsyncMediaServicReActivated;
            ServiceNotification.SubscribeForServiceReActivated(MediaServiceId, new WeakReference(serviceReActivatedEventHandler));
        }

        /// <summary>
        /// Runs base initialisation first, then reads the home directory and repository id from the
        /// configuration object; a missing entry (null) leaves the current value unchanged rather
        /// than clearing it.
        /// </summary>
        public override void Init(IDataObject initData)
        {
            base.Init(initData);

            String filePath = ConfigUtil.GetConfigStringValue(initData, 0x30011024u, false);

            String repoId = ConfigUtil.GetConfigStringValue(initData, 0x30011059u, false);
            if (repoId != null)
            {
                this.repositoryId = repoId;
            }

            if (filePath != null)
			{
				// Assigned through the property rather than the field so the value also reaches
				// the native repository when it implements IDICOMHomeDir.
				this.DICOMHomeDir = filePath;
			}
		}
        #endregion

        #region IMediaEvents Members
        /// <summary>
        /// Listener lists for the two media events; each list is also the lock object guarding
        /// itself, which OnMediaEvent and the remove callbacks rely on.
        /// </summary>
        private ArrayList mediaEjectEventListenerList = new ArrayList(5);
        private ArrayList mediaInsertEventListenerList = new ArrayList(5);
        /// <summary>
        /// A native PMSDICOM repository implements this event to notify the registering clients when a media
        /// is inserted (and hence repository updated).
        /// </summary>
        public event MediaEventHandler Inserted
        {
            // The service is looked up before taking the lock; when it cannot be obtained, the
            // handler is not added to the list at all.
            add
            {
                IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                if (mediaService != null)
                {
                    lock (mediaInsertEventListenerList)
                    {
                        // Only the first subscriber registers OnMediaEvent, so three subscribers
                        // produce one service registration, not three.
                        if (mediaInsertEventListenerList.Count == 0)
                        {
                            mediaService.RegisterInsertEvent(OnMediaEvent, this.repositoryId);
                        }
                        mediaInsertEventListenerList.Add(value);
                    }
                }
            }

            // Removing the last listener unregisters OnMediaEvent. Removing a handler that was
            // never added leaves the list unchanged, but if the list is then empty the unregister
            // call is still made.
            remove
            {
                IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                if (mediaService != null)
                {
                    lock (mediaInsertEventListenerList)
                    {
                        mediaInsertEventListenerList.Remove(value);
                        if (mediaInsertEventListenerList.Count == 0)
                        {
                            mediaService.UnregisterInsertEvent(OnMediaEvent, this.repositoryId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A native PMSDICOM repository implements this event to notify the registering clients when a media
        /// is ejected (and hence repository updated).
        /// </summary>
        public event MediaEventHandler Ejected
        {
            // Same first-subscriber registration scheme as Inserted, applied to the eject list and
            // the eject registration.
            add
            {
                IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                if (mediaService != null)
                {
                    lock (mediaEjectEventListenerList)
                    {
                        if (mediaEjectEventListenerList.Count == 0)
                        {
                            mediaService.RegisterEjectEvent(OnMediaEvent, this.repositoryId);
                        }
                        mediaEjectEventListenerList.Add(value);
                    }
                }
            }

            // Mirror of the add accessor: the eject registration is dropped as soon as the list
            // becomes empty.
            remove
            {
                IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                if (mediaService != null)
                {
                    lock (mediaEjectEventListenerList)
                    {
                        mediaEjectEventListenerList.Remove(value);
                        if (mediaEjectEventListenerList.Count == 0)
                        {
                            mediaService.UnregisterEjectEvent(OnMediaEvent, this.repositoryId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only hands the work to the thread pool, so the re-registration runs on a pool thread
        /// rather than on the thread that delivered the notice; the service id travels as the
        /// callback's state object.
        /// </summary>
        private void AsyncMediaServicReActivated(string serviceID)
        {
            WaitCallback volatileServiceReActivation = OnMediaServiceReActivated;
            PBUThreadUtil.StartInThreadPool(volatileServiceReActivation, serviceID);
        }
        /// <summary>
        /// This method gets called when the RemovableMediaService is re-activated. The media service
        /// registrations for the existing insert and eject listeners are restored.
        /// </summary>
        public void OnMediaServiceReActivated(object obj)
        {
            // The state object is the service id string forwarded by AsyncMediaServicReActivated.
            String serviceID = obj.ToString();
            DorlelioLog.LogInfo(LogEvent.repository, "Received Media Service re-activated event. ServiceID: " + serviceID);
            // Only re-activation of RemovableMediaService is handled; an empty id or any other
            // service's id is ignored.
            if (!String.IsNullOrEmpty(serviceID) && serviceID.Equals(MediaServiceId, StringComparison.InvariantCultureIgnoreCase))
            {
                // Read once so both branches test the same value; re-registration is skipped while
                // no home directory is known.
                String volatileDicomHomeDir = DICOMHomeDir;

                #region Restore eject and insert events
                String mediaServiceId = serviceID;
                // A non-empty list means a registration existed before the restart, so exactly one
                // new registration is made for each event that still has listeners.
                if (mediaInsertEventListenerList.Count != 0)
                {
                    
                    IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, mediaServiceId) as IMediaManagementServiceEvents;
                    if (mediaService != null && volatileDicomHomeDir != null)
                    {
                        if (LogEvent.repositoryConnection.isOn)
                        {
                            DorlelioLog.LogInfo(LogEvent.repository, "Registering for Insert event. ServiceID: " + mediaServiceId);
                        }
                        mediaService.RegisterInsertEvent(OnMediaEvent, this.repositoryId);
                    }
                }

                if (mediaEjectEventListenerList.Count != 0)
                {
                    IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, mediaServiceId) as IMediaManagementServiceEvents;
                    if (mediaService != null && volatileDicomHomeDir != null)
                    {
                        if (LogEvent.repositoryConnection.isOn)
                        {
                            DorlelioLog.LogInfo(LogEvent.repository, "Registering for Eject event. ServiceID: " + mediaServiceId);
                        }
                        mediaService.RegisterEjectEvent(OnMediaEvent, this.repositoryId);
                    }
                }
                #endregion
            }
        }
        /// <summary>
        /// This method gets called when the IMediaManagementService raises Insert/Eject
        /// notification. The native PMSDICOM repository posts the same event to the
        /// registered clients for appropriate actions.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        public void OnMediaEvent(object sender, System.EventArgs eventArgs)
        {
            // Picks the list by event kind and posts one queued Event per listener with the
            // repository and the integer event code as arguments, so listeners are called through
            // the posted-event queue instead of inside the service callback.
            ArrayList listenerArrayList = null;
            // Arguments of any other type are ignored and nothing is posted.
            RemovableMediaEventArgs mediaEventArgs = eventArgs as RemovableMediaEventArgs;
            if (mediaEventArgs != null)
            {
                // Integer form of the event kind handed to listeners, e.g. an eject notice gives
                // (int)EjectEvent as the second argument.
                int actualEvent = 0;
                if (mediaEventArgs.MediaEvent == RemovableMediaEventArgs.MediaEvents.InsertEvent)
                {
                    listenerArrayList = mediaInsertEventListenerList;
                    actualEvent = (int)RemovableMediaEventArgs.MediaEvents.InsertEvent;
                }
                else if (mediaEventArgs.MediaEvent == RemovableMediaEventArgs.MediaEvents.EjectEvent)
                {
                    listenerArrayList = mediaEjectEventListenerList;
                    actualEvent = (int)RemovableMediaEventArgs.MediaEvents.EjectEvent;
                }

                lock (listenerArrayList)
                {
                    // Listeners are read under the same lock that the accessors and the remove
                    // callbacks take.
                    int listenerCount = listenerArrayList.Count;
                    for (int i = 0; i < listenerCount; i++)
                    {
                        MediaEventHandler clientListener = (MediaEventHandler)listenerArrayList[i];
                        // Remove callback chosen per event kind so a posted event can drop its own
                        // listener from the matching list.
                        RemoveTargetDelegate removeEvent = null;
                        if (actualEvent == (int)RemovableMediaEventArgs.MediaEvents.EjectEvent)
                        {
                            removeEvent = RemoveEjectHandler;
                        }
                        else
                        {
                            removeEvent = RemoveInsertHandler;
                        }
                        Event clientEvent = new Event(clientListener, new Object[] { this, actualEvent }, removeEvent);
                        Zentevik.EvvaVex.Private.Base.Utilities.Threading.PostedEventQueue.EventQueue.PostEvent(clientEvent);
                    }
                }
            }
        }
        #region Remove listener methods
        /// <summary>
        /// Remove callback for posted eject events: drops the target listener and, once the list is
        /// empty, unregisters from the service exactly as the Ejected remove accessor does.
        /// </summary>
        private void RemoveEjectHandler(object sender, Delegate target)
        {
            lock (mediaEjectEventListenerList)
            {
                mediaEjectEventListenerList.Remove(target);
            
                if (mediaEjectEventListenerList.Count == 0)
                {
                    IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                    if (mediaService != null)
                    {
                        mediaService.UnregisterEjectEvent(OnMediaEvent, this.repositoryId);
                    }
                }
            }

        }

        /// <summary>
        /// Insert counterpart of RemoveEjectHandler, working on the insert list and the insert
        /// registration.
        /// </summary>
        private void RemoveInsertHandler(object sender, Delegate target)
        {
            lock (mediaInsertEventListenerList)
            {
                mediaInsertEventListenerList.Remove(target);

                if (mediaInsertEventListenerList.Count == 0)
                {
                    IMediaManagementServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IMediaManagementServiceEvents;
                    if (mediaService != null)
                    {
                        mediaService.UnregisterInsertEvent(OnMediaEvent, this.repositoryId);
                    }
                }
            }
        }
        #endregion
        #endregion

        #region IDataRepository Members
        /// <summary>
        /// Returns volume label based on underlying repository.
        /// <par>
        /// In case of media instances, returns the volume label from RemovableMediaService.
        /// </par>
        /// If the media service is not available, delegates the call to base.VolumeLabel.
        /// </summary>
        public override string VolumeLabel
        {
            // Asks the media service for the label of this repository id; only when the service
            // cannot be obtained does it fall back to the base class value.
            get
            {
                String retVolumeLabel = null;
                IMediaManagementService mediaService = ServiceCreation.GetService(this.GetType().Name, PMSDICOMRemovableMediaRepository.MediaServiceId) as IMediaManagementService;
                if (mediaService != null)
                {
                    retVolumeLabel = mediaService.GetVolumeLabel(repositoryId);
                }
                else
                {
                    retVolumeLabel = base.VolumeLabel;
                }
                return retVolumeLabel;
            }
        }
        /// <summary>
        /// Returns an holder of repository information like composite status on the underlying repository.
        /// <par>
        /// In case of media instances, returns the status from RemovableMediaService.
        /// </par>
        /// If the media service is not available, null is returned.
        /// </summary>
        public override IDataObject RepositoryInfo
        {
            get
            {
                // The service's info for this repository id is turned into a data object by
                // DAIStreamUtil; without the service the result is null and, unlike VolumeLabel,
                // no base fallback is tried.
                IMediaRepositoryInfo mediaRepositoryInfo = ServiceCreation.GetService(this.GetType().Name, PMSDICOMRemovableMediaRepository.MediaServiceId) as IMediaRepositoryInfo;
                if (mediaRepositoryInfo != null)
                {
                    return DAIStreamUtil.GetDataObject(mediaRepositoryInfo.GetRepositoryInfo(this.repositoryId));
                }
                return null;
            }
        }
        #endregion

        #region IDICOMHomeDir Members
        /// <summary>
        /// Accessor for DICOMHomeDir
        /// </summary>
        public virtual String DICOMHomeDir
        {
            // The native repository's value wins when it implements IDICOMHomeDir; the local field
            // answers only when there is no such native repository.
            get
            {
                if (nativeRepository != null && nativeRepository is IDICOMHomeDir)
                {
                    return ((IDICOMHomeDir)nativeRepository).DICOMHomeDir;
                }
                return this.dicomHomeDir;
            }
            // Stores locally and forwards to the native repository, so both sources the getter
            // consults hold the same value.
            set
            {
                this.dicomHomeDir = value;
                if (nativeRepository != null && nativeRepository is IDICOMHomeDir)
                {
                    ((IDICOMHomeDir)nativeRepository).DICOMHomeDir = value;
                }
            }
        }

        /// <summary>
        /// Write-only; the context goes to the native repository and is dropped when that
        /// repository does not implement IDICOMHomeDir.
        /// </summary>
        public virtual DICOMDirContext DICOMDirOpenContext
		{
			set
			{
				if (nativeRepository != null && nativeRepository is IDICOMHomeDir)
				{
					((IDICOMHomeDir)nativeRepository).DICOMDirOpenContext = value;
				}
			}
		}
        #endregion
        #region IRepositoryUpdatedEvent Members
        /// <summary>
        /// Listener list for RepositoryUpdated and its lock; unlike the media events, its service
        /// registration is keyed by the home directory, not the repository id.
        /// </summary>
        private List<RepositoryUpdatedEventHandler> repositoryUpdatedListenerList = new List<RepositoryUpdatedEventHandler>(5);
        /// <summary>
        /// A native PMSDICOM repository implements this event to notify registering clients
        /// about repository updates raised by the media service.
        /// </summary>
        public event RepositoryUpdatedEventHandler RepositoryUpdated
        {
            // Here the service lookup happens inside the lock and only for the first subscriber,
            // and the handler is added even when the service is unavailable.
            add
            {
                lock (repositoryUpdatedListenerList)
                {
                    if (repositoryUpdatedListenerList.Count == 0)
                    {
                        IRepositoryServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IRepositoryServiceEvents;
                        if (mediaService != null)
                        {
                            mediaService.RegisterRepositoryUpdateEvent(OnRepositoryUpdatedEvent, this.DICOMHomeDir);
                        }
                    }
                    repositoryUpdatedListenerList.Add(value);
                }
            }
            // The unregister call passes the current DICOMHomeDir, so it matches the registration
            // only if the home directory is unchanged since the first subscriber was added.
            remove
            {
                lock (repositoryUpdatedListenerList)
                {
                    repositoryUpdatedListenerList.Remove(value);
                    if (repositoryUpdatedListenerList.Count == 0)
                    {
                        IRepositoryServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IRepositoryServiceEvents;
                        if (mediaService != null)
                        {
                            mediaService.UnregisterRepositoryUpdateEvent(OnRepositoryUpdatedEvent, this.DICOMHomeDir);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method gets called when the IMediaManagementService raises RepositoryUpdated
        /// notification. The native PMSDICOM repository notifies registering clients and in turn propagates
        /// the event.
        /// </summary>
        public void OnRepositoryUpdatedEvent(object sender)
        {
            // Posts one queued Event per listener with the repository as the only argument; the
            // sender supplied by the service is not passed on.
            lock (repositoryUpdatedListenerList)
            {
                int listenerCount = repositoryUpdatedListenerList.Count;
                for (int i = 0; i < listenerCount; i++)
                {
                    RepositoryUpdatedEventHandler clientListener = repositoryUpdatedListenerList[i];

                    Event clientEvent = new Event(clientListener, new Object[] { this }, RemoveRepositoryUpdatedHandler);
                    Zentevik.EvvaVex.Private.Base.Utilities.Threading.PostedEventQueue.EventQueue.PostEvent(clientEvent);
                }
            }
          }

        /// <summary>
        /// Remove callback given to each posted repository-update event; once the last listener is
        /// gone it unregisters using the home directory, as the remove accessor does.
        /// </summary>
        private void RemoveRepositoryUpdatedHandler(object sender, Delegate target)
        {
            lock (repositoryUpdatedListenerList)
            {
                repositoryUpdatedListenerList.Remove((RepositoryUpdatedEventHandler)target);
             
                if (repositoryUpdatedListenerList.Count == 0)
                {
                    IRepositoryServiceEvents mediaService = ServiceCreation.GetService(this.GetType().Name, MediaServiceId) as IRepositoryServiceEvents;
                    if (mediaService != null)
                    {
                        mediaService.UnregisterRepositoryUpdateEvent(OnRepositoryUpdatedEvent, this.DICOMHomeDir);
                    }
                }
            }
        }
        #endregion
    }
}
