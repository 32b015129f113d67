// Stand-in for the platform's removable media service: the drive of each registered repository is its home folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Interfaces.Connectivity.Media;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Types.DataAccess.DataObject;

namespace ConnectivityHost
{
    /// <summary>
    /// Stand-in for the platform's removable media service ("RemovableMediaService"): the drive of a removable
    /// media repository is its home folder (0x30011024 of its definition); a medium is in the drive while that folder
    /// exists and is not empty. A watcher thread reports insert and eject to the handlers registered for the
    /// repository id, and a changed content to the listeners of the folder; eject moves the folder aside
    /// (to FOLDER.ejected), as a tray that opens. It answers the state of a repository's medium (IMediaRepositoryInfo).
    /// </summary>
    public class MediaFolderService : IMediaManagementService, IMediaManagementServiceEvents, IRepositoryServiceEvents, IMediaRepositoryInfo
    {
        private readonly Dictionary<string, List<RemovableMediaEventHandler>> insertHandlers = new Dictionary<string, List<RemovableMediaEventHandler>>();
        private readonly Dictionary<string, List<RemovableMediaEventHandler>> ejectHandlers = new Dictionary<string, List<RemovableMediaEventHandler>>();
        private readonly Dictionary<string, List<RepositoryUpdatedEventHandler>> updateHandlers = new Dictionary<string, List<RepositoryUpdatedEventHandler>>();
        private readonly Dictionary<string, string> lastContent = new Dictionary<string, string>();

        public MediaFolderService()
        {
            Thread watcher = new Thread(Watch);
            watcher.IsBackground = true;
            watcher.Start();
        }

        private static string Folder(string repositoryId)
        {
            return DAIUtil.GetStringValue(Factory.ConfigurationAccessLayer.GetRepositoryDefinition(repositoryId), 0x30011024u);
        }

        /// <summary>The names below the folder, or null when no medium is there.</summary>
        private static string Content(string folder)
        {
            if (folder == null || !Directory.Exists(folder)) return null;
            string[] entries = Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories);
            Array.Sort(entries);
            return entries.Length == 0 ? null : string.Join("\n", entries);
        }

        public void EjectMedia(string driveName)
        {
            string folder = Folder(driveName);
            if (Content(folder) == null) throw new IOException("No medium in the drive of " + driveName);
            if (Directory.Exists(folder + ".ejected")) Directory.Delete(folder + ".ejected", true);
            Directory.Move(folder, folder + ".ejected");
        }

        public bool IsReadAllowed(string machineName)
        {
            return true;
        }

        /// <summary>A folder takes any medium type: "None" (no restriction; the export then takes the CD or DVD asked for).</summary>
        public string GetWriteMediaRestriction(string repositoryId)
        {
            return "None";
        }

        public string GetVolumeLabel(string repositoryId)
        {
            string folder = Folder(repositoryId);
            return Content(folder) == null ? null : Path.GetFileName(folder.TrimEnd('/'));
        }

        /// <summary>The state of the repository's medium: present or not (0x40016007); when present, writable or only readable
        /// (0x40016000, as the folder is) and the free space of its file system in bytes (0x40016004).</summary>
        public BinaryDataObject GetRepositoryInfo(string repositoryId)
        {
            string folder = Folder(repositoryId);
            IDataObject info = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
            bool present = Content(folder) != null;
            DAIUtil.SetStringValue(info, DAI.ProviderPhysicalRepositoryMediaPresence, present ? "MediaPresent" : "NoMediaPresent");
            if (present)
            {
                bool readOnly = (new DirectoryInfo(folder).Attributes & FileAttributes.ReadOnly) != 0;
                DAIUtil.SetStringArrayValue(info, DAI.ProviderPhysicalRepositoryMediaState, new[] { readOnly ? "Readable" : "Writable" });
                DAIUtil.SetInt64Value(info, FreeSpaceTag, new DriveInfo(Path.GetFullPath(folder)).AvailableFreeSpace);
            }
            return DAIStreamUtil.GetBinaryData(info);
        }

        /// <summary>Repository information: free space on the medium in bytes.</summary>
        private const uint FreeSpaceTag = 0x40016004u;

        /// <summary>Waits up to two seconds for a medium in the folder.</summary>
        public void WaitForDriveReady(string homeDir)
        {
            for (int i = 0; i < 20 && Content(homeDir) == null; i++)
                Thread.Sleep(100);
        }

        public void RegisterInsertEvent(RemovableMediaEventHandler handler, string repositoryId) { Add(insertHandlers, repositoryId, handler); }
        public void UnregisterInsertEvent(RemovableMediaEventHandler handler, string repositoryId) { Remove(insertHandlers, repositoryId, handler); }
        public void RegisterEjectEvent(RemovableMediaEventHandler handler, string repositoryId) { Add(ejectHandlers, repositoryId, handler); }
        public void UnregisterEjectEvent(RemovableMediaEventHandler handler, string repositoryId) { Remove(ejectHandlers, repositoryId, handler); }
        public void RegisterRepositoryUpdateEvent(RepositoryUpdatedEventHandler handler, string dicomHomeDirectory) { Add(updateHandlers, dicomHomeDirectory, handler); }
        public void UnregisterRepositoryUpdateEvent(RepositoryUpdatedEventHandler handler, string dicomHomeDirectory) { Remove(updateHandlers, dicomHomeDirectory, handler); }

        private void Add<T>(Dictionary<string, List<T>> table, string key, T handler)
        {
            lock (this)
            {
                List<T> handlers;
                if (!table.TryGetValue(key, out handlers)) table[key] = handlers = new List<T>();
                handlers.Add(handler);
                string folder = (object)table == updateHandlers ? key : Folder(key);
                if (!lastContent.ContainsKey(folder)) lastContent[folder] = Content(folder);
            }
        }

        private void Remove<T>(Dictionary<string, List<T>> table, string key, T handler)
        {
            lock (this)
            {
                List<T> handlers;
                if (table.TryGetValue(key, out handlers)) handlers.Remove(handler);
            }
        }

        private void Watch()
        {
            while (true)
            {
                Thread.Sleep(100);
                var calls = new List<Action>();
                lock (this)
                {
                    var changed = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> seen in lastContent)
                    {
                        string now = Content(seen.Key);
                        if (now != seen.Value) changed[seen.Key] = now;
                    }
                    foreach (KeyValuePair<string, string> change in changed)
                    {
                        bool wasPresent = lastContent[change.Key] != null, present = change.Value != null;
                        lastContent[change.Key] = change.Value;
                        if (wasPresent != present)
                            foreach (KeyValuePair<string, List<RemovableMediaEventHandler>> entry in present ? insertHandlers : ejectHandlers)
                                if (Folder(entry.Key) == change.Key)
                                    foreach (RemovableMediaEventHandler handler in entry.Value)
                                    {
                                        RemovableMediaEventHandler h = handler;
                                        var args = new RemovableMediaEventArgs(present ? RemovableMediaEventArgs.MediaEvents.InsertEvent : RemovableMediaEventArgs.MediaEvents.EjectEvent);
                                        calls.Add(() => h(this, args));
                                    }
                        List<RepositoryUpdatedEventHandler> listeners;
                        if (updateHandlers.TryGetValue(change.Key, out listeners))
                            foreach (RepositoryUpdatedEventHandler listener in listeners)
                            {
                                RepositoryUpdatedEventHandler l = listener;
                                calls.Add(() => l(this));
                            }
                    }
                }
                foreach (Action call in calls)
                {
                    try { call(); }
                    catch (Exception) { }   // one failing listener does not stop the others
                }
            }
        }
    }
}
