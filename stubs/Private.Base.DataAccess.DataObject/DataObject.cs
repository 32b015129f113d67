// Stand-in for the platform's generic data object: a working in-memory attribute store, tags in ascending order.
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataObject : MarshalByRefObject, IDataObject, IDataObjectAttributeModify, Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISetDictionary
    {
        private sealed class Entry
        {
            public int DorlelioRepresentation;
            public int DicomRepresentation;
            public Array Values;
        }

        private readonly SortedDictionary<uint, Entry> attributes = new SortedDictionary<uint, Entry>();
        private readonly Dictionary<uint, object> contextObjects = new Dictionary<uint, object>();

        /// <summary>The dictionary the object was handed (null when none); it describes the object's type and attributes.</summary>
        public virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary Dictionary { get; set; }
        private string type;

        public DataObject() { }
        public DataObject(string type) { this.type = type; }

        public virtual void Init(string dataObjectType) { type = dataObjectType; }

        public virtual string Type { get { return type; } }
        public virtual int NumberOfAttributes { get { return attributes.Count; } }
        public virtual uint[] AttributeTags { get { return new List<uint>(attributes.Keys).ToArray(); } }
        public virtual bool HasAttribute(uint tag) { return attributes.ContainsKey(tag); }
        public virtual void RemoveTag(uint tag) { attributes.Remove(tag); }

        private T[] Get<T>(uint tag)
        {
            Entry e;
            if (!attributes.TryGetValue(tag, out e)) return null;
            return e.Values as T[];
        }

        /// <summary>Keeps a copy of the values array, so a caller may reuse its array for the next attribute.</summary>
        private void Set(uint tag, int dorlelioRepresentation, int dicomRepresentation, Array values)
        {
            attributes[tag] = new Entry { DorlelioRepresentation = dorlelioRepresentation, DicomRepresentation = dicomRepresentation, Values = values == null ? null : (Array)values.Clone() };
        }

        /// <summary>Sets a value object: the items of a data-object array, else the elements of an array value.</summary>
        void IDataObjectAttributeModify.SetAttributeValue(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue newAttributeValue)
        {
            IDataObjectArray items = newAttributeValue as IDataObjectArray;
            Set(tag, dorlelioRepresentation, dicomRepresentation, items != null ? items.GetElementsRange(0, items.NrOfElements - 1) : ((ArrayAttributeValue)newAttributeValue).Values);
        }

        void IDataObjectAttributeModify.SetAttributeNoValue(uint tag, int dorlelioRepresentation, int dicomRepresentation)
        {
            Set(tag, dorlelioRepresentation, dicomRepresentation, new string[0]);
        }

        /// <summary>The stored values of the attribute as they were set, or null.</summary>
        public virtual Array GetValues(uint tag)
        {
            Entry e;
            return attributes.TryGetValue(tag, out e) ? e.Values : null;
        }

        public virtual byte[] GetByte(uint tag) { return Get<byte>(tag); }
        public virtual short[] GetInt16(uint tag) { return Get<short>(tag); }
        public virtual ushort[] GetUInt16(uint tag) { return Get<ushort>(tag); }
        public virtual int[] GetInt32(uint tag) { return Get<int>(tag); }
        public virtual uint[] GetUInt32(uint tag) { return Get<uint>(tag); }
        public virtual long[] GetInt64(uint tag) { return Get<long>(tag); }
        public virtual float[] GetSingle(uint tag) { return Get<float>(tag); }
        public virtual double[] GetDouble(uint tag) { return Get<double>(tag); }
        public virtual string[] GetString(uint tag) { return Get<string>(tag); }
        public virtual string[] GetDataROID(uint tag) { return Get<string>(tag); }
        public virtual IDataObject[] GetDataObject(uint tag) { return Get<IDataObject>(tag); }
        public virtual IBulkData[] GetBulkData(uint tag) { return Get<IBulkData>(tag); }

        /// <summary>The attributes (DataAttribute over the stored values), in ascending tag order.</summary>
        public virtual IList Attributes
        {
            get
            {
                ArrayList list = new ArrayList(attributes.Count);
                foreach (uint tag in attributes.Keys) list.Add(GetAttribute(tag));
                return list;
            }
        }

        public virtual IDataAttribute GetAttribute(uint tag)
        {
            Entry e;
            if (!attributes.TryGetValue(tag, out e)) return null;
            // A DICOM representation left open (-1) is the one the object's dictionary defines for the tag.
            var definition = e.DicomRepresentation == -1 && Dictionary != null ? Dictionary.get_AttributeDefinition(tag) : null;
            return new DataAttribute(tag, e.DorlelioRepresentation, definition != null ? definition.DICOMRepresentation : e.DicomRepresentation, e.Values);
        }

        public virtual IDataAttributeValue GetAttributeValue(uint tag)
        {
            Entry e;
            if (!attributes.TryGetValue(tag, out e)) return null;
            // One UInt32 comes as IUInt32, as the platform's typed values do.
            // (An int[] passes "is uint[]" in the runtime, so the array type is compared.)
            if (e.Values != null && e.Values.GetType() == typeof(uint[]) && e.Values.Length == 1) return new UInt32AttributeValue((uint)e.Values.GetValue(0));
            // One string of a single-valued text attribute comes as IString likewise (a StringList, 16, as IStringArray).
            if (e.Values != null && e.Values.GetType() == typeof(string[]) && e.Values.Length == 1 && e.DorlelioRepresentation != 16) return new StringAttributeValue((string)e.Values.GetValue(0));
            // Bulk data and one nested object come as the value itself, other values typed by their element type.
            if (e.Values is IBulkData[] && e.Values.Length == 1) return (IBulkData)e.Values.GetValue(0);
            if (e.DorlelioRepresentation == 19 && e.Values is IDataObject[] && e.Values.Length == 1) return (IDataAttributeValue)e.Values.GetValue(0);
            return TypedAttributeValues.For(e.Values);
        }

        /// <summary>Only the object's own type is known to the generic object, compared ignoring case.</summary>
        public virtual bool IsKindOfType(string dataObjectType)
        {
            return string.Equals(type, dataObjectType, StringComparison.OrdinalIgnoreCase);
        }

        public virtual void SetByte(uint tag, int d, int v, byte[] values) { Set(tag, d, v, values); }
        public virtual void SetInt16(uint tag, int d, int v, short[] values) { Set(tag, d, v, values); }
        public virtual void SetUInt16(uint tag, int d, int v, ushort[] values) { Set(tag, d, v, values); }
        public virtual void SetInt32(uint tag, int d, int v, int[] values) { Set(tag, d, v, values); }
        public virtual void SetUInt32(uint tag, int d, int v, uint[] values) { Set(tag, d, v, values); }
        public virtual void SetInt64(uint tag, int d, int v, long[] values) { Set(tag, d, v, values); }
        public virtual void SetSingle(uint tag, int d, int v, float[] values) { Set(tag, d, v, values); }
        public virtual void SetDouble(uint tag, int d, int v, double[] values) { Set(tag, d, v, values); }
        public virtual void SetString(uint tag, int d, int v, string[] values) { Set(tag, d, v, values); }
        public virtual void SetDataROID(uint tag, int d, int v, string[] values) { Set(tag, d, v, values); }
        public virtual void SetDataObject(uint tag, int d, int v, IDataObject[] values) { Set(tag, d, v, values); }
        public virtual void SetBulkData(uint tag, int d, int v, IBulkData[] values) { Set(tag, d, v, values); }

        public virtual int GetDORLELIORepresentation(uint tag) { Entry e; return attributes.TryGetValue(tag, out e) ? e.DorlelioRepresentation : -1; }
        public virtual int GetDICOMRepresentation(uint tag) { Entry e; return attributes.TryGetValue(tag, out e) ? e.DicomRepresentation : -1; }

        public virtual object this[uint tag]
        {
            get { object o; return contextObjects.TryGetValue(tag, out o) ? o : null; }
            set { if (value == null) contextObjects.Remove(tag); else contextObjects[tag] = value; }
        }

        /// <summary>A data object is one value (an item of a sequence).</summary>
        public virtual int NrOfElements { get { return 1; } }

        /// <summary>Equal when the other is a data object with the same tags holding equal values, else NotEqual.</summary>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            IDataObject other = compareValue as IDataObject;
            if (other == null || other.NumberOfAttributes != attributes.Count) return CompareResult.NotEqual;
            foreach (KeyValuePair<uint, Entry> pair in attributes)
            {
                if (!other.HasAttribute(pair.Key)) return CompareResult.NotEqual;
                Array mine = pair.Value.Values, theirs = ValuesOf(other, pair.Key);
                if (mine == null || theirs == null ? mine != theirs : mine.Length != theirs.Length) return CompareResult.NotEqual;
                for (int i = 0; mine != null && i < mine.Length; i++)
                    if (!Equals(mine.GetValue(i), theirs.GetValue(i))) return CompareResult.NotEqual;
            }
            return CompareResult.Equal;
        }

        /// <summary>Becomes a copy of the data object given: its type and every attribute (values shared, not deep-copied).</summary>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            IDataObject source = (IDataObject)dataAttributeValue;
            type = source.Type;
            attributes.Clear();
            foreach (uint tag in source.AttributeTags)
                Set(tag, source.GetDORLELIORepresentation(tag), source.GetDICOMRepresentation(tag), ValuesOf(source, tag));
        }

        /// <summary>The values of the attribute in the array type of its representation.</summary>
        private static Array ValuesOf(IDataObject source, uint tag)
        {
            DataObject plain = source as DataObject;
            if (plain != null) return plain.GetValues(tag);
            switch (source.GetDORLELIORepresentation(tag))
            {
                case 1: case 2: return source.GetInt16(tag);
                case 3: case 4: return source.GetUInt16(tag);
                case 5: case 6: return source.GetInt32(tag);
                case 7: case 8: return source.GetUInt32(tag);
                case 9: case 10: return source.GetInt64(tag);
                case 11: case 12: return source.GetSingle(tag);
                case 13: case 14: return source.GetDouble(tag);
                case 15: case 16: return source.GetString(tag);
                case 17: case 18: return source.GetDataROID(tag);
                case 19: case 20: return source.GetDataObject(tag);
                case 21: return source.GetBulkData(tag);
                default: return source.GetByte(tag);
            }
        }

        public override string ToString() { return (type ?? "DataObject") + "[" + attributes.Count + " attributes]"; }
    }
}
