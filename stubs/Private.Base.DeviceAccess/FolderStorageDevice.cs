// Stand-in for the platform's storage device: composites kept as files in a folder, indexed by patient, study, series and instance; index URIs are "deviceId:<PATIENT>id<STUDY>uid<SERIES>uid<IMAGE>uid".
using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public class FolderStorageDevice : IDeviceAccess, IDeviceCapabilities, IDisposable
    {
        private const string Extension = ".dcmobj";
        private static readonly string[] Levels = { "PATIENT", "STUDY", "SERIES", "IMAGE" };
        private static readonly uint[][] LevelTags =
        {
            new uint[] { 0x00100010u, 0x00100020u, 0x00100030u, 0x00100040u },
            new uint[] { 0x00080020u, 0x00080030u, 0x00080050u, 0x00080090u, 0x00081030u, 0x0020000Du, 0x00200010u, 0x00100020u },
            new uint[] { 0x00080060u, 0x0008103Eu, 0x0020000Eu, 0x00200011u, 0x0020000Du, 0x00100020u },
        };

        private readonly string deviceId;
        private readonly string folder;
        private List<KeyValuePair<string, DicomObject>> instances;

        public FolderStorageDevice(string deviceId, string folder)
        {
            this.deviceId = deviceId;
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public IDeviceCapabilities Capabilities { get { return this; } }
        public bool SupportsAccess { get { return true; } }
        public bool SupportsDelete { get { return true; } }
        public bool SupportsQuery { get { return true; } }
        public bool SupportsStore { get { return true; } }

        private static string Value(DicomObject dicomObject, uint tag)
        {
            string value = null;
            dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(tag), ref value);
            return value == null ? "" : value.Trim();
        }

        /// <summary>The index path of an instance down to the level (0 patient .. 3 instance).</summary>
        private string IndexURI(DicomObject header, int level)
        {
            string uri = deviceId + ":";
            for (int i = 0; i <= level; i++)
                uri += "<" + Levels[i] + ">" + Value(header, DicomObjectConversionUtils.IdentifyingTag(Levels[i]));
            return uri;
        }

        /// <summary>The headers (without pixel data) of the stored instances, with their file paths; read once.</summary>
        private List<KeyValuePair<string, DicomObject>> Instances()
        {
            lock (this)
            {
                if (instances == null)
                {
                    instances = new List<KeyValuePair<string, DicomObject>>();
                    foreach (string file in Directory.GetFiles(folder, "*" + Extension))
                        instances.Add(new KeyValuePair<string, DicomObject>(file, Header(DicomObjectFile.Load(file))));
                }
                return instances;
            }
        }

        private static DicomObject Header(DicomObject stored)
        {
            DicomObject header = stored.Clone();
            header.Remove(0x7FE00010u);
            return header;
        }

        private DicomObject LevelObject(DicomObject header, int level)
        {
            if (level == 3) return header;
            DicomObject result = DicomObjectFactory.CreateDicomObject();
            foreach (uint tag in LevelTags[level])
                if (header.Contains(tag)) result.SetValues(tag, header.GetVR(tag), (Array)header.GetValues(tag).Clone());
            return result;
        }

        private static bool Matches(DicomObject header, DicomObject filter)
        {
            if (filter == null) return true;
            foreach (uint tag in filter.Tags)
            {
                string wanted = Value(filter, tag);
                if (wanted.Length > 0 && wanted != Value(header, tag)) return false;
            }
            return true;
        }

        private IList<IndexDicomObject> Query(int level, Predicate<KeyValuePair<string, DicomObject>> match)
        {
            List<IndexDicomObject> result = new List<IndexDicomObject>();
            HashSet<string> seen = new HashSet<string>();
            foreach (KeyValuePair<string, DicomObject> instance in Instances())
            {
                if (!match(instance)) continue;
                string uri = IndexURI(instance.Value, level);
                if (seen.Add(uri)) result.Add(new IndexDicomObject(LevelObject(instance.Value, level), uri, Levels[level], deviceId));
            }
            return result;
        }

        public IList<IndexDicomObject> GetPatient(DicomObject filter) { return Query(0, i => Matches(i.Value, filter)); }
        public IList<IndexDicomObject> GetStudy(DicomObject filter) { return Query(1, i => Matches(i.Value, filter)); }
        public IList<IndexDicomObject> GetSeries(DicomObject filter) { return Query(2, i => Matches(i.Value, filter)); }
        public IList<IndexDicomObject> GetLeaf(DicomObject filter) { return Query(3, i => Matches(i.Value, filter)); }

        private static int LevelOf(string indexURI)
        {
            for (int level = Levels.Length - 1; level >= 0; level--)
                if (indexURI.Contains("<" + Levels[level] + ">")) return level;
            return -1;
        }

        public IList<IndexDicomObject> GetChildren(string indexURI)
        {
            int level = LevelOf(indexURI);
            if (level >= 3) return new List<IndexDicomObject>();
            return Query(level + 1, i => IndexURI(i.Value, level) == indexURI);
        }

        public IndexDicomObject GetParent(string indexURI)
        {
            int level = LevelOf(indexURI);
            if (level <= 0) return null;
            IList<IndexDicomObject> found = Query(level - 1, i => IndexURI(i.Value, level) == indexURI);
            return found.Count == 0 ? null : found[0];
        }

        public string Fetch(string indexURI, string transferSyntaxUID)
        {
            foreach (KeyValuePair<string, DicomObject> instance in Instances())
                if (IndexURI(instance.Value, 3) == indexURI) return instance.Key;
            throw new NotPresentException("No stored instance " + indexURI);
        }

        public event EventHandler<FetchProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<FetchCompleteEventArgs> FetchCompleted;

        /// <summary>Fetches one instance after the other on a pool thread; a failure ends the fetch with the error.</summary>
        public void FetchAsync(string[] indexURIs, string transferSyntaxUID, object userState)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
                Exception error = null;
                try
                {
                    for (int i = 0; i < indexURIs.Length; i++)
                    {
                        KeyValuePair<string, string> pair = new KeyValuePair<string, string>(indexURIs[i], Fetch(indexURIs[i], transferSyntaxUID));
                        result.Add(pair);
                        EventHandler<FetchProgressChangedEventArgs> progress = ProgressChanged;
                        if (progress != null) progress(this, new FetchProgressChangedEventArgs((i + 1) * 100 / indexURIs.Length, new[] { pair }, userState));
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                EventHandler<FetchCompleteEventArgs> completed = FetchCompleted;
                if (completed != null) completed(this, new FetchCompleteEventArgs(result, error, false, userState));
            });
        }

        public string Store(DicomObject dicomObject, out string compositeURI)
        {
            compositeURI = null;
            string sopInstanceUID = Value(dicomObject, 0x00080018u);
            if (sopInstanceUID.Length == 0)
            {
                // A patient, study or series record (no instance): the index holds it through the instances
                // stored below it, so nothing is written; its index URI is that of its deepest identified level.
                for (int level = 2; level >= 0; level--)
                {
                    bool identified = true;
                    for (int i = 0; i <= level; i++)
                        identified &= Value(dicomObject, DicomObjectConversionUtils.IdentifyingTag(Levels[i])).Length > 0;
                    if (identified) return IndexURI(dicomObject, level);
                }
                return null;
            }
            compositeURI = Path.GetFullPath(Path.Combine(folder, sopInstanceUID + Extension));
            DicomObjectFile.Save(dicomObject, compositeURI);
            lock (this)
            {
                List<KeyValuePair<string, DicomObject>> all = Instances();
                string path = compositeURI;
                all.RemoveAll(i => Path.GetFullPath(i.Key) == path);
                all.Add(new KeyValuePair<string, DicomObject>(compositeURI, Header(dicomObject)));
            }
            return IndexURI(dicomObject, 3);
        }

        /// <summary>Deletes every instance at or below the index URI.</summary>
        public void Delete(string indexURI)
        {
            int level = LevelOf(indexURI);
            if (level < 0) throw new NotPresentException("No index entry " + indexURI);
            lock (this)
            {
                List<KeyValuePair<string, DicomObject>> gone = Instances().FindAll(i => IndexURI(i.Value, level) == indexURI);
                if (gone.Count == 0) throw new NotPresentException("No index entry " + indexURI);
                foreach (KeyValuePair<string, DicomObject> instance in gone)
                {
                    File.Delete(instance.Key);
                    instances.Remove(instance);
                }
            }
        }

        public void Dispose() { lock (this) instances = null; }
    }
}
