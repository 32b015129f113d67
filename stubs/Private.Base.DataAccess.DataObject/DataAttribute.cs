// Stand-in for the platform's generic data attribute: tag, platform and DICOM representation and an array value.
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataAttribute : MarshalByRefObject, IDataAttribute, IDataAttributeReadAccess, IDataAttributeWriteAccess, IDataAttributeModifyValue
    {
        private uint tag;
        private int dorlelioRepresentation;
        private int dicomRepresentation;
        private IDataAttributeValue value;

        public DataAttribute() { }

        public DataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, Array values)
        {
            this.tag = tag;
            this.dorlelioRepresentation = dorlelioRepresentation;
            this.dicomRepresentation = dicomRepresentation;
            value = new ArrayAttributeValue(values);
        }

        public virtual uint Tag { get { return tag; } }
        public virtual ushort Group { get { return (ushort)(tag >> 16); } }
        public virtual ushort Element { get { return (ushort)tag; } }
        public virtual int DORLELIORepresentation { get { return dorlelioRepresentation; } }
        public virtual int DICOMRepresentation { get { return dicomRepresentation; } }
        public virtual IDataAttributeValue Value { get { return value; } set { this.value = value; } }
        public virtual int NrOfElements { get { return value == null ? 0 : value.NrOfElements; } }
        public virtual int Size { get { return value is IPkgDataAttributeValue ? ((IPkgDataAttributeValue)value).Size : NrOfElements; } }

        public virtual void InitFrom(IDataAttribute dataAttribute)
        {
            tag = dataAttribute.Tag;
            dorlelioRepresentation = dataAttribute.DORLELIORepresentation;
            dicomRepresentation = dataAttribute.DICOMRepresentation;
            value = CopyOf(dataAttribute.Value);
        }

        /// <summary>A deep copy of the value: its own Copy when it has one, bulk data of a stored object shared, else a new value of its type initialised from it.</summary>
        public static IDataAttributeValue CopyOf(IDataAttributeValue source)
        {
            if (source == null) return null;
            // The values of a bulk attribute: its one bulk data.
            ArrayAttributeValue array = source as ArrayAttributeValue;
            if (array != null && array.Values is IBulkData[] && array.Values.Length == 1 && array.Values.GetValue(0) != null)
                source = (IBulkData)array.Values.GetValue(0);
            if (source is IPkgDataAttributeValue) return ((IPkgDataAttributeValue)source).Copy();
            // Bulk data of a stored object (read on demand from its store) is shared by the copy.
            if (source is Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData) return source;
            IDataAttributeValue copy = (IDataAttributeValue)Activator.CreateInstance(source.GetType());
            copy.InitFrom(source);
            return copy;
        }

        public virtual void SetNoValue() { value = new ArrayAttributeValue(null); }

        /// <summary>The stored array when it has the element type T (a single value of type T as one), else null.</summary>
        private T[] Get<T>()
        {
            if (value is T) return new T[] { (T)(object)value };
            ArrayAttributeValue a = value as ArrayAttributeValue;
            return a == null ? null : a.Values as T[];
        }

        private void Put(Array values) { value = new ArrayAttributeValue(values); }

        public virtual byte[] Byte { get { return Get<byte>(); } set { Put(value); } }
        public virtual short[] Int16 { get { return Get<short>(); } set { Put(value); } }
        public virtual ushort[] UInt16 { get { return Get<ushort>(); } set { Put(value); } }
        public virtual int[] Int32 { get { return Get<int>(); } set { Put(value); } }
        public virtual uint[] UInt32 { get { return Get<uint>(); } set { Put(value); } }
        public virtual long[] Int64 { get { return Get<long>(); } set { Put(value); } }
        public virtual float[] Single { get { return Get<float>(); } set { Put(value); } }
        public virtual double[] Double { get { return Get<double>(); } set { Put(value); } }
        public virtual string[] String { get { return Get<string>(); } set { Put(value); } }
        public virtual string[] DataROID { get { return Get<string>(); } set { Put(value); } }
        public virtual IDataObject[] DataObject { get { return Get<IDataObject>(); } set { Put(value); } }
        public virtual IBulkData[] BulkData { get { return Get<IBulkData>(); } set { Put(value); } }

        public override string ToString() { return tag.ToString("X8") + " = " + value; }
    }
}
