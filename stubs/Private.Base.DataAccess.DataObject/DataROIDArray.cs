// Stand-in for the platform's array of data object ids (ROIDs), over a plain string array.
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataROIDArray : MarshalByRefObject, IDataROIDArray, IPkgDataAttributeValue
    {
        private string[] elements;
        private int count;

        public DataROIDArray() : this(null) { }
        public DataROIDArray(string[] elements) { this.elements = elements ?? new string[0]; count = this.elements.Length; }

        /// <summary>Allocates room for length elements; the array starts with none.</summary>
        public void Init(int length) { elements = new string[length]; count = 0; }
        public int Capacity { get { return elements.Length; } }
        public int NrOfElements { get { return count; } }
        public int Size { get { return count; } }

        public string this[int index]
        {
            get { return elements[index]; }
            set { elements[index] = value; if (index >= count) count = index + 1; }
        }

        public string[] GetElementsRange(int beginIndex, int endIndex)
        {
            string[] range = new string[endIndex - beginIndex + 1];
            Array.Copy(elements, beginIndex, range, 0, range.Length);
            return range;
        }

        public void SetElementsRange(int beginIndex, int endIndex, string[] rangeValues)
        {
            Array.Copy(rangeValues, 0, elements, beginIndex, endIndex - beginIndex + 1);
            if (endIndex >= count) count = endIndex + 1;
        }

        /// <summary>A copy: the same ROIDs in a new array.</summary>
        public IDataAttributeValue Copy() { DataROIDArray copy = new DataROIDArray(); copy.InitFrom(this); return copy; }

        public void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            IDataROIDArray other = dataAttributeValue as IDataROIDArray;
            if (dataAttributeValue != null && other == null) throw new FailException("The type is not equal to this data attribute value");
            Init(other == null ? 0 : other.Capacity);
            if (other != null && other.NrOfElements > 0) SetElementsRange(0, other.NrOfElements - 1, other.GetElementsRange(0, other.NrOfElements - 1));
        }

        /// <summary>Equal when both hold the same ROIDs in the same order.</summary>
        public CompareResult Compare(IDataAttributeValue compareValue)
        {
            IDataROIDArray other = compareValue as IDataROIDArray;
            if (compareValue != null && other == null) throw new FailException("Unequal compare types");
            if (other == null) return CompareResult.GreaterThan;
            if (count != other.NrOfElements) return count < other.NrOfElements ? CompareResult.IsSmaller : CompareResult.GreaterThan;
            for (int i = 0; i < count; i++)
                if (!string.Equals(elements[i], other[i])) return CompareResult.NotEqual;
            return CompareResult.Equal;
        }
    }
}
