// Stand-in for the platform's generic sequence value over an array of data objects.
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataObjectArray : MarshalByRefObject, IDataObjectArray, IPkgDataAttributeValue
    {
        private IDataObject[] elements;
        private int count;

        public DataObjectArray() : this(null) { }
        public DataObjectArray(IDataObject[] elements) { this.elements = elements ?? new IDataObject[0]; count = this.elements.Length; }

        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        public void Init(int length) { elements = new IDataObject[length]; count = 0; }
        public int Capacity { get { return elements.Length; } }
        public int NrOfElements { get { return count; } }
        public int Size { get { return count; } }

        public IDataObject this[int index]
        {
            get { return elements[index]; }
            set { elements[index] = value; if (index >= count) count = index + 1; }
        }

        public IDataObject[] GetElementsRange(int beginIndex, int endIndex)
        {
            IDataObject[] range = new IDataObject[endIndex - beginIndex + 1];
            Array.Copy(elements, beginIndex, range, 0, range.Length);
            return range;
        }

        public void SetElementsRange(int beginIndex, int endIndex, IDataObject[] rangeValues)
        {
            Array.Copy(rangeValues, 0, elements, beginIndex, endIndex - beginIndex + 1);
            if (endIndex >= count) count = endIndex + 1;
        }

        /// <summary>A shallow copy: the same data objects in a new array.</summary>
        public IDataAttributeValue Copy() { DataObjectArray copy = new DataObjectArray(); copy.InitFrom(this); return copy; }

        public void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            IDataObjectArray other = dataAttributeValue as IDataObjectArray;
            if (dataAttributeValue != null && other == null) throw new FailException("The type is not equal to this data attribute value");
            Init(other == null ? 0 : other.Capacity);
            if (other != null && other.NrOfElements > 0) SetElementsRange(0, other.NrOfElements - 1, other.GetElementsRange(0, other.NrOfElements - 1));
        }

        /// <summary>Equal when both hold the same data objects in the same order.</summary>
        public CompareResult Compare(IDataAttributeValue compareValue)
        {
            IDataObjectArray other = compareValue as IDataObjectArray;
            if (compareValue != null && other == null) throw new FailException("Unequal compare types");
            if (other == null) return CompareResult.GreaterThan;
            if (count != other.NrOfElements) return count < other.NrOfElements ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            for (int i = 0; i < count; i++)
                if (!ReferenceEquals(elements[i], other[i])) return CompareResult.NotEqual;
            return CompareResult.Equal;
        }
    }
}
