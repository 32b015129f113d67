using System;
using System.Collections;
using System.Collections.Generic;
using System.Management; 

using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.RemovableMediaEvents;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using System.Threading;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
    /// <summary>
    /// This is a singleton class that registers for MEDIA events using WMI and 
    /// notifies all subscribers on the occurance of a media event.
    /// </summary>
    public class MediaEventsHelperForMod
    {
        private MediaEventsHelperForMod() { }

        /// <summary>
        /// The finalizer stops the WMI watcher so the subscription does not outlive the object.
        /// </summary>
        ~MediaEventsHelperForMod()
        {
            if (watcher != null)
            {
                StopListening();
            }
        }

        public static MediaEventsHelperForMod Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Initialize WMI and register for media events.
        /// </summary>
        internal virtual void Initialize()
        {

            // init is never set, so the condition string is rebuilt on every call; the null check
            // below therefore never fires here.
            if (!init)
            {
                SetWQLConditionString();
            }


            if (wqlConditionString == null)
            {
                throw new FailException("No MOD media Found. Unable to Listen for Events");
            } // if


            // Register for WMI events with the mentioned conditions
            // An instance event class is a base class for all instance events. 
            // The class has an embedded class instance, which holds a copy of the object 
            // instance that was affected by an event.

            ConnectionOptions options = new ConnectionOptions();
            options.EnablePrivileges = true;
            ManagementScope scope = new ManagementScope("root\\CIMV2", options);
            WqlEventQuery eventQuery = new WqlEventQuery();
            eventQuery.EventClassName = "__InstanceModificationEvent";
            eventQuery.Condition = wqlConditionString;
            // WMI polls for disk changes every two seconds, so events can arrive up to that long
            // after the media changes.
            eventQuery.WithinInterval = new TimeSpan(0, 0, 2);


            watcher = new ManagementEventWatcher(scope, eventQuery);
            watcher.EventArrived += new EventArrivedEventHandler(EventArrived);

            // Start listening for events
            Log.LogInfo(LogEvent.unknown, "Set up WMI events query for MOD");
            watcher.Start();
            Log.LogInfo(LogEvent.unknown, "Started listening for WMI MOD events ");


        } // Initialize()

        #region private methods
        /// <summary>
        /// Notify all MediaEventHandlers that have subscribed to media events
        /// </summary>
        /// <param name="sender">MessageObject</param>
        /// <param name="eventType">1 for Insert 2 for Eject</param>
        /// <param name="deviceID">Driveletter</param>
        private void MediaEvent(object sender, int eventType, string deviceID)
        {
            ArrayList eventHandlers = null;

            // Handlers are first looked up by the digit right after "DRIVE" in the device ID, then
            // again by each drive letter that disk maps to. For example, a device ID ending in
            // "DRIVE1" gives the key "1".
            int pos = deviceID.IndexOf("DRIVE");
            if (pos != -1)
            {
                if (eventType == MediaEventConstants.DEVICE_EVENT_ARRIVED)
                {
                    eventHandlers = GetMediaEventHandler(deviceID[pos + 5].ToString(), false);
                }
                else
                {
                    eventHandlers = GetMediaEventHandler(deviceID[pos + 5].ToString(), true);
                }
                if (eventHandlers != null)
                {
                    foreach (MediaEventHandler eventHandler in eventHandlers)
                    {
                        eventHandler(this, eventType);
                    }
                }
                eventHandlers = null;
                // This works only for single-digit drive numbers; a device ID ending in "DRIVE12"
                // gives drive 1.
                int driveID = deviceID[pos + 5] - '0';
                string driveLetter = DeviceInfoHelper.GetDriveLetter(driveID);
                // GetDriveLetter may return several letters separated by commas; each one becomes
                // a root key. For example, "D,E" gives "D:\" and "E:\".
                int commaPos = driveLetter.IndexOf(",");
                ArrayList driveLetters = new ArrayList();
                if (commaPos != -1)
                {
                    int i = 0;
                    while (commaPos != -1)
                    {
                        driveLetters.Add(driveLetter.Substring(i, commaPos - i) + ":\\");
                        i = commaPos + 1;
                        commaPos = driveLetter.IndexOf(",", i);
                    }
                    driveLetters.Add(driveLetter.Substring(i) + ":\\");
                }
                else
                {
                    driveLetters.Add(driveLetter + ":\\");
                }
                if (eventType == MediaEventConstants.DEVICE_EVENT_ARRIVED)
                {
                    for (int j = 0; j < driveLetters.Count; ++j)
                    {
                        eventHandlers = GetMediaEventHandler((string)driveLetters[j], false);
                        if (eventHandlers != null)
                        {
                            foreach (MediaEventHandler eventHandler in eventHandlers)
                            {
                                eventHandler(this, eventType);
                            }
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < driveLetters.Count; ++j)
                    {
                        eventHandlers = GetMediaEventHandler((string)driveLetters[j], true);
                        if (eventHandlers != null)
                        {
                            foreach (MediaEventHandler eventHandler in eventHandlers)
                            {
                                eventHandler(this, eventType);
                            }
                        }
                    }
                }
            }
        }

        private void SetWQLConditionString()
        {

            wqlConditionString = "TargetInstance ISA 'Win32_DiskDrive'";
        }
        #endregion

        #region public methods

        /// <summary>
        /// Register eventListener to a particular event that will happen for media 
        /// represented by mediaInfo. The forEjectEvent bool indicates whether eventListener 
        /// should recevie eject or insert media event. Also starts listening for media 
        /// events, by initializing WMI and registering for the following types of events:
        /// 1) PNP device insertion (arrival). 2) PNP device ejection (removal) 
        /// NOTE: Currently the mediaInfo is only the drive letter.
        /// </summary>
        /// <param name="eventListener">The handler needs to be called on and movedevent </param>
        /// <param name="mediaInfo">driveletter </param>
        /// <param name="forEjectEvent">"true" for eject event "false" for insert event</param>
        public virtual void Subscribe(MediaEventHandler eventListener,
                                       string mediaInfo, bool forEjectEvent)
        {
            ArrayList currentEventListeners;
            // Insert and eject listeners live in separate tables, each locked on its own table.
            if (forEjectEvent)
            {
                lock (mediaInfoVsEjectEventHandler)
                {
                    currentEventListeners =
                      (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (currentEventListeners != null)
                    {
                        currentEventListeners.Add(eventListener);
                    }
                    else
                    {
                        currentEventListeners = new ArrayList(2);
                        currentEventListeners.Add(eventListener);
                    }
                    mediaInfoVsEjectEventHandler[mediaInfo] = currentEventListeners;
                }
            }
            else
            {
                lock (mediaInfoVsInsertEventHandler)
                {
                    currentEventListeners =
                    (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];
                    if (currentEventListeners != null)
                    {
                        currentEventListeners.Add(eventListener);
                    }
                    else
                    {
                        currentEventListeners = new ArrayList(2);
                        currentEventListeners.Add(eventListener);
                    }
                    mediaInfoVsInsertEventHandler[mediaInfo] = currentEventListeners;
                }
            }
            // start listening

            StartListening();

        }

        /// <summary>
        /// UnRegister eventListener to a particular event that will happen for media 
        /// represented by mediaInfo. The forEjectEvent bool indicates whether eventListener 
        /// should recevie eject or insert media event.
        /// </summary>
        /// <param name="eventListener">The handler needs to be called on and movedevent</param>
        /// <param name="mediaInfo">driveletter</param>
        /// <param name="forEjectEvent">"true" for eject event "false" for insert event</param>
        public virtual void Unsubscribe(MediaEventHandler eventListener,
                                    string mediaInfo, bool forEjectEvent)
        {
            ArrayList currentEventListeners;
            if (forEjectEvent)
            {
                lock (mediaInfoVsEjectEventHandler)
                {
                    currentEventListeners =
                      (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (currentEventListeners != null)
                    {
                        if (currentEventListeners.Contains(eventListener))
                        {
                            currentEventListeners.Remove(eventListener);
                        }
                        // if this media has no more subscribers, remove it from list. 
                        if (currentEventListeners.Count == 0)
                        {
                            mediaInfoVsEjectEventHandler.Remove(mediaInfo);
                        }
                    }
                }
            }
            else
            {
                lock (mediaInfoVsInsertEventHandler)
                {
                    currentEventListeners =
                     (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];
                    if (currentEventListeners != null)
                    {
                        if (currentEventListeners.Contains(eventListener))
                        {
                            currentEventListeners.Remove(eventListener);
                        }
                        // if this media has no more subscribers, remove it from list. 
                        if (currentEventListeners.Count == 0)
                        {
                            mediaInfoVsInsertEventHandler.Remove(mediaInfo);
                        }
                    }
                }
            }

            // The watcher stops only once neither table has any subscriber.
            lock (this)
            {
                if (mediaInfoVsEjectEventHandler.Count == 0 &&
                    mediaInfoVsInsertEventHandler.Count == 0 &&
                    watcher != null)
                {
                    StopListening();
                }
            }

        }
        #endregion

        #region protected methods
        /// <summary>
        /// Using the key get a list of all MediaEventHandlers that should be 
        /// called on each particular event for that media key.
        /// </summary>
        /// <param name="key">key is used to get the MediaEventHandlers for 
        /// that particular type of media</param>
        /// <param name="forEject">should get event handler for "eject" or 
        /// "insert" event</param>
        /// <returns>ArrayList containing MediaEventHandlers</returns>
        protected virtual ArrayList GetMediaEventHandler(string key, bool forEject)
        {
            ArrayList eventHandlerArray = null;
            if (forEject)
            {
                // The read takes the table lock and returns a copy, so callers can enumerate it
                // while Subscribe or Unsubscribe run.
                lock (mediaInfoVsEjectEventHandler)
                {
                    eventHandlerArray = (ArrayList)mediaInfoVsEjectEventHandler[key];
                    if (eventHandlerArray != null)
                    {
                        eventHandlerArray = (ArrayList)eventHandlerArray.Clone();
                    }
                }
            }
            else
            {
                lock (mediaInfoVsInsertEventHandler)
                {
                    eventHandlerArray = (ArrayList)mediaInfoVsInsertEventHandler[key];
                    if (eventHandlerArray != null)
                    {
                        eventHandlerArray = (ArrayList)eventHandlerArray.Clone();
                    }
                }
            }
            return eventHandlerArray;
        }


        /// <summary>
        /// Lock and start listening for media events.
        /// </summary>
        protected void StartListening()
        {
            lock (this)
            {
                if (watcher == null)
                {
                    Initialize();
                }
            }
        } // start listening for media events


        /// <summary>
        /// Lock and stop listening for media events.
        /// </summary>
        protected void StopListening()
        {
            lock (this)
            {
                // This throws if the watcher is already null.
                watcher.Stop();
                watcher = null;
            }

        } // stoplistening

        #endregion


        #region protected member variables
        static string wqlConditionString = null;
        static bool init = false;
        private static readonly MediaEventsHelperForMod instance = new MediaEventsHelperForMod();
        // We need a Dictionary that will allow us to query this event handler collection based
        // on the storage ID (storage ID of the media on which any study/image is available)
        private Hashtable mediaInfoVsEjectEventHandler = new Hashtable();
        private Hashtable mediaInfoVsInsertEventHandler = new Hashtable();
        #endregion protected member variables

        //WMI watcher for disk changes
        private ManagementEventWatcher watcher;


        public virtual void EventArrived(object sender, EventArrivedEventArgs e)
        {
            PropertyData pd;
            PropertyDataCollection moc;


            Log.LogInfo(LogEvent.unknown, "EventArrived called");

            // A Size of null or "0" on the modified Win32_DiskDrive means the media was removed;
            // any other size means media is present.
            moc = ((ManagementBaseObject)e.NewEvent.GetPropertyValue("TargetInstance")).Properties;
            pd = moc["Size"];
            string deviceID = (string)moc["DeviceID"].Value;
            if (pd.Value == null || pd.Value.ToString().Equals("0"))
            {
                Log.LogInfo(LogEvent.unknown, "Disk ejected on drive:"+deviceID);
                MediaEvent(this, MediaEventConstants.DEVICE_EVENT_REMOVED, deviceID);
            }
            else
            {
                Log.LogInfo(LogEvent.unknown, "Disk inserted on drive:"+deviceID);
                MediaEvent(this, MediaEventConstants.DEVICE_EVENT_ARRIVED, deviceID);
            }
        }

    } // class
}// namespace
