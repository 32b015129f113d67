/*
 * Holds bytes in an array of fixed capacity as a DICOM attribute value, with nrOfElements counting
 * how many bytes are in use. A shared empty sentinel array marks the object as not yet
 * initialized; Init, InitFrom, InitWith or Decode replace it, and accessors such as Capacity and
 * NrOfElements check for it first. Decode adopts the incoming bytes for two representation codes,
 * and Encode writes the used bytes back out padded to an even length.
 */
using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMByteArrayAttributeValue : MarshalByRefObject, IByteArray, IPkgDataAttributeValue,
											    IDICOMDataAttributeValue
	{
		protected int nrOfElements;
		/// <summary>
		/// True once elementData no longer refers to the sentinel. Setting true turns the sentinel
		/// into null, so an initialized object can have no array, which Capacity reports as 0;
		/// setting false throws.
		/// </summary>
		protected bool initialized
		{
			get
			{
				return (! (elementData == dummyElementData));
			}
			set
			{
				if (value)
				{
					if (elementData == dummyElementData)
						elementData = null;
				}
				else
				{
					throw new FailException("cannot 'UnInitialize'");
				}
			}
		}
		/// <summary>
		/// Reference identity decides: only this exact array means uninitialized, so any other
		/// empty array counts as initialized data.
		/// </summary>
		private static byte[] dummyElementData = new byte[0];

		protected Byte[] elementData = dummyElementData;

		public DICOMByteArrayAttributeValue()
		{
			nrOfElements = 0;
		}

		//
		// IDataAttributeValue INTERFACE
		//

        public virtual CompareResult Compare(IDataAttributeValue compareValue)
		{
			// A null other value is equal to an object without an array and less than one that has
			// any array, including the uninitialized sentinel.
			if (compareValue == null)
			{
				if (elementData != null)
                    return CompareResult.GreaterThan;
				else
                    return CompareResult.Equal;
			}
			try
			{
				IByteArray compareArray = (IByteArray)compareValue;
				int nrOfElementsInCompare = compareValue.NrOfElements;
				// Starts as an empty array so an empty other value compares as zero bytes rather
				// than null.
				byte[] compareData = new byte[nrOfElementsInCompare];
				if (nrOfElementsInCompare > 0)
					compareData = compareArray.GetElementsRange(0, nrOfElementsInCompare - 1);
				byte[] thisData = elementData;
				// Only the used part takes part: an array of capacity 8 holding 3 bytes compares
				// just those 3.
				if (thisData != null && thisData.Length != nrOfElements)
				{
					thisData = new byte[nrOfElements];
					Array.Copy(elementData, thisData, nrOfElements);
				}
				return CompareUtil.Compare(thisData, compareData);
			}
			catch (InvalidCastException exc)
			{
				throw new FailException("Unequal compare types", exc);
			}
		}

		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
		{
			// An object can be initialized only once; Init and InitFrom both throw on a second
			// call.
			if (initialized)
				throw new FailException("Array is already initialized");

			if (dataAttributeValue == null)
			{
				// A null source leaves the object initialized with no array at all.
				initialized = true;
				return;
			}

			try
			{
				IByteArray byteArrayAttributeValue = (IByteArray)dataAttributeValue;
				int capacity = byteArrayAttributeValue.Capacity;
				// Capacity is reserved first, and a non-empty source's elements are copied into
				// it, so the copy keeps the capacity.
				elementData = new byte[capacity];
				nrOfElements = dataAttributeValue.NrOfElements;
				if (nrOfElements > 0)
					Array.Copy(byteArrayAttributeValue.GetElementsRange(0, nrOfElements - 1), elementData, nrOfElements);
			}
			catch (InvalidCastException exc)
			{
				throw new FailException("The type is not equal to this data attribute value", exc);
			}
			initialized = true;
		}

		public virtual void Init(int length)
		{
			if (initialized)
				throw new FailException("Array is already initialized");
			elementData = new byte[length];
			nrOfElements = 0;
			initialized = true;
		}

		public virtual int Capacity
		{
			get
			{
				if (!initialized)
					throw new FailException("Array is not yet initialized");
				return elementData == null ? 0 : elementData.Length;
			}
		}

		public virtual byte this[int index]
		{
			get
			{
                DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, nrOfElements);
				return elementData[index];
			}
			set
			{
                DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, nrOfElements, Capacity);
				elementData[index] = value;
				// When the index check allows it, writing past the used count grows it: with 3
				// used bytes, setting index 5 makes the count 6 and leaves bytes 3 and 4 as they
				// were.
				if (index + 1 > nrOfElements)
					nrOfElements = index + 1;
			}
		}

		public virtual byte[] GetElementsRange(int beginIndex, int endIndex)
		{
            // endIndex is inclusive: indices 2 to 4 return a new 3-byte array.
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements);

			byte[] destArray = new byte[endIndex + 1 - beginIndex];
			Array.Copy(elementData, beginIndex, destArray, 0, endIndex + 1 - beginIndex);
			return destArray;
		}

		public virtual void SetElementsRange(int beginIndex, int endIndex, Byte[] rangeValues)
		{
            DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements, Capacity);

			// endIndex is inclusive here too, and only the first destLength bytes of rangeValues
			// are read.
			int destLength = endIndex - beginIndex + 1;
			Array.Copy(rangeValues, 0, elementData, beginIndex, destLength);
			if (endIndex + 1 > nrOfElements)
				nrOfElements = endIndex + 1;
		}

		public virtual int NrOfElements
		{
			get
			{
				if (!initialized)
					throw new FailException("Array is not yet initialized");
				return nrOfElements;
			}
		}

		public virtual int Size
		{
			get
			{
				if (!initialized)
					throw new FailException("Array is not yet initialized");
				return NrOfElements;
			}
		}

		public virtual IDataAttributeValue Copy()
		{
			if (!initialized)
				throw new FailException("Array is not yet initialized");
			IDataAttributeValue copiedByteArray = null;
			try
			{
				// Needs a public parameterless constructor on the runtime type; if creation fails,
				// null is returned instead of throwing.
				copiedByteArray = (IDataAttributeValue)Activator.CreateInstance(GetType());
			}
			catch (Exception)
			{
				return null;
			}
			// InitFrom copies the bytes into a new array of the same capacity, so the copy shares
			// no storage with this object.
			copiedByteArray.InitFrom(this);
			return copiedByteArray;
		}

        /// <summary>
        /// Adopts the given array itself with every byte counted as used, so later writes through
        /// this object change the caller's array; there is no check for an earlier initialization.
        /// </summary>
        protected virtual void InitWith(Byte[] valueArray)
		{
			elementData = valueArray;
			nrOfElements = valueArray.Length;
			initialized = true;
		}

		public override string ToString()
		{
            return DAIToString.ComposeByteArrayAttributeValueToString(this);
		}

		//
		// IPkgDataAttributeValue INTERFACE
		//

		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
		{
			int dicomRepresentation = actualDicomRepresentation;

			// Only representation codes 12 and 23 are accepted; any other code throws.
			switch (dicomRepresentation)
			{
				case 12:
				case 23:
                    if (dicomValue == null)
                        throw new FailException("Nothing to Decode from.");
					// The raw DICOM bytes become the value without being copied.
					InitWith(dicomValue);
					break;
				default:
					throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
		}

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			if (!initialized)
				throw new FailException("This object is not yet initialized.");

			switch (dicomRepresentation)
			{
				case 12:
				case 23:
                    if (elementData == null)
                        throw new FailException("Nothing to Encode.");
					int numOfBytes = this.NrOfElements;
					// Rounds up to an even length, as DICOM values require: 5 bytes give a 6-byte
					// value ending in a zero byte, while 4 stays 4.
					byte[] dicomValue = new byte[(numOfBytes + 1) & (~1)];
					Buffer.BlockCopy(elementData, 0, dicomValue, 0, numOfBytes);
					return dicomValue;
			}
			throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
		}

        //
        // IByteArray INTERFACE
        //

        #region IByteArray Members

        byte IByteArray.this[int index]
        {
            get
            {
                // Forwards to the public virtual indexer, so an override in a subclass also
                // applies through the interface.
                return this[index];
            }
            set
            {
                this[index] = value;
            }
        }


        #endregion
    }
}
