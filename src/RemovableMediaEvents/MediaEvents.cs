using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Threading;
using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.RemovableMediaEvents
{
    /// <summary>
    /// The insert and eject events of drives, by drive letter. The drive X holds a medium while its folder (setting
    /// Devices.X, else the folder "X:" in the working directory) exists and is not empty; a watcher thread looks at the folders of the
    /// subscribed drives and calls their insert listeners when a medium comes and their eject listeners when it
    /// goes (event types DEVICE_EVENT_ARRIVED and DEVICE_EVENT_REMOVED).
    /// </summary>
    public class MediaEvents : IDeviceChangeNotification
    {
        /// <summary>How often the watcher looks at the drive folders, in milliseconds.</summary>
        private const int PollInterval = 100;

        private readonly Dictionary<char, List<MediaEventHandler>> insertListeners = new Dictionary<char, List<MediaEventHandler>>();
        private readonly Dictionary<char, List<MediaEventHandler>> ejectListeners = new Dictionary<char, List<MediaEventHandler>>();
        private readonly Dictionary<char, bool> mediumPresent = new Dictionary<char, bool>();
        private Thread watcher;

        public void Subscribe(MediaEventHandler eventListener, char driveLetter, bool forEjectEvent)
        {
            lock (this)
            {
                Dictionary<char, List<MediaEventHandler>> table = forEjectEvent ? ejectListeners : insertListeners;
                List<MediaEventHandler> listeners;
                if (!table.TryGetValue(driveLetter, out listeners))
                    table[driveLetter] = listeners = new List<MediaEventHandler>();
                listeners.Add(eventListener);
                if (!mediumPresent.ContainsKey(driveLetter))
                    mediumPresent[driveLetter] = HasMedium(driveLetter);
                if (watcher == null)
                {
                    watcher = ThreadUtil.CreateThread(Watch);
                    watcher.Start();
                }
            }
        }

        public void Unsubscribe(MediaEventHandler eventListener, char driveLetter, bool forEjectEvent)
        {
            lock (this)
            {
                Dictionary<char, List<MediaEventHandler>> table = forEjectEvent ? ejectListeners : insertListeners;
                List<MediaEventHandler> listeners;
                if (table.TryGetValue(driveLetter, out listeners))
                {
                    listeners.Remove(eventListener);
                    if (listeners.Count == 0)
                        table.Remove(driveLetter);
                }
                if (insertListeners.Count == 0 && ejectListeners.Count == 0)
                    watcher = null;   // the watcher ends at its next look
            }
        }

        private static bool HasMedium(char driveLetter)
        {
            string folder = Wall.RootGetString("Devices", driveLetter.ToString(), driveLetter + ":");
            return Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0;
        }

        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(PollInterval);
                var calls = new List<KeyValuePair<MediaEventHandler, int>>();
                lock (this)
                {
                    if (watcher != Thread.CurrentThread)
                        return;
                    foreach (char drive in new List<char>(mediumPresent.Keys))
                    {
                        bool present = HasMedium(drive);
                        if (present == mediumPresent[drive])
                            continue;
                        mediumPresent[drive] = present;
                        int eventType = present ? MediaEventConstants.DEVICE_EVENT_ARRIVED : MediaEventConstants.DEVICE_EVENT_REMOVED;
                        List<MediaEventHandler> listeners;
                        if ((present ? insertListeners : ejectListeners).TryGetValue(drive, out listeners))
                            foreach (MediaEventHandler listener in listeners)
                                calls.Add(new KeyValuePair<MediaEventHandler, int>(listener, eventType));
                    }
                }
                foreach (KeyValuePair<MediaEventHandler, int> call in calls)
                {
                    try
                    {
                        call.Key(this, call.Value);
                    }
                    catch (Exception)
                    {
                        // one failing listener does not stop the others
                    }
                }
            }
        }
    }
}
