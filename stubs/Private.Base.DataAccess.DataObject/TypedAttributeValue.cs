// Stand-in for the platform's typed attribute values: the values of one attribute as an array of their element type, read and written as single values or ranges.
using System;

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
    }
}
