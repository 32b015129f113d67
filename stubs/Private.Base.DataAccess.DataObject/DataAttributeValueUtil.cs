// Stand-in for the platform's index checks of array attribute values: reads stay below the number of elements, writes below the capacity and at most one past the last element.
using System;
using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public static class DataAttributeValueUtil
    {
        private static void CheckInitialized(bool initialized)
        {
            if (!initialized) throw new FailException("Array is not yet initialized");
        }

        public static void CheckGetIndexWithinNrOfElements(bool initialized, int index, int nrOfElements)
        {
            CheckInitialized(initialized);
            if (index < 0 || index >= nrOfElements) throw new IndexOutOfRangeException("Index " + index + " outside 0.." + (nrOfElements - 1));
        }

        public static void CheckGetIndicesWithinNrOfElements(bool initialized, int beginIndex, int endIndex, int nrOfElements)
        {
            CheckInitialized(initialized);
            if (beginIndex < 0 || endIndex >= nrOfElements || beginIndex > endIndex + 1)
                throw new IndexOutOfRangeException("Range " + beginIndex + ".." + endIndex + " outside 0.." + (nrOfElements - 1));
        }

        public static void CheckSetIndexWithinNrOfElements(bool initialized, int index, int nrOfElements, int capacity)
        {
            CheckInitialized(initialized);
            if (index < 0 || index >= capacity || index > nrOfElements) throw new IndexOutOfRangeException("Index " + index + " cannot be set (elements " + nrOfElements + ", capacity " + capacity + ")");
        }

        public static void CheckSetIndicesWithinNrOfElements(bool initialized, int beginIndex, int endIndex, int nrOfElements, int capacity)
        {
            CheckInitialized(initialized);
            if (beginIndex < 0 || endIndex >= capacity || beginIndex > nrOfElements || beginIndex > endIndex + 1)
                throw new IndexOutOfRangeException("Range " + beginIndex + ".." + endIndex + " cannot be set (elements " + nrOfElements + ", capacity " + capacity + ")");
        }
    }
}
