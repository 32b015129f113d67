/*
 * Watches WMI for changes to CD-ROM logical disks (DriveType 5) and forwards them as insert or
 * eject notifications to handlers registered per drive key. Subscribe stores a handler in one of
 * two tables and starts the watcher if it is not running. Unsubscribe removes it and stops the
 * watcher once both tables are empty. EventArrived treats a null VolumeName as eject (2) and
 * anything else as insert (1). MediaEvent then looks up handlers by the single character before
 * the colon in DeviceID and calls each one.
 */
using System;
using System.Collections;
using System.Management;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	public class MountableMediaEventsHelper
	{
		/// <summary>
		/// Stays null until a scan finds at least one CD drive; it is shared through static state
		/// and built from the drives present at that scan.
		/// </summary>
		private static string wqlConditionString = null;
        /// <summary>
        /// Set only after a successful scan, so drives that appear later are never added to the
        /// condition.
        /// </summary>
        private static bool init = false;
        /// <summary>
        /// Non-null exactly while listening; StartListening and StopListening test it under
        /// lock(this) as the running flag.
        /// </summary>
        private ManagementEventWatcher watcher;
        /// <summary>
        /// Maps a subscriber key to an ArrayList of MediaEventHandler; lookups use one drive letter
        /// such as "F", so keys must have that form to ever match.
        /// </summary>
        private Hashtable mediaInfoVsEjectEventHandler = new Hashtable();
        private Hashtable mediaInfoVsInsertEventHandler = new Hashtable();
        /// <summary>
        /// Created eagerly; the private constructor leaves Instance as the only way to reach it.
        /// </summary>
        private readonly static MountableMediaEventsHelper instance = new MountableMediaEventsHelper();
        private MountableMediaEventsHelper()
        {
        }

        /// <summary>
        /// Stops a watcher that is still running when the singleton is collected.
        /// </summary>
        ~MountableMediaEventsHelper()
        {
            if (watcher != null)
				StopListening();
        }

        public static MountableMediaEventsHelper Instance
        {
            get
            {
                return instance;
            }
        }
		/// <summary>
		/// Runs from StartListening under lock(this) while watcher is null. If no CD drive is found
		/// it throws FailException and leaves watcher null, so the next Subscribe tries again.
		/// </summary>
		internal virtual void Initialize()
        {
            if(!init)
                PrepareWQLConditionString();
			
			if(wqlConditionString==null)
				throw new FailException("No Removable Media Found. Unable to Listen for Events");
				
			ConnectionOptions options =
				new ConnectionOptions();
			options.EnablePrivileges = true;
			//set up the options to enable privileges like eject/insert for removable media
			ManagementScope scope =
				new ManagementScope(@"root\CIMV2", options);

            // Watch for "Instance Modification" events with the condition specified
            WqlEventQuery query =
                    new WqlEventQuery();
            // The condition narrows these events to the scanned CD drives; EventArrived reads the
            // changed disk from TargetInstance.
            query.EventClassName = "__InstanceModificationEvent";
            query.Condition = wqlConditionString;
            //get notified within 2 sec  of the time the event happens	
            query.WithinInterval = new TimeSpan(0, 0, 2);
            // Use the preceding options and query
            watcher = new ManagementEventWatcher(scope, query);
            watcher.EventArrived += new EventArrivedEventHandler(EventArrived);
            // Start listening for events
            watcher.Start();
        }

        /// <summary>
        /// eventType 1 selects the insert table and any other value selects the eject table.
        /// </summary>
        private void MediaEvent(object sender, int eventType, string deviceID)
        {
            ArrayList mediaEventHandlers = null;
            // For DeviceID "F:", pos is 1 and the key is "F"; an ID with no colon dispatches
            // nothing.
            int pos = deviceID.IndexOf(":");
            if (pos != -1)
            {
                if (eventType == 1)
                {
                    lock (mediaInfoVsInsertEventHandler)
                    {
                        // The list is cloned while the table lock is held, because
                        // GetMediaEventHandler returns the live list.
                        mediaEventHandlers = GetMediaEventHandler(deviceID[pos - 1].ToString(), false);
                        if (mediaEventHandlers != null)
                            mediaEventHandlers = (ArrayList)mediaEventHandlers.Clone();
                    }
                }
                else
                {
                    lock (mediaInfoVsEjectEventHandler)
                    {
                        mediaEventHandlers = GetMediaEventHandler(deviceID[pos - 1].ToString(), true);
                        if (mediaEventHandlers != null)
                            mediaEventHandlers = (ArrayList)mediaEventHandlers.Clone();
                    }
                }
                if (mediaEventHandlers != null)
                {
                    // This walks a copy taken under the subscription lock, so a Subscribe or
                    // Unsubscribe for the same letter during the loop does not affect it.
                    foreach (MediaEventHandler eventHandler in mediaEventHandlers)
                    {
                        // Handlers run on the watcher's event thread, outside any lock, and
                        // receive this helper and the event type.
                        eventHandler(this, eventType);
                    }
                }
            }
        }
       
        /// <summary>
        /// prepare the conditions under which an Instance Modification event will have to be returned
        /// we want events for removable media only especially CD drives. as this is used for autorecognition
        /// </summary>
        private void PrepareWQLConditionString()
        {
             //get the list of logical drives that are CD drives. 
            SelectQuery query = new SelectQuery("select * from Win32_LogicalDisk where DriveType = 5");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            // Runs the query synchronously; the drive list is fixed at this moment.
            ManagementObjectCollection logicalDrives = searcher.Get();
       
            const string prefix = "TargetInstance.DeviceID = ";
            string cond1 = null;
            bool first = true;
            //for each CD drive, set up a condition e.g. (e.g  TargetInstance.DeviceID = "F:" OR TargetInstance.DeviceID = "G:") 
            foreach (ManagementObject drive in logicalDrives)
            {
                if (first)
                {
                    // Name holds a value such as "F:", which the code quotes into the condition.
                    cond1 += prefix + "\"" + drive["Name"].ToString() + "\"";
                    first = false;
                }
                else
                {
                    cond1 += " OR " + prefix + " \"" + drive["Name"].ToString() + "\"";
                }
            }
            if (cond1 != null)
            {
                // Stays null when no drive has DriveType 5, so Initialize throws; init stays
                // unset, so a later subscribe scans again.
                wqlConditionString = "TargetInstance isa 'Win32_LogicalDisk' and TargetInstance.DriveType=5" + " AND ( " + cond1 + " )";
                init = true;
            }
        }

        /// <summary>
        /// A listener added twice is stored twice and called twice per event. The handler is stored
        /// before StartListening runs, so it stays registered even if that call throws
        /// FailException.
        /// </summary>
        public virtual void Subscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent)
        {
            if (forEjectEvent)
            {
                lock (mediaInfoVsEjectEventHandler)
                {
                    ArrayList eventHandlers = (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (eventHandlers != null)
                        eventHandlers.Add(eventListener);
                    else
                    {
                        // Created only for a key's first handler, then written back under the same
                        // lock.
                        eventHandlers = new ArrayList(2);
                        eventHandlers.Add(eventListener);
                    }
                    mediaInfoVsEjectEventHandler[mediaInfo] = eventHandlers;
                }
            }
            else
            {
                lock (mediaInfoVsInsertEventHandler)
                {
                    ArrayList eventHandlers = (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];
                    if (eventHandlers != null)
                        eventHandlers.Add(eventListener);
                    else
                    {
                        eventHandlers = new ArrayList(2);
                        eventHandlers.Add(eventListener);
                    }
                    mediaInfoVsInsertEventHandler[mediaInfo] = eventHandlers;
                }
            }
            // Calls Initialize only when no watcher exists yet, so repeated subscriptions share
            // one watcher.
            StartListening();
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching entry, so a listener subscribed twice
        /// needs two calls.
        /// </summary>
        public virtual void Unsubscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent)
        {
            if (forEjectEvent)
            {
                lock (mediaInfoVsEjectEventHandler)
                {
                    ArrayList eventHandlers = (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (eventHandlers != null)
                    {
                        if (eventHandlers.Contains(eventListener))
                        {
                            eventHandlers.Remove(eventListener);
                        }
                        // An emptied list is removed from its table, so the table counts reflect
                        // only keys with live handlers.
                        if (eventHandlers.Count == 0)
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
                    ArrayList eventHandlers = (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];
                    if (eventHandlers != null)
                    {
                        if (eventHandlers.Contains(eventListener))
                        {
                            eventHandlers.Remove(eventListener);
                        }
                        if (eventHandlers.Count == 0)
                        {
                            mediaInfoVsInsertEventHandler.Remove(mediaInfo);
                        }
                    }
                }
            }
            lock (this)
            {
                // Reads both counts under lock(this) rather than the table locks; when both are
                // zero the watcher is stopped.
                if (mediaInfoVsEjectEventHandler.Count == 0 && mediaInfoVsInsertEventHandler.Count == 0)
                {
                    StopListening();
                }
            }
        }

        /// <summary>
        /// Callers hold the lock of the table they query; a key with no handlers yields null.
        /// </summary>
        protected virtual ArrayList GetMediaEventHandler(string key, bool forEject)
        {
            ArrayList eventHandler = null;
            if (forEject)
                eventHandler = (ArrayList)mediaInfoVsEjectEventHandler[key];
            else
                eventHandler = (ArrayList)mediaInfoVsInsertEventHandler[key];
            return eventHandler;
        }

        protected void StartListening()
        {
            lock (this)
            {
                // Prevents a second watcher from being created while one is running.
                if (watcher == null)
                    Initialize();
            }
        }

        protected void StopListening()
        {
            lock (this)
            {
                if (watcher == null)
                    return;
                // Stops delivery and clears the field, so a later Subscribe builds a fresh watcher
                // through Initialize.
                watcher.Stop();
                watcher = null;
            }
        }

        public virtual void EventArrived(object sender, EventArrivedEventArgs e)
        {
            // TargetInstance is the Win32_LogicalDisk after the change; its properties decide the
            // event kind.
            PropertyDataCollection propertyDataCollection = ((ManagementBaseObject)e.NewEvent.GetPropertyValue("TargetInstance")).Properties;
            PropertyData volume = propertyDataCollection["VolumeName"];
            string deviceID = (string)propertyDataCollection["DeviceID"].Value;
            // No volume name is taken as an empty drive (eject); a name is taken as a mounted disc
            // (insert).
            if (volume.Value == null) //eject
            {
                MediaEvent(this, 2, deviceID);
            }
            else //insert
            {
                MediaEvent(this, 1, deviceID);
            }
        }
	}
}
