/*
 * Holds a DICOM sequence value as an array of data objects, with a capacity (the array length) and
 * a separate count of used slots. An instance starts uninitialized, which is marked by a shared
 * empty sentinel array. Init, InitFrom or Decode set it up. Most accessors throw until then.
 * Decode parses the raw value through DICOMDataObjectInputStream and wraps the resulting array
 * directly. Encode writes through DICOMDataObjectOutputStream into a byte array, and
 * GetEncodedSQValueLength runs the same writer into a counting stream. When decoding fails, a
 * configurable fallback retries with the opposite byte order and then also with the opposite VR
 * explicitness.
 */
using System;
using System.IO;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Tag = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMDataObjectArray : MarshalByRefObject, IDataObjectArray, IDataAttributeValue, IDataObjectCreate, IPkgDataAttributeValue, IDICOMDataAttributeValue, IDICOMHierarchicalAccess, IDICOMSQAttribute
	{
		/// <summary>
		/// Decode and Encode accept only this representation code and throw for any other.
		/// </summary>
		private const int SQRepresentation = 17;

		/// <summary>
		/// Number of used slots, which may be lower than elementData.Length. The indexer setter and
		/// SetElementsRange raise it when they write past the current count.
		/// </summary>
		protected int nrOfElements;
		private INavigableHierarchy root;
		/// <summary>
		/// Handed to the output stream only when non-null, so null keeps the stream's own default.
		/// </summary>
		private string writeSQExplicitLength;
		/// <summary>
		/// Initialization is derived from whether elementData still references the shared sentinel,
		/// not from a separate flag. Setting true swaps the sentinel for null, which leaves
		/// Capacity at 0, and keeps any real array. Setting false throws, so initialization can
		/// never be undone.
		/// </summary>
		protected bool initialized
		{
			get
			{
				return !(elementData == dummyElementData);
			}
			set
			{
				if (value)
				{
					if (elementData == dummyElementData)
					{
						// Null rather than an array: Capacity then reports 0, and Encode and
						// GetEncodedSQValueLength throw "Nothing to Encode."
						elementData = null;
					}
				}
				else
				{
					throw new FailException("cannot 'UnInitialize'");
				}
			}
		}

		/// <summary>
		/// Starting on the sentinel is what makes a new instance report itself as uninitialized.
		/// </summary>
		protected IDataObject[] elementData = dummyElementData;

		public DICOMDataObjectArray()
		{
			nrOfElements = 0;
		}

		public virtual IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMPersistentDataObject();
		}

		public virtual IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMHierarchicalDataObject();
		}

		public virtual IHierarchicalDataObjectModify CreateIHierarchicalDataObjectModify()
		{
			return null;
		}

		/// <summary>
		/// InitFrom creates each copied element through this method, so an override changes the
		/// element type of deep copies.
		/// </summary>
		public virtual IDataObject CreateIDataObject()
		{
			return new DICOMDataObject();
		}

		public virtual IDataAttribute CreateIDataAttribute()
		{
			return new DICOMDataAttribute();
		}

		#region IDataAttributeValue 'Members & related properties

		/// <summary>
		/// Null compareValue gives IsGreater whenever elementData is non-null, which includes the
		/// uninitialized sentinel. Otherwise elements are compared pairwise over the shorter length
		/// and the first non-Equal result wins. After that, the shorter array is smaller. Example:
		/// [a,b] against [a,b,c] has an equal prefix and 2 &lt; 3, so the result is IsSmaller.
		/// </summary>
		public virtual CompareResult Compare(IDataAttributeValue compareValue)
		{
			if (compareValue == null)
			{
				return elementData != null ? CompareResult.IsGreater : CompareResult.Equal;
			}
			try
			{
				IDataObjectArray dataObjectArrayValue = (IDataObjectArray)compareValue;
				int nrOfCompareElements = compareValue.NrOfElements;
				int nrOfElementsToCompare = this.nrOfElements;
				if (nrOfElementsToCompare > nrOfCompareElements)
				{
					nrOfElementsToCompare = nrOfCompareElements;
				}
				for (int i = 0; i < nrOfElementsToCompare; i++)
				{
					IDataObject dataObjectElement = this.elementData[i];
					IDataObject dataCompareObjectElement = dataObjectArrayValue[i];
					CompareResult eqRes = CompareUtil.Compare(dataObjectElement, dataCompareObjectElement);
					if (eqRes != CompareResult.Equal)
					{
						return eqRes;
					}
				}
				if (this.nrOfElements < nrOfCompareElements)
				{
					return CompareResult.IsSmaller;
				}
				else if (this.nrOfElements > nrOfCompareElements)
				{
					return CompareResult.IsGreater;
				}
				return CompareResult.Equal;
			}
			catch (InvalidCastException e)
			{
				// A compareValue that is not an IDataObjectArray ends up here.
				throw new FailException("Unequal compare types", e);
			}
		}
		
		/// <summary>
		/// Deep copy: capacity and count come from the source, and each element is a fresh object
		/// from CreateIDataObject initialized from the matching source element. If a
		/// BrokerObjectCreationException stops the loop, the remaining slots stay null,
		/// nrOfElements keeps the source count, and the object is still marked initialized.
		/// </summary>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
		{
			if (initialized)
			{
				throw new FailException("Object is already initialized");
			}
			if (dataAttributeValue == null)
			{
				// A null source yields an initialized, empty value with Capacity 0.
				initialized = true;
			}
			else
			{
				if (!(dataAttributeValue is IDataObjectArray))
				{
					throw new FailException("The type is not equal to this data attribute value");
				}
				IDataObjectArray dataObjectArrayValue = (IDataObjectArray)dataAttributeValue;
				int capacity = dataObjectArrayValue.Capacity;
				elementData = new IDataObject[capacity];
				nrOfElements = dataAttributeValue.NrOfElements;
				try
				{
					for (int i = 0; i < nrOfElements; i++)
					{
						// use copyconstructors
						IDataObject dataObjectValue = this.CreateIDataObject();
						IDataObject copyObjectValue = dataObjectArrayValue[i];
						((IDataAttributeValue)dataObjectValue).InitFrom((IDataAttributeValue)copyObjectValue);
						elementData[i] = dataObjectValue;
					}
				}
				catch (BrokerObjectCreationException e)
				{
					if (LogEvent.dataAttribute.isOn)
					{
						Log.LogWarning(LogEvent.dataAttribute, "Could not copy the nested data object duing deep copy.  Attribute may not be in consistent statate ", e);
					}
				}
				initialized = true;
			}
		}

		/// <summary>
		/// Allocates n empty slots with a count of 0. Even n = 0 counts as initialized, because the
		/// new empty array is a different reference from the sentinel.
		/// </summary>
		public virtual void Init(int n)
		{
			if (initialized)
			{
				throw new FailException("Object is already initialized");
			}
			elementData = new IDataObject[n];
			nrOfElements = 0;
			initialized = true;
		}

		#endregion IDataAttributeValue 'Members & related properties

		#region IDataObjectArray Members


		public virtual int Capacity
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				// Null here means the value was initialized from null.
				return elementData == null ? 0 : elementData.Length;
			}
		}

		public virtual int NrOfElements
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				return nrOfElements;
			}
		}

		public virtual IDataObject this[int index]
		{
			get
			{
				// Reads are checked against the used count, not the capacity.
				DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized,index,NrOfElements);
				return elementData[index];
			}
			set
			{
				DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized,index,NrOfElements,Capacity);
				this.elementData[index] = value;
				// When a write lands beyond the count, the count becomes index + 1. For example,
				// count 2 and index 4 give 5, and slots 2 and 3 keep whatever they held.
				if (index + 1 > nrOfElements)
				{
					nrOfElements = index + 1;
				}
			}
		}

		/// <summary>
		/// endIndex is inclusive, so beginIndex 2 and endIndex 4 return 3 elements. The returned
		/// array is new, but it holds the same element references.
		/// </summary>
		public virtual IDataObject[] GetElementsRange(int beginIndex, int endIndex)
		{
			DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized,beginIndex,endIndex,NrOfElements);
			int length = endIndex + 1 - beginIndex;
			IDataObject[] retVal = new IDataObject[length];
			// copy a number of end-beginIndex+1 elements from element data starting at
			// beginIndex to the retVal at position 0
			Array.Copy(elementData,beginIndex,retVal,0,endIndex + 1 - beginIndex);
			return retVal;
		}

		public virtual void SetElementsRange(int beginIndex, int endIndex, IDataObject[] rangeValues)
		{
			DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized,beginIndex,endIndex,NrOfElements,Capacity);
			int nrOfelementsInRange = endIndex - beginIndex + 1;
			// Only the first endIndex - beginIndex + 1 entries of rangeValues are copied.
			Array.Copy(rangeValues,0,elementData,beginIndex,nrOfelementsInRange);
			if (endIndex + 1 > nrOfElements)
			{
				nrOfElements = endIndex + 1;
			}
		}

		#endregion IDataObjectArray Members

		#region IPkgDataAttributeValue 'Members & related members

		/// <summary>
		/// Sums the Size of every non-null element within the used count. Each element must
		/// implement IPkgDataAttributeValue, or the cast throws.
		/// </summary>
		public virtual int Size
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				int retVal = 0;
				for (int i = 0; i < this.NrOfElements; i++)
				{
					IPkgDataAttributeValue pkgData = (IPkgDataAttributeValue)elementData[i];
					if (pkgData != null)
					{
						retVal += pkgData.Size;
					}
				}
				return retVal;
			}
		}

		public virtual IDataAttributeValue Copy()
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			IDataAttributeValue thisCopy;
			try
			{
				// Needs a public parameterless constructor on the runtime type, so subclasses get
				// copies of their own type. Any creation failure makes Copy return null instead of
				// throwing.
				thisCopy = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
			}
			catch (Exception)
			{
				return null;
			}
			thisCopy.InitFrom(this);
			return thisCopy;
		}

		// The dataObjectArray is directly wrapped into this, we don't make a copy of the dataObjectArray here!
		protected virtual void InitWith(IDataObject[] valueArray)
		{
			// Skips the already-initialized check, so Decode replaces any existing content.
			// Capacity equals the count afterwards.
			this.elementData = valueArray;
			this.nrOfElements = valueArray.Length;
			this.initialized = true;
		}

		#endregion IPkgDataAttributeValue 'Members & related members

		#region Object 'overiden members

		public override string ToString()
		{
			return DAIToString.ComposeDataObjectArrayAttributeValueToString(this);
		}

		#endregion Object 'overridden members

		#region IDICOMDataAttributeValue 'Members

		/// <summary>
		/// Only the sequence representation and non-null input are accepted. The stream offset is
		/// moved past the element header that precedes the value: 12 bytes for explicit VR (tag,
		/// VR, reserved, length) and 8 for implicit VR (tag, length).
		/// </summary>
		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
		{
			if (actualDicomRepresentation != SQRepresentation)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
			if (dicomValue == null)
			{
				throw new FailException("Nothing to Decode from.");
			}
			try
			{
				ByteInputStreamByteArray valueInStream = new ByteInputStreamByteArray();
				valueInStream.Init(dicomValue);
				DICOMDataObjectInputStream dicomArrayInput = new DICOMDataObjectInputStream(valueInStream, dataDictionary);
				dicomArrayInput.TransferSyntax = transferSyntax;
				if (transferSyntax.UseExplicitVR)
				{
					dicomArrayInput.Offset = offsetInStream + 12;
				}
				else
				{
					dicomArrayInput.Offset = offsetInStream + 8;
				}
				IDataObject[] dataObjectArray = dicomArrayInput.ReadDataObjectArray();
				InitWith(dataObjectArray);
		}
			catch (IOException e)
			{
				// IOException is caught before the general handler, so it is wrapped and never
				// reaches the fallback.
				throw new FailException(e.GetType().FullName, e);
			}
			catch (Exception)
			{
				// The setting defaults to true. If the fallback succeeds the call returns
				// normally, and otherwise the original exception is rethrown with its stack
				// intact.
				if (Wall.RootGetBoolean("tryForgivingSQDecodeHack", true))
				{
					if (TryForgivingDecodeHack(dicomValue, dataDictionary, offsetInStream, transferSyntax, actualDicomRepresentation))
					{
						return; // no need to rethrow the exception, it worked.
					}
				}
				throw;
			}
		}

		// try the alternative transfer syntax, try the alternative implicitness under that transferSyntax...
		internal bool TryForgivingDecodeHack(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDICOMRepresention)
		{
			if (dicomValue != null && dicomValue.Length >= 4)
			{
				if ( /* startswith SeqItemTag for PrivilegedVrEncoded data */
					(transferSyntax.UseBigEndian &&
					 (dicomValue[0] & 0x00FF) == 0x00FE &&
					 (dicomValue[1] & 0x00FF) == 0x00FF &&
					 (dicomValue[2] & 0x00FF) == 0x0000 &&
					 (dicomValue[3] & 0x00FF) == 0x00E0)
					||
					(!transferSyntax.UseBigEndian &&
					 (dicomValue[0] & 0x00FF) == 0x00FF &&
					 (dicomValue[1] & 0x00FF) == 0x00FE &&
					 (dicomValue[2] & 0x00FF) == 0x00E0 &&
					 (dicomValue[3] & 0x00FF) == 0x0000))
				{

					Log.LogWarning(LogEvent.unknown, "Judging by the starting " + Tag.ToString(0xFFFEE000) +
					        " ItemTag, seems that the SQ is encoded in wrong transfer Syntax (Illegal dicom), " +
					        "lets be forgiving and try the Alternative (but illegal)" +
					        (transferSyntax.UseBigEndian ? "little" : "big") +
					        "-endian format instead of the Legal (but failing) " +
					        (transferSyntax.UseBigEndian ? "big" : "little") +
					        "-endian Format (Suggestion: disable thistransfer syntax)");
					IDICOMTransferSyntax alternativeTransferSyntax = new DICOMTransferSyntax(transferSyntax);
					try
					{
						alternativeTransferSyntax.Init(transferSyntax.UseExplicitVR, !transferSyntax.UseBigEndian);
						Decode(dicomValue, dataDictionary, offsetInStream, alternativeTransferSyntax, actualDICOMRepresention);
						Log.LogInfo(LogEvent.unknown, "YEP, alternative seems to work");
						return true;
					}
					catch (Exception)
					{
						try
						{
							Log.LogWarning(LogEvent.unknown, "The first alternative transferSyntax fails, lets try with the " + (transferSyntax.UseExplicitVR ? " implicitVR" : " explicitVR") + " transferSyntax instead of the legal" + (transferSyntax.UseExplicitVR ? " explicitVR":" implicitVR") + " transferSyntax");
							// The same alternative object is re-initialized for the second
							// attempt.
							alternativeTransferSyntax.Init(!transferSyntax.UseExplicitVR, !transferSyntax.UseBigEndian);
							Decode(dicomValue, dataDictionary, offsetInStream, alternativeTransferSyntax, actualDICOMRepresention);
							return true;
						}
						catch (Exception e)
						{
							Log.LogInfo(LogEvent.unknown, "No, the alternative transferSyntax fails", e);
							return false;
						}
					}
				}
			}
			// Input shorter than four bytes, or without the mismatched item tag, gets no retry.
			return false;
		}

		/// <summary>
		/// Uses the same header offsets as Decode. Only the first NrOfElements entries are written,
		/// not the whole capacity.
		/// </summary>
		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			if (!initialized)
			{
				throw new FailException("This object is not yet initialized.");
			}
			if (dicomRepresentation != SQRepresentation)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
			if (elementData == null)
			{
				throw new FailException("Nothing to Encode.");
			}
			byte[] retVal;
			try
			{
				ByteOutputStreamByteArray valueOutStream = new ByteOutputStreamByteArray();
				DICOMDataObjectOutputStream dicomArrayOutput = new DICOMDataObjectOutputStream(valueOutStream, dataDictionary);
				if (writeSQExplicitLength != null)
				{
					dicomArrayOutput.WriteSQExplicitLength = writeSQExplicitLength;
				}
				dicomArrayOutput.TransferSyntax = transferSyntax;

				if (transferSyntax.UseExplicitVR)
				{
					dicomArrayOutput.Offset = offsetInStream + 12;
				}
				else
				{
					dicomArrayOutput.Offset = offsetInStream + 8;
				}
				dicomArrayOutput.WriteDataObjectArray(this.elementData, this.NrOfElements);
				retVal = valueOutStream.ByteArray;
			}
			catch (IOException e)
			{
				throw new FailException(e.GetType().FullName, e);
			}
			return retVal;
		}

		#endregion IDICOMDataAttributeValue 'Members

		#region IHierarchicalAccess 'Members

		public virtual INavigableHierarchy RootObject
		{
			// Only stored and returned here, and only available after initialization.
			get
			{
				if (!initialized)
				{
					throw new FailException("This object is not yet initialized.");
				}
				return root;
			}
			set
			{
				if (!initialized)
				{
					throw new FailException("This object is not yet initialized.");
				}
				root = value;
			}
		}

		#endregion IHierarchicalAccess 'Members

		#region IDICOMSQAttribute 'Members

		/// <summary>
		/// Follows Encode's setup but writes into a byte counter, so it returns the encoded length
		/// without building the bytes. EncodeForLengthOnly is switched on for the caller's transfer
		/// syntax during the write and switched off after it and in the IOException handler. Unlike
		/// Encode, it does not check dicomRepresentation.
		/// </summary>
		public virtual int GetEncodedSQValueLength(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			if (!initialized)
			{
				throw new FailException("This object is not yet initialized.");
			}
			if (elementData == null)
			{
				throw new FailException("Nothing to Encode.");
			}
			try
			{
				ByteOutputStreamCountOnly valueOutStream = new ByteOutputStreamCountOnly();
				DICOMDataObjectOutputStream dicomArrayOutput = new DICOMDataObjectOutputStream(valueOutStream, dataDictionary);
				if (writeSQExplicitLength != null)
				{
					dicomArrayOutput.WriteSQExplicitLength = writeSQExplicitLength;
				}
				transferSyntax.EncodeForLengthOnly = true;
				dicomArrayOutput.TransferSyntax = transferSyntax;

				if (transferSyntax.UseExplicitVR)
				{
					dicomArrayOutput.Offset = offsetInStream + 12;
				}
				else
				{
					dicomArrayOutput.Offset = offsetInStream + 8;
				}
				dicomArrayOutput.WriteDataObjectArray(this.elementData, this.NrOfElements);
				transferSyntax.EncodeForLengthOnly = false;
				return valueOutStream.NrWrittenBytes;
			}
			catch (IOException e)
			{
				transferSyntax.EncodeForLengthOnly = false;
				throw new FailException(e.GetType().FullName, e);
			}
		}


		/// <summary>
		/// Needs no initialization, so it can be set before Decode or Init.
		/// </summary>
		public string WriteSQExplicitLength
		{
			get
			{
				return writeSQExplicitLength;
			}
			set
			{
				writeSQExplicitLength = value;
			}
		}

		#endregion IDICOMSQAttribute 'Members
		//================================================================================
		// Implementation of  IDataObjectArray
		//=================================================================================

		IDataObject IDataObjectArray.this[int index]
		{
			// Forwards to the virtual indexer so that overrides and its index checks also apply
			// through the interface.
			get
			{
				return this[index];
			}
			set
			{
				this[index] = value;
			}
		}

		/// <summary>
		/// Compared by reference only: any other empty array counts as initialized.
		/// </summary>
		private static IDataObject[] dummyElementData = new IDataObject[0];
	} 
}
