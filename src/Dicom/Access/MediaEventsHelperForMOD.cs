/*
 * Turns WMI modification events on disk drives into insert and eject callbacks for listeners
 * registered through the base class. The first subscription creates a ManagementEventWatcher that
 * polls Win32_DiskDrive instances. EventArrived classifies each change by the drive's Size and
 * passes an event code to MediaEvent. MediaEvent notifies listeners keyed by the drive number,
 * then those keyed by each drive letter mapped to that number. One static instance is exposed
 * through Instance, and its lock guards creating and stopping the watcher. After a stop, the
 * watcher is recreated rather than restarted.
 */
using System;
using System.Collections;
using System.Management;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
    /// <summary>
    /// Media events helper implementation that uses MOD.
    /// This is an appdomain neutral helper, there is only one instance of this class per process.
    /// </summary>
    public class MediaEventsHelperForMOD : MediaEventsHelperBase  {
        /// <summary>
        /// Singleton implementation
        /// </summary>
        public static IMediaEventsHelper Instance {
            get {
                return instance;
            } 
        }

        private static readonly MediaEventsHelperForMOD instance= new MediaEventsHelperForMOD();

        private MediaEventsHelperForMOD() {
        }

        /// <summary>
        /// A null watcher means not listening. StartListening creates one on demand, and
        /// StopListening nulls it so the next subscription builds a fresh watcher.
        /// </summary>
        private ManagementEventWatcher watcher = null;


        /// <summary>
        /// Initializes the media events helper.
        /// It starts listening to change in disk drives .
        /// </summary>
        internal virtual void Initialize()  {

            WqlEventQuery query = new WqlEventQuery();
            query.EventClassName = "__InstanceModificationEvent";
            query.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
            // WithinInterval sets a five-second polling interval, so a notification can arrive up
            // to that long after the drive changes.
            query.WithinInterval = new TimeSpan(0, 0, 5);

            watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += new EventArrivedEventHandler(EventArrived);

            // Start listening for events
            watcher.Start();
        }

        /// <summary>
        /// eventType 1 selects insert listeners and any other value selects eject listeners. The
        /// character five places past "DRIVE" is used as the key. For example, a DeviceID of
        /// \\.\PHYSICALDRIVE1 yields key "1". A DeviceID without "DRIVE" notifies nobody.
        /// </summary>
        private void MediaEvent(object sender , int eventType, string deviceID) {

            ArrayList mediaEventlist=null;

            //contains info of two drive numbers in case of a merged disk
            int index = deviceID.IndexOf("DRIVE");
            if(index != -1) { 
                if (eventType == 1) {
                    mediaEventlist = GetMediaEventHandler(deviceID[5 + index].ToString(), false);
                } else {
                    mediaEventlist = GetMediaEventHandler(deviceID[5 + index].ToString(), true);
                }
                if(mediaEventlist != null) {
                    foreach (MediaEventHandler eventHandler in mediaEventlist) {
                        eventHandler(this, eventType);
                    }
                }
                mediaEventlist = null;

                // Character arithmetic turns the digit into its integer value; for example, '1' -
                // '0' = 1. DeviceInfoHelper then maps that number to one or more drive letters.
                int driveNum = deviceID[index + 5] - '0';
                //driveLetter value can have multiple values seprated by comma
                string driveLetter = DeviceInfoHelper.GetDriveLetter(driveNum);
                // Splits a list such as "D,E" into "D" and "E", and a string with no comma becomes
                // a one-element list. Listeners keyed by each letter are notified, so a listener
                // keyed by number and one keyed by letter both receive the same event.
                index = driveLetter.IndexOf(",");
                ArrayList driveLetterList = new ArrayList();
                if ( index != -1 ) {
                    int startIndex = 0;
                    while ( index != -1 ) {
                        driveLetterList.Add(driveLetter.Substring(startIndex, index - startIndex));
                        startIndex = index + 1;
                        index = driveLetter.IndexOf(",", startIndex);
                    }
                    driveLetterList.Add(driveLetter.Substring(startIndex));
                } else {
                    driveLetterList.Add(driveLetter);
                }

                if(eventType == 1) {
                    for (int i = 0; i < driveLetterList.Count; i++) {
                        mediaEventlist = GetMediaEventHandler((string) driveLetterList[i], false);
                        if(mediaEventlist != null) {
                            foreach (MediaEventHandler eventHandler in mediaEventlist) {
                                eventHandler(this, eventType);
                            }
                        }
                    }
                }
                else {
                    for (int i = 0; i < driveLetterList.Count; i++) {
                        mediaEventlist = GetMediaEventHandler((string) driveLetterList[i], true);
                        if(mediaEventlist != null) {
                            foreach (MediaEventHandler eventHandler in mediaEventlist) {
                                eventHandler(this, eventType);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creating the watcher under the lock keeps concurrent subscribers from starting two
        /// watchers.
        /// </summary>
        protected override void StartListening(IRemovableMediaEvents mediaEvents) {
            lock (this) {
                if (watcher == null) {
                    Initialize();
                }
            }
        }

        protected override void StopListening(IRemovableMediaEvents eventsArgs) {
            lock (this) {
                if (watcher != null) {
                    watcher.Stop();
                }
                watcher = null; //as watcher.start() after watcher.stop() is not supported.
            }
        }

        public virtual void EventArrived(object sender, EventArrivedEventArgs e) {


            // TargetInstance holds the drive's state after the change. A null or "0" Size is
            // reported as eject (code 2), and any other value as insert (code 1).
            PropertyDataCollection properties = ((ManagementBaseObject)e.NewEvent.GetPropertyValue("TargetInstance")).Properties;
            PropertyData prop = properties["Size"];
            string devID = (string)properties["DeviceID"].Value;
            // property value set to 0 on EJECT event.
            if ((prop.Value == null) || (prop.Value.ToString().Equals("0"))) {
                if (LogEvent.mediaAccess.isOn) {
                    Log.LogInfo(LogEvent.mediaAccess, "Disk ejected on drive:" + devID);
                }
                MediaEvent(this, 2, devID);
            } else {
                if (LogEvent.mediaAccess.isOn) {
                    Log.LogInfo(LogEvent.mediaAccess, "Disk inserted on drive:" + devID);
                }
                MediaEvent(this, 1, devID);
            }

        }
    }
}
