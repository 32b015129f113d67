// Stand-in for the platform's typed attribute values: the values of one attribute as an array of their element type, read and written as single values or ranges.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class TypedAttributeValue<T> : ArrayAttributeValue
    {
        public TypedAttributeValue(T[] values) : base(values) { }

        /// <summary>The first value.</summary>
        public T Value
        {
            get { return ((T[])Values)[0]; }
            set { Values = new T[] { value }; }
        }

        public void Init(int length) { Values = new T[length]; }

        public int Capacity { get { return NrOfElements; } }

        public T this[int index]
        {
            get { return ((T[])Values)[index]; }
            set { ((T[])Values)[index] = value; }
        }

        /// <summary>Elements beginIndex through endIndex, both included.</summary>
        public T[] GetElementsRange(int beginIndex, int endIndex)
        {
            T[] range = new T[endIndex - beginIndex + 1];
            Array.Copy(Values, beginIndex, range, 0, range.Length);
            return range;
        }

        public void SetElementsRange(int beginIndex, int endIndex, T[] rangeValues)
        {
            Array.Copy(rangeValues, 0, Values, beginIndex, endIndex - beginIndex + 1);
        }

        /// <summary>The typed value of the values by their element type (data objects as a data-object array); an untyped one for other types.</summary>
        public static IDataAttributeValue For(Array values)
        {
            if (values is string[]) return new StringValues((string[])values);
            if (values is byte[]) return new ByteValues((byte[])values);
            if (values is ushort[]) return new UInt16Values((ushort[])values);
            if (values is short[]) return new Int16Values((short[])values);
            if (values is uint[]) return new UInt32Values((uint[])values);
            if (values is int[]) return new Int32Values((int[])values);
            if (values is long[]) return new Int64Values((long[])values);
            if (values is float[]) return new SingleValues((float[])values);
            if (values is double[]) return new DoubleValues((double[])values);
            if (values is IDataObject[]) return new DataObjectArray((IDataObject[])values);
            return new ArrayAttributeValue(values);
        }
    }
}
