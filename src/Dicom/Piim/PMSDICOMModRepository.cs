using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// DORLELIO MOD Repository that provides standard import/export services and service 
    /// hook ups. Classes that use this class:
    /// <ul>
    /// <li>DICIOM Native DMS services</li>
    /// </ul>
    /// </summary>
    public class PMSDICOMModRepository: PMSDICOMMediaDataRepository, IMediaEvents
    {
        #region Media events and event delegates
        /// <summary>
        /// Eject listeners. The shared helper is subscribed only while this list is non-empty.
        /// </summary>
        private ArrayList mediaEjectEventListenerList = new ArrayList(5);
        /// <summary>
        /// Insert listeners, kept apart from eject listeners.
        /// </summary>
        private ArrayList mediaInsertEventListenerList = new ArrayList(5);
        /// <summary>
        /// Device key for subscriptions. It falls back in order: DICOMHomeDir, then the configured
        /// attribute, then "1".
        /// </summary>
        private string ModDeviceNumber
        {
            get
            {
                // For backward compatibility the DICOMHomeDir is used to determine the device number;
                // if it is null, the configured device number attribute is used, and if that is missing "1" is taken.
                string moddeviceNumm = DICOMHomeDir;
                if (moddeviceNumm == null)
                {
                    // The third argument is the default value when the attribute is absent.
                    moddeviceNumm = DAIUtil.GetStringValue(ConfigurationData, 805376001u, "1");
                }
                return moddeviceNumm;
            }
        }
        /// <summary>
        /// Add listeners.
        /// </summary>
        public event MediaEventHandler Inserted
        {
            add
            {
                lock (mediaInsertEventListenerList)
                {
                    if (mediaInsertEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        // ModDeviceNumber is read again at each call, so a changed DICOMHomeDir
                        // between subscribe and unsubscribe would give different keys.
                        MEDM.Subscribe(new MediaEventHandler(OnModMediaEvent), ModDeviceNumber, false);
                    }
                    // Added after subscribing, so only the first listener triggers the subscription.
                    mediaInsertEventListenerList.Add(value);
                }
            }
            remove
            {
                lock (mediaInsertEventListenerList)
                {
                    // Remove drops the first matching entry only.
                    mediaInsertEventListenerList.Remove(value);

                    if (mediaInsertEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        // Unsubscribe happens once the last insert listener has gone.
                        MEDM.Unsubscribe(new MediaEventHandler(OnModMediaEvent), ModDeviceNumber, false);
                    }
                }
            }
        }

        /// <summary>
        /// Add/remove listeners for media ejection events.
        /// </summary>
        public event MediaEventHandler Ejected
        {
            add
            {
                lock (mediaEjectEventListenerList)
                {
                    if (mediaEjectEventListenerList.Count == 0)
                    {
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        // The true argument selects eject events.
                        MEDM.Subscribe(new MediaEventHandler(OnModMediaEvent), ModDeviceNumber, true);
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
                        MediaEventsHelperForMod MEDM = MediaEventsHelperForMod.Instance;
                        // Unsubscribe happens once the last eject listener has gone.
                        MEDM.Unsubscribe(new MediaEventHandler(OnModMediaEvent), ModDeviceNumber, true);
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
            ArrayList listenerList = null;

            // eventType 1 means insert. Any other value goes to the eject listeners.
            if (eventType == 1)
            {
                listenerList = mediaInsertEventListenerList;
            }
            else // (eventType == MediaEvents.EjectEventType)
            {
                listenerList = mediaEjectEventListenerList;
            }

            // The listener list is locked for the whole dispatch, and listeners run inside the
            // lock.
            lock (listenerList)
            {
                object[] listeners = listenerList.ToArray();
                int listenerCount = listeners.Length;
                for (int listenIdx = 0; listenIdx < listenerCount; listenIdx++) //Using Step Size 1 we do not need the step command -> i=i+1
                {
                    MediaEventHandler listener = (MediaEventHandler)listeners[listenIdx];
                    try
                    {
                        // Each listener is wrapped separately, so one failing listener does not
                        // stop the rest.
                        listener(this, eventType);
                    }
                    catch
                    { 
                    // ignore all exceptions as otherwise this notification would never happen again.
                    // GEX plugins may have been detached by now. 
                    }
                }
            }
        }


        #endregion

    }
}
