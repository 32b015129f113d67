using System;
using System.Runtime.ExceptionServices;
using System.Collections;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;



using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DORLELIO Repository Connection for DICOM media (both mounted or mounatble media) that provides
    /// standard import/export services and service hook ups. This repository is provide mounted media
    /// handling for usage at GR field.
    /// </summary>
    public class PMSDICOMMODConnection : PMSDICOMMediaDataRepositoryConnection, IMediaEvents
    {
        #region Media events and event delegates
        
        /// <summary>
        /// Hides the base class's private homeDir and is filled separately in Init with the same
        /// configuration key.
        /// </summary>
        private string      homeDir;       //to keep provided homedir
        /// <summary>
        /// Eject listeners. The helper is subscribed only while this list is non-empty.
        /// </summary>
        private ArrayList mediaEjectEventListenerList = new ArrayList(5);
        /// <summary>
        /// Insert listeners, kept apart from eject listeners so one subscription per event kind is
        /// made.
        /// </summary>
        private ArrayList mediaInsertEventListenerList = new ArrayList(5);

        /// <summary>
        /// Default constructor.
        /// </summary>
        public PMSDICOMMODConnection()
        {
            // Logging is done only when the repositoryConnection log event is enabled.
            if (LogEvent.repositoryConnection.isOn)
            {
                Log.LogInfo(LogEvent.repositoryConnection, "PMSDICOMMODConnection()");
            }
        }

        /// <summary>
        /// Override the Init method for the providing of information about the repository provider usage.
        /// </summary>
        /// <param name="repository">Data repository on which this repository connection is subject via the "GenericDataRepository.OpenRepositoryConnection" method.</param>
        /// <param name="dictionary">Not used by this connection.</param>
        /// <param name="nativeLevel">Not used by this connection.</param>
        /// <param name="newBrokerContext">Not used by this connection.</param>
        /// <param name="newConfigurationData">Access Architecture Object, that provides initialisation information.</param>
        public override void Init(IDataRepository repository, IDataDictionary dictionary, IDataRepository nativeLevel, string newBrokerContext,
                           IDataObject config)
        {
            // The base Init must run first so ConfigurationData is available.
            base.Init(repository, dictionary, nativeLevel, newBrokerContext, config);

            // Used as the device key for the media helper subscriptions below.
            homeDir = DAIUtil.GetStringValue(ConfigurationData, 805376036u);
        }

        /// <summary>
        /// Method to Throw an FailException if the functionality is not provided
        /// </summary>
        /// <param name="msg"></param>
        private void LogException(string msg)
        {
            // Same message format and error code 4 as in the base class.
            FailException e = new FailException(msg + "because the attribute 'createInMemoryDicomDir' is set to TRUE");
            e.ErrorCode = 4;
            throw e;
        }

        #endregion

   
        #region IMediaEvents Members

        /// <summary>
        /// Add listeners.
        /// </summary>
        public event MediaEventHandler Inserted
        {
            add
            {                
                lock (mediaInsertEventListenerList)
                {
                    // Subscribe to the shared helper only when the first insert listener arrives. The
                    // false argument selects insert events.
                    if (mediaInsertEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        MEDM.Subscribe(new MediaEventHandler(OnModMediaEvent), homeDir, false);
                    }
                    // Added after subscribing, so the count check above sees the state before this
                    // listener.
                    mediaInsertEventListenerList.Add(value);
                }
            }
            remove
            {
                lock (mediaInsertEventListenerList)
                {
                    // Removing a handler that was never added leaves the count unchanged and still
                    // triggers unsubscribe when the list is empty.
                    mediaInsertEventListenerList.Remove(value);

                    if (mediaInsertEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        // Unsubscribe uses a new delegate for the same method, which must compare
                        // equal to the one given at subscribe time.
                        MEDM.Unsubscribe(new MediaEventHandler(OnModMediaEvent), homeDir, false);
                    }
                }
            }
        }

        public event MediaEventHandler Ejected
        {
            add
            {
                lock (mediaEjectEventListenerList)
                {
                    // The true argument selects eject events.
                    if (mediaEjectEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        MEDM.Subscribe(new MediaEventHandler(OnModMediaEvent), homeDir, true);
                    }
                    mediaEjectEventListenerList.Add(value);
                }
            }
            remove
            {
                lock (mediaEjectEventListenerList)
                {
                    mediaEjectEventListenerList.Remove(value);

                    if (mediaEjectEventListenerList.Count == 0)
                    {
                        // Drops the eject subscription once no eject listeners remain.
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        MEDM.Unsubscribe(new MediaEventHandler(OnModMediaEvent), homeDir, true);
                    }
                }
            }
        }

        /// <summary>
        /// OnModMediaEvent delegate method to send media inserted events to either Inserted or Ejected subscribers.
        /// Methods with these signatures are acceptable:
        /// 
        /// void OnMediaInsertEvent()
        /// void OnMediaInsertEvent(object sender, int eventType)
        /// </summary>
        /// <param name="sender"></param>
        public void OnModMediaEvent(object sender, int eventType)
        {
            // eventType 1 means insert. Every other value is treated as eject.
            ArrayList listenerList = null;
            if (eventType == 1)
            {
                listenerList = mediaInsertEventListenerList;
            }
            else // (eventType == MediaEvents.EjectEventType)
            {
                listenerList = mediaEjectEventListenerList;
            }
                    
            // The lock is held while listeners run, so a listener that adds or removes on another
            // thread waits until dispatch ends.
            lock (listenerList)
            {
                object[] listenerSnapshot = listenerList.ToArray();
                int listenerCount = listenerSnapshot.Length;
                for (int listenIdx = 0; listenIdx < listenerCount; listenIdx++) //Using Step Size 1 we do not need the step command -> i=i+1
                {
                    MediaEventHandler listener = (MediaEventHandler) listenerSnapshot[listenIdx];
                    // No try/catch here, so an exception from one listener stops delivery to the
                    // rest and reaches the helper.
                    listener(this, eventType);
                }
            }
        }

        #endregion

    }
}
