// Stand-in for the DICOM object toolkit's data object over a DICOM object: reads and writes go to the DICOM object, representations come from the standard dictionary (for a tag it does not know, the VR the object holds).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public class DataObjectOnDicomObject : MarshalByRefObject, IDataObject, IDataObjectModify, IDataObjectAttributeModify
    {
        protected DicomObject dicomObject;
        private string type;
        private readonly Dictionary<uint, object> contextObjects = new Dictionary<uint, object>();

        public DataObjectOnDicomObject(DicomObject dicomObject, string type)
        {
            this.dicomObject = dicomObject ?? DicomObjectFactory.CreateDicomObject();
            this.type = type;
        }

        public DataObjectOnDicomObject(DicomObject dicomObject) : this(dicomObject, null) { }

        /// <summary>The DICOM object the data object reads and writes.</summary>
        public DicomObject DicomObject { get { return dicomObject; } }

        public virtual void Init(string dataObjectType) { type = dataObjectType; }

        public virtual string Type { get { return type; } }

        public virtual int NumberOfAttributes { get { return AttributeTags.Length; } }

        public virtual uint[] AttributeTags { get { return new List<uint>(dicomObject.Tags).ToArray(); } }

        public virtual bool HasAttribute(uint tag) { return dicomObject.Contains(tag); }

        public virtual bool IsKindOfType(string dataObjectType) { return string.Equals(Type, dataObjectType, StringComparison.OrdinalIgnoreCase); }

        public virtual IList Attributes
        {
            get
            {
                ArrayList list = new ArrayList();
                foreach (uint tag in AttributeTags) list.Add(GetAttribute(tag));
                return list;
            }
        }

        public virtual IDataAttribute GetAttribute(uint tag)
        {
            return HasAttribute(tag) ? new DataAttribute(tag, GetDORLELIORepresentation(tag), GetDICOMRepresentation(tag), DataValues(tag)) : null;
        }

        public virtual IDataAttributeValue GetAttributeValue(uint tag)
        {
            if (!HasAttribute(tag)) return null;
            // Bulk attributes (pixel data ...) come as their bulk data, as the platform holds them.
            if (GetDORLELIORepresentation(tag) == DAIValueRepresentation.BulkData)
            {
                IBulkData[] bulk = GetBulkData(tag);
                return bulk == null || bulk.Length == 0 ? null : bulk[0];
            }
            return TypedAttributeValues.For(DataValues(tag));
        }

        public virtual int GetDORLELIORepresentation(uint tag)
        {
            if (!HasAttribute(tag)) return -1;
            string vr = dicomObject.GetVR(tag);
            StandardDataDictionary.Entry entry = StandardDataDictionary.Instance.Find(tag);
            if (entry != null && entry.Representation == DAIValueRepresentation.BulkData) return DAIValueRepresentation.BulkData;
            return StandardDataDictionary.PlatformRepresentation(vr ?? (entry == null ? "UN" : entry.VR), entry == null ? 0 : entry.MaxMultiplicity);
        }

        public virtual int GetDICOMRepresentation(uint tag)
        {
            if (!HasAttribute(tag)) return -1;
            StandardDataDictionary.Entry entry = StandardDataDictionary.Instance.Find(tag);
            // A tag the dictionary does not know (a private attribute) keeps the VR it was stored with.
            return entry == null ? Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DicomValueRepresentationStrings.IndexOf(dicomObject.GetVR(tag)) : entry.DICOMRepresentation;
        }

        /// <summary>The values as data-object values: items wrapped as data objects, bytes of OB/OW as bulk data.</summary>
        protected virtual Array DataValues(uint tag)
        {
            Array a = dicomObject.GetValues(tag);
            DicomObject[] items = a as DicomObject[];
            if (items != null)
            {
                IDataObject[] wrapped = new IDataObject[items.Length];
                for (int i = 0; i < items.Length; i++) wrapped[i] = new DataObjectOnDicomObject(items[i]);
                return wrapped;
            }
            return a;
        }

        private T[] Get<T>(uint tag)
        {
            Array a = dicomObject.GetValues(tag);
            if (a == null) return null;
            if (a is T[]) return (T[])a;
            if (a is DicomObject[] || a is byte[] && typeof(T) != typeof(byte)) return null;
            T[] result = new T[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                object v = a.GetValue(i);
                if (v is string && typeof(T) != typeof(string))
                {
                    string s = ((string)v).Trim();
                    if (s.Length == 0) return null;
                    v = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                result[i] = (T)System.Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            }
            return result;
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
        public virtual IDataObject[] GetDataObject(uint tag) { return DataValues(tag) as IDataObject[]; }

        public virtual IBulkData[] GetBulkData(uint tag)
        {
            byte[] bytes = null;
            if (!dicomObject.Get(DicomObjectConversionUtils.GetUspDictionaryTag(tag), ref bytes)) return null;
            BulkData bulk = new BulkData();
            bulk.Init(bytes);
            return new IBulkData[] { bulk };
        }

        private void Set(uint tag, Array values, int v = -1) { dicomObject.SetValues(tag, DicomObjectFromDataObject.VROf(tag, values, v), DicomObjectFromDataObject.ToDicomValues(values)); }

        public virtual void RemoveTag(uint tag) { dicomObject.Remove(tag); }
        public virtual void SetByte(uint tag, int d, int v, byte[] values) { Set(tag, values, v); }
        public virtual void SetInt16(uint tag, int d, int v, short[] values) { Set(tag, values, v); }
        public virtual void SetUInt16(uint tag, int d, int v, ushort[] values) { Set(tag, values, v); }
        public virtual void SetInt32(uint tag, int d, int v, int[] values) { Set(tag, values, v); }
        public virtual void SetUInt32(uint tag, int d, int v, uint[] values) { Set(tag, values, v); }
        public virtual void SetInt64(uint tag, int d, int v, long[] values) { Set(tag, values, v); }
        public virtual void SetSingle(uint tag, int d, int v, float[] values) { Set(tag, values, v); }
        public virtual void SetDouble(uint tag, int d, int v, double[] values) { Set(tag, values, v); }
        public virtual void SetString(uint tag, int d, int v, string[] values) { Set(tag, values, v); }
        public virtual void SetDataROID(uint tag, int d, int v, string[] values) { Set(tag, values, v); }
        public virtual void SetDataObject(uint tag, int d, int v, IDataObject[] values) { Set(tag, values, v); }
        public virtual void SetBulkData(uint tag, int d, int v, IBulkData[] values) { Set(tag, values, v); }

        public virtual object this[uint tag]
        {
            get { object o; return contextObjects.TryGetValue(tag, out o) ? o : null; }
            set { if (value == null) contextObjects.Remove(tag); else contextObjects[tag] = value; }
        }

        public virtual void InitFrom(IDataObject dataObject)
        {
            foreach (uint tag in AttributeTags) RemoveTag(tag);
            Init(dataObject.Type);
            CopyFrom(dataObject);
        }

        public virtual void CopyFrom(IDataObject dataObject)
        {
            foreach (uint tag in dataObject.AttributeTags)
            {
                Array values = DataObjectUtil.GetValues(dataObject, tag);
                if (values != null) Set(tag, values);
            }
        }

        /// <summary>The type the standard dictionary gives the SOP Class UID, else fallbackType.</summary>
        public virtual void DeduceType(string fallbackType)
        {
            string[] sopClass = GetString(0x00080016u);
            ISopTypeMapping mapping = StandardDataDictionary.Instance as object as ISopTypeMapping;
            string deduced = mapping != null && sopClass != null && sopClass.Length > 0 ? mapping.SopClassUIDToDataObjectType(sopClass[0]) : null;
            Init(string.IsNullOrEmpty(deduced) ? fallbackType : deduced);
        }

        public virtual void DeduceTypeFromTag(uint tag, string fallbackType) { Init(fallbackType); }

        public virtual void AddAttribute(IDataAttribute attribute) { SetAttributeValue(attribute.Tag, attribute.DORLELIORepresentation, attribute.DICOMRepresentation, attribute.Value); }

        public virtual void RemoveAttribute(IDataAttribute attribute) { RemoveTag(attribute.Tag); }

        public virtual void SetAttributeValue(uint tag, int d, int v, IDataAttributeValue newAttributeValue)
        {
            ArrayAttributeValue array = newAttributeValue as ArrayAttributeValue;
            IBulkData bulk = newAttributeValue as IBulkData;
            if (array != null && array.Values != null) Set(tag, array.Values, v);
            else if (bulk != null) Set(tag, new IBulkData[] { bulk }, v);
            else SetAttributeNoValue(tag, d, v);
        }

        public virtual void SetAttributeNoValue(uint tag, int d, int v) { Set(tag, new string[0]); }

        /// <summary>A data object is one value of a sequence.</summary>
        public virtual int NrOfElements { get { return 1; } }

        /// <summary>Equal when both objects have the same tags with the same values.</summary>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            IDataObject other = compareValue as IDataObject;
            uint[] tags = AttributeTags;
            if (other == null || other.NumberOfAttributes != tags.Length) return CompareResult.NotEqual;
            foreach (uint tag in tags)
            {
                if (!other.HasAttribute(tag)) return CompareResult.NotEqual;
                Array mine = DataValues(tag), theirs = DataObjectUtil.GetValues(other, tag);
                if (mine == null || theirs == null ? mine != theirs : mine.Length != theirs.Length) return CompareResult.NotEqual;
                if (mine == null) continue;
                for (int i = 0; i < mine.Length; i++)
                {
                    object a = mine.GetValue(i), b = theirs.GetValue(i);
                    if (a is IDataAttributeValue ? ((IDataAttributeValue)a).Compare(b as IDataAttributeValue) != CompareResult.Equal : !Equals(a, b)) return CompareResult.NotEqual;
                }
            }
            return CompareResult.Equal;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue) { InitFrom((IDataObject)dataAttributeValue); }

        /// <summary>The values are in the DICOM object already: nothing to load.</summary>
        public virtual void Load() { }

        public virtual void ForceLoad() { }

        /// <summary>The DICOM object holds every change already; storing it on a device is the connection's StoreObject.</summary>
        public virtual void Save() { }

        public override string ToString() { return (Type ?? "DataObject") + "[" + NumberOfAttributes + " attributes]"; }
    }
}
