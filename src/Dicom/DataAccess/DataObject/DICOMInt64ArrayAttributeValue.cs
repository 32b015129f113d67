/*
 * Holds a list of 64-bit integers for a DICOM attribute and converts it to and from DS text
 * through the transfer syntax's Unicode codec. A shared empty sentinel array marks the
 * not-yet-initialised state. Setting initialized to true swaps that sentinel for null, so a value
 * built by InitFrom(null) is initialised but has no storage. Init and InitFrom may each run only
 * on a fresh object, while Decode replaces the content at any time. Capacity is the length of the
 * storage. nrOfElements counts the slots filled so far and grows when the indexer or
 * SetElementsRange writes past it.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMInt64ArrayAttributeValue : System.MarshalByRefObject, IInt64Array, IDICOMDataAttributeValue
	{
		protected int nrOfElements;

		/// <summary>
		/// Setting true replaces the sentinel with null but leaves real storage alone; setting
		/// false always throws.
		/// </summary>
		protected bool initialized
		{
			get { return (elementData != dummyElementData); }
			set
			{
				if (value)
				{
					if (elementData == dummyElementData)
					{
						// normal
						this.elementData = null;
					}
				}
				else
				{
					throw new FailException("cannot 'UnInitialize'");
				}

			}
		}

		protected long[] elementData = dummyElementData;

		/// <summary>
		/// Constructor
		/// </summary>
		public DICOMInt64ArrayAttributeValue()
		{
			// empty init
			nrOfElements = 0;

		}

		#region IDataAttributeValue Members

		/// <exception cref="FailException"/>
		public virtual CompareResult Compare(IDataAttributeValue compareValue)
		{
			// An uninitialised value still holds the non-null sentinel, so it also ranks first
			// against null; only a value initialised from null compares Equal.
			if (compareValue == null)
			{
				// compareValue empty
				if (elementData != null)
				{
					return CompareResult.First;
				}
				return CompareResult.Equal;
			}

			try
			{
				IInt64Array other = (IInt64Array)compareValue;
				int otherNrOfElements = compareValue.NrOfElements;
				// When the other value is empty, this zero-length array is what gets compared.
				long[] elemArray = new long[otherNrOfElements];
				if (otherNrOfElements > 0)
				{
					elemArray = other.GetElementsRange(0, otherNrOfElements - 1);
				}
				long[] ownArray = elementData;
				// Unused capacity is cut off before comparing; for example, capacity 5 holding 2
				// elements compares just those 2 values.
				if (elementData != null && elementData.Length != nrOfElements)
				{
					ownArray = new long[nrOfElements];
					System.Array.Copy(elementData, ownArray, nrOfElements);
				}
				return CompareUtil.Compare(ownArray, elemArray);
			}
			catch (System.InvalidCastException e)
			{
				throw new FailException("Unequal compare types", e);
			}
		}

		/// <exception cref="FailException"></exception>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
		{
			if (initialized)
			{
				throw new FailException("Array is already initialized");
			}
			if (dataAttributeValue == null)
			{
				// Initializing from null leaves elementData null with zero elements; Capacity then
				// reports 0, and Encode rejects it.
				initialized = true;
				return;
			}
			try
			{
				IInt64Array from = (IInt64Array)dataAttributeValue;
				int nr = from.Capacity;
				// Capacity is copied first, and the source's elements are copied into that array,
				// so extra capacity is kept.
				elementData = new long[nr];
				nrOfElements = dataAttributeValue.NrOfElements;
				if (nrOfElements > 0)
				{
					System.Array.Copy(from.GetElementsRange(0, nrOfElements - 1), elementData, nrOfElements);
				}
			}
			catch (System.InvalidCastException e)
			{
				throw new FailException("The type is not equal to this data attribute value", e);
			}

			initialized = true;
		}

		/// <summary>
		/// Gives storage of the requested length with no elements counted yet; writes through the
		/// indexer or ranges then fill it.
		/// </summary>
		public virtual void Init(int length)
		{
			if (initialized)
			{
				throw new FailException("Array is already initialized");
			}
			elementData = new long[length];
			nrOfElements = 0;
			initialized = true;
		}
		#endregion // IDataAttributeValue Members

		#region IInt64Array Members

		public virtual int Capacity
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Array is not yet initialized");
				}
				return elementData == null ? 0 : elementData.Length;
			}
		}

		public virtual long this[int index]
		{
			get
			{
				// check index within nrOfElements
				DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, nrOfElements);

				return elementData[index];
			}
			set
			{
				DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, nrOfElements, Capacity);

				elementData[index] = value;
				// Writing at or past the count extends it; for example, writing index 2 while
				// holding 2 elements makes the count 3.
				if (index + 1 > nrOfElements)
				{
					nrOfElements = index + 1;
				}
			}
		}

		public virtual long[] GetElementsRange(int beginIndex, int endIndex)
		{
			DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements);
			// endIndex is inclusive, so range 1..3 returns 3 values.
			long[] newElementData = new long[endIndex + 1 - beginIndex];
			System.Array.Copy(elementData, beginIndex, newElementData, 0, endIndex + 1 - beginIndex);
			return newElementData;
		}

		public virtual void SetElementsRange(int beginIndex, int endIndex, long[] rangeValues)
		{
			DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements, Capacity);
			int rangeNrOfElements = endIndex - beginIndex + 1;
			// Only the first endIndex - beginIndex + 1 entries of rangeValues are copied; any
			// extra entries are ignored.
			System.Array.Copy(rangeValues, 0, elementData, beginIndex, rangeNrOfElements);

			// adjust nrOfElements
			if (endIndex + 1 > nrOfElements)
			{
				nrOfElements = endIndex + 1;
			}
		}

		#endregion

		#region IPipedDataAttributeValue Members

		public virtual int NrOfElements
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Array is not yet initialized");
				}
				return nrOfElements;
			}
		}

		public virtual int Size
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Array is not yet initialized");
				}
				// Size is in bytes, 8 per counted element, not per unit of capacity.
				return NrOfElements * sizeof(long);
			}
		}

		public virtual IDataAttributeValue Copy()
		{
			if (!initialized)
			{
				throw new FailException("Array is not yet initialized");
			}
			IDataAttributeValue newVal = null;
			try
			{
				// The copy is made as the runtime type through its parameterless constructor; if
				// that fails, null is returned.
				newVal = (IDataAttributeValue)System.Activator.CreateInstance(GetType());
			}
			catch (System.Exception)
			{
				// It's ok ... make newVal null ...
				// which is already done ...
				// at declare time ...
				return null;
			}

			// InitFrom gives the copy the same capacity and elements as this value.
			newVal.InitFrom(this);
			return newVal;
		}
		#endregion

		/// <summary>
		/// Adopts the passed array itself as storage with every slot counted. There is no
		/// initialised check, so Decode can overwrite earlier content.
		/// </summary>
		protected virtual void InitWith(long[] valueArray)
		{
			elementData = valueArray;
			nrOfElements = valueArray.Length;
			initialized = true;
		}

		public override string ToString()
		{
			return DAIToString.ComposeInt64ArrayAttributeValueToString(this);
		}

		#region IDICOMDataAttributeValue members

		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
		{
			if (actualDicomRepresentation != (int)DICOMValueRepresentation.DS)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}

			if (dicomValue == null)
			{
				throw new FailException("Nothing to Decode from.");
			}
			// The codec splits the DS bytes into one string per value, and each string is parsed
			// into a long.
			string[] dicomString = (transferSyntax.DICOMUnicodeCodec.DicomBytesToStringArray(dicomValue, 0, true, (byte)' ', false,
																					  false));
			int l = dicomString.Length;
			long[] temp = new long[l];
			for (int i = 0; i < l; i++)
			{
				string s = dicomString[i];
				temp[i] = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToLong(s);
			}
			InitWith(temp);
		}
		

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			if (!initialized)
			{
				throw new FailException("This object is not yet initialized.");
			}
			if (dicomRepresentation != (int)DICOMValueRepresentation.DS)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
			// Reached after InitFrom(null), which leaves the value initialised but with no
			// storage.
			if (elementData == null)
			{
				throw new FailException("Nothing to Encode.");
			}
			int i;
			int valueArraySize = NrOfElements;
			string[] stringValArr = new string[valueArraySize];
			for (i = 0; i < valueArraySize; i++)
			{
				string strVal = System.Convert.ToString(elementData[i]);
				int strSize = strVal.Length;
				// DS values are limited to 16 characters; for example, -1234567890123456 has 17
				// and is rejected before anything is encoded.
				if (strSize > 16)
				{
					// User specified a longer than 16 char ds string
					Log.LogNonRecoverableError(LogEvent.unknown, "Length of Value greater than 16 bytes.");
					throw new FailException("Length of Value greater than 16 bytes");
				}
				stringValArr[i] = strVal;
			}

			byte[] stringBytes = transferSyntax.DICOMUnicodeCodec.StringArrayToDicomBytes(stringValArr, valueArraySize, (byte)' ', false, false);
			return stringBytes;
		}

		#endregion

		/// <summary>
		/// Forwards to the public virtual indexer, so subclass overrides and index checks also
		/// apply through the interface.
		/// </summary>
		long IInt64Array.this[int index]
		{
			get
			{
				return (this[index]);
			}
			set
			{
				this[index] = value;
			}
		}

		/// <summary>
		/// A static sentinel compared by reference; it is never used to store data.
		/// </summary>
		private static long[] dummyElementData = new long[0];
	}
}
