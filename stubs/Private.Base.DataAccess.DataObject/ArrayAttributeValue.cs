// Stand-in for the platform's generic attribute value: the values of one attribute held as a plain array of their element type.
using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class ArrayAttributeValue : MarshalByRefObject, IPkgDataAttributeValue
    {
        private Array values;

        public ArrayAttributeValue() { }
        public ArrayAttributeValue(Array values) { this.values = values; }

        /// <summary>The values as they were set (byte[], string[], IDataObject[] ...), or null.</summary>
        public virtual Array Values { get { return values; } set { values = value; } }

        public virtual int NrOfElements { get { return values == null ? 0 : values.Length; } }
        public virtual int Size { get { return NrOfElements; } }

        /// <summary>A copy with the typed value class of its element type (strings as IString ...), so that other data
        /// objects (DICOM ones) read it as typed values; values of other element types stay a plain array.</summary>
        public virtual IDataAttributeValue Copy()
        {
            Array copy = values == null ? null : (Array)values.Clone();
            return TypedAttributeValues.For(copy) as ArrayAttributeValue ?? new ArrayAttributeValue(copy);
        }

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            ArrayAttributeValue other = compareValue as ArrayAttributeValue;
            if (compareValue != null && other == null) throw new FailException("Unequal compare types");
            if (other == null || other.values == null) return values == null ? CompareResult.Equal : CompareResult.GreaterThan;
            if (values == null) return CompareResult.IsSmaller;
            int n = Math.Min(values.Length, other.values.Length);
            for (int i = 0; i < n; i++)
            {
                object a = values.GetValue(i), b = other.values.GetValue(i);
                int c = a is IComparable && b != null && a.GetType() == b.GetType() ? ((IComparable)a).CompareTo(b) : (Equals(a, b) ? 0 : int.MinValue);
                if (c == int.MinValue) return CompareResult.NotEqual;
                if (c != 0) return c < 0 ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            }
            if (values.Length == other.values.Length) return CompareResult.Equal;
            return values.Length < other.values.Length ? CompareResult.IsSmaller : CompareResult.GreaterThan;
        }

        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            ArrayAttributeValue other = dataAttributeValue as ArrayAttributeValue;
            if (dataAttributeValue != null && other == null) throw new FailException("The type is not equal to this data attribute value");
            values = other == null || other.values == null ? null : (Array)other.values.Clone();
        }

        public override string ToString()
        {
            if (values == null) return "<no value>";
            var parts = new System.Collections.Generic.List<string>();
            foreach (object v in values) parts.Add(v == null ? "" : v.ToString());
            return string.Join("\\", parts.ToArray());
        }
    }
}
