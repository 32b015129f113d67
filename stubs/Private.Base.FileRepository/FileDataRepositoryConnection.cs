// Stand-in for the platform's file data repository connection: access, store and delete in the in-memory hierarchy, which SaveCache writes to the cache file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.FileRepository
{
    public class FileDataRepositoryConnection : IDataRepositoryConnection, IDataAccess, IDataStore, IDataDelete, IDataObjectFactory, IGetDataDictionary, IDataRepositoryConnectionEvents
    {
        private const int FormatVersion = 1;
        private readonly Dictionary<string, FileRepositoryDataObject> objects = new Dictionary<string, FileRepositoryDataObject>();
        private readonly List<KeyValuePair<string, DataRepositoryConnectionEventHandler>> storeHandlers = new List<KeyValuePair<string, DataRepositoryConnectionEventHandler>>();
        private FileDataRepository repository;
        private FileRepositoryDataObject root;

        public FileDataRepositoryConnection() { }

        /// <summary>Connects to the repository and reads its cache file, when there is one.</summary>
        public virtual void Open(FileDataRepository dataRepository)
        {
            repository = dataRepository;
            lock (objects)
            {
                objects.Clear();
                root = NewObject("RootType", "Root");
                string file = repository.CacheFile;
                if (!File.Exists(file)) return;
                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                {
                    if (reader.ReadInt32() != FormatVersion) throw new FailException("Cache file " + file + " has an unknown format");
                    int n = reader.ReadInt32();
                    for (int i = 0; i < n; i++) ReadTree(reader, root);
                }
            }
        }

        public virtual IHierarchicalDataObject Root { get { return root; } }

        public virtual IDataDictionary Dictionary { get { return repository == null ? null : repository.Dictionary; } }

        public virtual string DataDictionaryIdIssuer { get { return Dictionary == null ? null : Dictionary.DataDictionaryIdIssuer; } }
        public virtual string DataDictionaryIdModality { get { return Dictionary == null ? null : Dictionary.DataDictionaryIdModality; } }
        public virtual string DataDictionaryIdVersion { get { return Dictionary == null ? null : Dictionary.DataDictionaryIdVersion; } }

        public virtual void CloseRepositoryConnection() { }

        public virtual IDataObject CreateDataObject(string type)
        {
            FileRepositoryDataObject dataObject = new FileRepositoryDataObject();
            dataObject.Init(type, Dictionary);
            return dataObject;
        }

        public virtual IPersistentDataObject AccessObject(string roid)
        {
            FileRepositoryDataObject dataObject;
            lock (objects)
            {
                if (roid != null && objects.TryGetValue(roid, out dataObject)) return dataObject;
            }
            throw new NotPresentException("No such object '" + roid + "' in data repository.");
        }

        public virtual IList AccessObjects(IList roidCltn)
        {
            ArrayList list = new ArrayList();
            foreach (string roid in roidCltn) list.Add(AccessObject(roid));
            return list;
        }

        /// <summary>Stores a copy of the object below the parent (the root when null); an object without ROID gets a new one.</summary>
        public virtual void StoreObject(IDataObject dataObject, IPersistentDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            StoreObject(dataObject, (IHierarchicalDataObject)parent, out persistentDataObject);
        }

        /// <summary>Stores below any object of the hierarchy, the root included.</summary>
        public virtual void StoreObject(IDataObject dataObject, IHierarchicalDataObject parent, out IPersistentDataObject persistentDataObject)
        {
            FileRepositoryDataObject stored;
            lock (objects)
            {
                IPersistentDataObject given = dataObject as IPersistentDataObject;
                string roid = given != null && !string.IsNullOrEmpty(given.ROID) ? given.ROID : Guid.NewGuid().ToString();
                if (objects.ContainsKey(roid)) throw new FailException("Object '" + roid + "' is already stored");
                FileRepositoryDataObject parentObject = parent == null || parent == root ? root : Find(parent as IPersistentDataObject);
                stored = NewObject(dataObject.Type, roid);
                stored.CopyFrom(dataObject);
                if (repository.Verifier != null && !repository.Verifier.Verify(stored) && !repository.Verifier.RepairInvalidDataObjects)
                    throw new FailException("Object '" + roid + "' of type " + dataObject.Type + " is not valid");
                Attach(stored, parentObject);
            }
            persistentDataObject = stored;
            foreach (KeyValuePair<string, DataRepositoryConnectionEventHandler> handler in storeHandlers.ToArray())
                if (stored.IsKindOfType(handler.Key)) handler.Value(this, Operation.Store, stored);
        }

        public virtual void StoreObjects(IList dataObjectCltn, IPersistentDataObject parent, out IList objectCltn)
        {
            objectCltn = new ArrayList();
            foreach (IDataObject dataObject in dataObjectCltn)
            {
                IPersistentDataObject stored;
                StoreObject(dataObject, parent, out stored);
                objectCltn.Add(stored);
            }
        }

        /// <summary>Removes the object and everything below it.</summary>
        public virtual void DeleteObject(IPersistentDataObject dataObject)
        {
            lock (objects)
            {
                FileRepositoryDataObject stored = Find(dataObject);
                FileRepositoryDataObject parentObject = stored.Parent as FileRepositoryDataObject;
                if (parentObject != null) parentObject.ChildList.Remove(stored);
                Forget(stored);
            }
        }

        public virtual void DeleteObjects(IList dataObjectCltn, out IList deletedRoidObjectCltn)
        {
            deletedRoidObjectCltn = new ArrayList();
            foreach (IPersistentDataObject dataObject in dataObjectCltn)
            {
                DeleteObject(dataObject);
                deletedRoidObjectCltn.Add(dataObject.ROID);
            }
        }

        public virtual void AddEventHandler(string dataObjectType, Operation operation, DataRepositoryConnectionEventHandler handler)
        {
            if (operation == Operation.Store) storeHandlers.Add(new KeyValuePair<string, DataRepositoryConnectionEventHandler>(dataObjectType, handler));
        }

        /// <summary>Writes the whole hierarchy to the cache file (through a temporary file, then replaced).</summary>
        public virtual void SaveCache()
        {
            lock (objects)
            {
                string file = repository.CacheFile;
                string dir = Path.GetDirectoryName(Path.GetFullPath(file));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string temp = file + ".tmp";
                using (BinaryWriter writer = new BinaryWriter(File.Create(temp)))
                {
                    writer.Write(FormatVersion);
                    writer.Write(root.ChildList.Count);
                    foreach (FileRepositoryDataObject child in root.ChildList) WriteTree(writer, child);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
            }
            Log.LogInfo(null, "Cache saved to " + repository.CacheFile + " (" + objects.Count + " objects)");
        }

        private FileRepositoryDataObject NewObject(string type, string roid)
        {
            FileRepositoryDataObject dataObject = new FileRepositoryDataObject();
            dataObject.Init(type, Dictionary);
            dataObject.ROID = roid;
            dataObject.Connection = this;
            return dataObject;
        }

        private FileRepositoryDataObject Find(IPersistentDataObject dataObject)
        {
            FileRepositoryDataObject stored;
            if (dataObject == root) return root;
            if (dataObject == null || dataObject.ROID == null || !objects.TryGetValue(dataObject.ROID, out stored))
                throw new NotPresentException("No such object '" + (dataObject == null ? null : dataObject.ROID) + "' in data repository.");
            return stored;
        }

        private void Attach(FileRepositoryDataObject dataObject, FileRepositoryDataObject parentObject)
        {
            dataObject.Parent = parentObject;
            parentObject.ChildList.Add(dataObject);
            objects[dataObject.ROID] = dataObject;
        }

        private void Forget(FileRepositoryDataObject dataObject)
        {
            objects.Remove(dataObject.ROID);
            foreach (FileRepositoryDataObject child in dataObject.ChildList) Forget(child);
        }

        private void WriteTree(BinaryWriter writer, FileRepositoryDataObject dataObject)
        {
            writer.Write(dataObject.ROID);
            WriteObject(writer, dataObject);
            writer.Write(dataObject.ChildList.Count);
            foreach (FileRepositoryDataObject child in dataObject.ChildList) WriteTree(writer, child);
        }

        private void ReadTree(BinaryReader reader, FileRepositoryDataObject parentObject)
        {
            string roid = reader.ReadString();
            FileRepositoryDataObject dataObject = NewObject(null, roid);
            ReadObject(reader, dataObject);
            if (repository.Verifier != null && !repository.Verifier.Verify(dataObject) && !repository.Verifier.RepairInvalidDataObjects)
                Log.LogUserRecoverableError(null, "Cached object '" + roid + "' is not valid");
            Attach(dataObject, parentObject);
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) ReadTree(reader, dataObject);
        }

        // Element type codes of the cache file.
        private static readonly Type[] ElementTypes = { typeof(string), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(float), typeof(double), typeof(IDataObject) };

        private static void WriteObject(BinaryWriter writer, IDataObject dataObject)
        {
            writer.Write(dataObject.Type ?? "");
            List<KeyValuePair<uint, Array>> attributes = new List<KeyValuePair<uint, Array>>();
            foreach (uint tag in dataObject.AttributeTags)
            {
                Array values = DataObjectUtil.GetValues(dataObject, tag);
                int code = values == null ? -1 : Array.IndexOf(ElementTypes, values.GetType().GetElementType());
                if (code < 0 && values is IDataObject[]) code = ElementTypes.Length - 1;
                if (code >= 0 || values == null) attributes.Add(new KeyValuePair<uint, Array>(tag, values));
            }
            writer.Write(attributes.Count);
            foreach (KeyValuePair<uint, Array> attribute in attributes)
            {
                Array values = attribute.Value;
                writer.Write(attribute.Key);
                writer.Write(dataObject.GetDORLELIORepresentation(attribute.Key));
                writer.Write(dataObject.GetDICOMRepresentation(attribute.Key));
                int code = values == null ? 0 : (values is IDataObject[] ? ElementTypes.Length - 1 : Array.IndexOf(ElementTypes, values.GetType().GetElementType()));
                writer.Write(code);
                writer.Write(values == null ? -1 : values.Length);
                if (values == null) continue;
                foreach (object value in values)
                {
                    switch (code)
                    {
                        case 0: writer.Write(value != null); if (value != null) writer.Write((string)value); break;
                        case 1: writer.Write((byte)value); break;
                        case 2: writer.Write((short)value); break;
                        case 3: writer.Write((ushort)value); break;
                        case 4: writer.Write((int)value); break;
                        case 5: writer.Write((uint)value); break;
                        case 6: writer.Write((long)value); break;
                        case 7: writer.Write((float)value); break;
                        case 8: writer.Write((double)value); break;
                        default: WriteObject(writer, (IDataObject)value); break;
                    }
                }
            }
        }

        private void ReadObject(BinaryReader reader, FileRepositoryDataObject dataObject)
        {
            dataObject.Init(reader.ReadString(), Dictionary);
            int count = reader.ReadInt32();
            for (int a = 0; a < count; a++)
            {
                uint tag = reader.ReadUInt32();
                int d = reader.ReadInt32();
                int v = reader.ReadInt32();
                int code = reader.ReadInt32();
                int length = reader.ReadInt32();
                Array values = length < 0 ? null : Array.CreateInstance(ElementTypes[code], length);
                for (int i = 0; i < length; i++)
                {
                    object value;
                    switch (code)
                    {
                        case 0: value = reader.ReadBoolean() ? reader.ReadString() : null; break;
                        case 1: value = reader.ReadByte(); break;
                        case 2: value = reader.ReadInt16(); break;
                        case 3: value = reader.ReadUInt16(); break;
                        case 4: value = reader.ReadInt32(); break;
                        case 5: value = reader.ReadUInt32(); break;
                        case 6: value = reader.ReadInt64(); break;
                        case 7: value = reader.ReadSingle(); break;
                        case 8: value = reader.ReadDouble(); break;
                        default:
                            FileRepositoryDataObject item = new FileRepositoryDataObject();
                            ReadObject(reader, item);
                            value = item;
                            break;
                    }
                    values.SetValue(value, i);
                }
                dataObject.Put(tag, d, v, values);
            }
        }
    }
}
