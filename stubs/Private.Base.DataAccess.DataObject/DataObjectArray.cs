// Stand-in for the platform's generic sequence value over an array of data objects.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class DataObjectArray : MarshalByRefObject, IDataObjectArray
    {
        private readonly IDataObject[] elements;

        public DataObjectArray(IDataObject[] elements) { this.elements = elements ?? new IDataObject[0]; }

        public int NrOfElements { get { return elements.Length; } }

        public IDataObject this[int index]
        {
            get { return elements[index]; }
            set { elements[index] = value; }
        }

        public IDataObject[] GetElementsRange(int beginIndex, int endIndex)
        {
            IDataObject[] range = new IDataObject[endIndex - beginIndex + 1];
            Array.Copy(elements, beginIndex, range, 0, range.Length);
            return range;
        }
    }
}
