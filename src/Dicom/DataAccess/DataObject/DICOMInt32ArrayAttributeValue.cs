using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// Base class for all DICOM IDataAttributeValue Int32 array implementation classes that can encode/decode themselv to/from a DICOM value
    /// </summary>
    public class DICOMInt32ArrayAttributeValue: MarshalByRefObject, IInt32Array, IDataAttributeValue, Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataAttributeValue, IDICOMDataAttributeValue
    {
        #region Private vars
        /// <summary>
        /// Private member variable to store the element data.
        /// </summary>
        protected int[] elementData = dummyElementData;
        /// <summary>
        /// Used to remember the initialized status of this object
        /// </summary>
        protected bool initialized
        {
            // The shared empty array marks "not initialized". Identity is tested, not length, so
            // an array of length zero from Init(0) still counts as initialized.
            get { return !object.ReferenceEquals(elementData, dummyElementData); }
            set 
            {
                // Initialization is one-way. Setting true only moves off the marker, and setting
                // false always throws.
                if (value == true)
                {
                    // Only the marker is replaced. A real array already assigned by the caller is
                    // kept as it is.
                    if (object.ReferenceEquals(elementData, dummyElementData))
                    {
                        // After InitFrom(null) the object is initialized but holds null, so the
                        // encoders must test for null.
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
        /// Used to count the number of filled elements in the elementData array
        /// </summary>
        protected int nrOfElements;
        /// <summary>
        /// Static and shared by every instance. It must never be written to, and it must never be
        /// handed out as element data.
        /// </summary>
        private static int[] dummyElementData = new int[0];
        #endregion //Private vars
        #region Constructor/Destructor
        /// <summary>
        /// constructor
        /// </summary>
        /// <pre>none</pre>
        /// <post>none</post>
        public DICOMInt32ArrayAttributeValue(): base()
        {
            // The array starts on the marker. Every accessor except Compare throws until Init,
            // InitFrom or a Decode has run.
            nrOfElements = 0;
        }

        #endregion //Constructor/Destructor
        #region Public methods
        /// <summary>
        /// Implements IDataAttributeValue.Compare(). Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            // A missing value counts as equal only when this side is also null. The
            // not-initialized marker is non-null, so it compares as Greater.
            if (compareValue == null)
			{
				if (elementData != null) return CompareResult.Greater;
				return CompareResult.Equal;
			}
            try
            {
                IInt32Array compareObject = (IInt32Array)compareValue;
				// Only the filled elements of the other value are compared, not its spare
				// capacity.
				int compareObjectLength = compareValue.NrOfElements;
				int[] compareObjectElementData = new int[compareObjectLength];
				// GetElementsRange(0, -1) would be rejected, so an empty source keeps the
				// zero-length array.
				if (compareObjectLength > 0)
				{
					compareObjectElementData = compareObject.GetElementsRange(0, compareObjectLength - 1);
				}
                // This side also passes only its filled elements, not its spare capacity.
                int[] thisElementData = elementData;
                if (elementData != null && elementData.Length > nrOfElements)
                {
                    thisElementData = new int[nrOfElements];
                    Array.Copy(elementData, thisElementData, nrOfElements);
                }
                return CompareUtil.Compare(thisElementData, compareObjectElementData);
            }
            catch (InvalidCastException e)
            {
                throw new FailException("Unequal compare types", e);
            }
        }

        /// <summary>
        /// Implements IDataAttributeValue.InitFrom. Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            // InitFrom may run only once per object. Use Copy to get a fresh instance instead.
            if (initialized)
            {
                throw new FailException("Array is already initialized");
            }
            if (dataAttributeValue == null)
            {
                // A null source still leaves the object initialized, with null data and zero
                // elements.
                initialized = true;
                return;
            }
            try
            {
				// The source must implement IInt32Array. Any other type surfaces as FailException
				// rather than InvalidCastException.
				IInt32Array sourceObject = (IInt32Array)dataAttributeValue;
				int sourceObjectSize = sourceObject.Capacity;
				elementData = new int[sourceObjectSize];
				nrOfElements = dataAttributeValue.NrOfElements;
				if (nrOfElements > 0)
				{
					// The elements are copied into the capacity-sized array, so the result keeps
					// its spare room.
					Array.Copy(sourceObject.GetElementsRange(0, nrOfElements - 1), elementData, nrOfElements);
				}
			}
            catch (InvalidCastException e)
            {
                throw new FailException("The type is not equal to this data attribute value", e);
            }
            initialized = true;
        }

        /// <summary>
		/// Implements IDataAttributeValue.Init. Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual void Init(int length)
        {
            if (initialized)
            {
                throw new FailException("Array is already initialized");
            }
            // A negative length makes the array allocation throw. Length 0 gives an empty array
            // that is still initialized.
            elementData = new int[length];
			nrOfElements = 0;
			initialized = true;
		}

        /// <summary>
        /// Implements IInt32Array.Capacity. Please refer to the IInt32Array for the description.
        /// </summary>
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

		/// <summary>
		/// Implements IInt32Array.value[]. Please refer to the IInt32Array for the description.
		/// </summary>
		public virtual int this[int index]
        {
            get
			{
				// Reads are limited to filled elements, not to capacity.
				DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, nrOfElements);
				return elementData[index];
			}
			set
			{
				DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, nrOfElements, Capacity);
				// A write past the current count extends it. Writing index 4 into an array holding
				// 2 elements makes the count 5, and index 2 and 3 keep whatever the array held.
				elementData[index] = value;
				if (index + 1 > nrOfElements)
				{
					nrOfElements = index + 1;
				}
            }
        }
        
		/// <summary>
		/// Implements IInt32Array.GetElementsRange. Please refer to the IInt32Array for the description.
		/// </summary>
		public virtual int[] GetElementsRange(int beginIndex, int endIndex)
		{
			DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements);
			// endIndex is inclusive. The range 2..4 returns 3 values.
			int[] rangeValues = new int[endIndex + 1 - beginIndex];
			Array.Copy(elementData, beginIndex, rangeValues, 0, endIndex + 1 - beginIndex);
			return rangeValues;
		}

		/// <summary>
		/// Implements IInt32Array.SetElementsRange. Please refer to the IInt32Array for the description.
		/// </summary>
		public virtual void SetElementsRange(int beginIndex, int endIndex, int[] rangeValues)
		{
			DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements, Capacity);
			// endIndex is inclusive. rangeValues must hold at least endIndex - beginIndex + 1
			// items, and extra items are ignored.
			int rangeLength = endIndex - beginIndex + 1;
			Array.Copy(rangeValues, 0, elementData, beginIndex, rangeLength);
			// As with the indexer, writing past the count grows it to endIndex + 1.
			if (endIndex + 1 > nrOfElements)
			{
				nrOfElements = endIndex + 1;
			}
        }

        /// <summary>
        /// Implements IInt32Array.NrOfElements. Please refer to the IInt32Array for the description.
        /// </summary>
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

        /// <summary>
        /// Implements IInt32Array.Size. Please refer to the IInt32Array for the description.
        /// </summary>
        public virtual int Size
        {
            get
            {
                if (!initialized)
				{
					throw new FailException("Array is not yet initialized");
				}
                // This is the byte size of the filled elements, 4 per value. For example, 3 values
                // give 12, whatever the capacity.
                return NrOfElements * (int)CONSTANTS.SIZE.INT32;
			}
        }

        /// <summary>
        /// Implements IDataAttributeValue.Copy(). Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual IDataAttributeValue Copy()
        {
            if (!initialized)
			{
				// Copying an object that has not been initialized would only spread that state, so
				// it is refused here.
				throw new FailException("Array is not yet initialized"); // because it is only called internally
			}
			IDataAttributeValue newObject = null;
            try
            {
                // The runtime type needs a public parameterless constructor. If it has none, the
                // method returns null instead of throwing.
                newObject = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
            }
            catch (Exception)
            {
                return null;
            }
            // Exceptions from InitFrom are not caught here, unlike a failure to create the
            // instance.
            newObject.InitFrom(this);
            return newObject;
        }

        #endregion //Public methods
        #region Protected methods
		/// <summary>
		/// Initialize this object with the contents of the elementArray object.
		/// </summary>
		/// <pre>!initialized</pre>
		/// <post>initialized</post>
		protected virtual void InitWith(int[] valueArray)
		{
			// The caller's array is kept by reference, not copied. The caller must not change it
			// afterwards.
			elementData = valueArray;
			// Capacity and count become equal, so there is no spare room.
			nrOfElements = valueArray.Length;
			// This runs after elementData is set. At that point the reference is no longer the
			// marker, so the setter leaves the array alone.
			initialized = true;
		}
		#endregion //Protected methods
		#region Public Overrides
        /// <summary>
        /// Overrides Object.ToString(). Provides a (human readable) String representation of this attribute value.
        /// </summary>.
        public override String ToString()
        {
			return DAIToString.ComposeInt32ArrayAttributeValueToString(this);
        }
        #endregion //Public overrides
        #region IDICOMDataAttributeValue Members

        /// <summary>
        /// Implements IDICOMDataAttributeValue.Decode. Please refer to the IDICOMDataAttributeValue for the description.
        /// </summary>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
            // An empty stream is rejected before any decoder runs, so a decoded object always
            // comes from at least one byte.
            if ((dicomValue == null) || (dicomValue.Length < 1))
            {
                throw new FailException("Nothing to Decode from.");
            }
            switch (actualDicomRepresentation)
            {
                case CONSTANTS.VALUE_REPRESENTATION.AT:
                    this.DecodeAT(dicomValue
                        , transferSyntax.UseBigEndian
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.DS:
                    this.DecodeDS(dicomValue
                        , transferSyntax.DICOMUnicodeCodec
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.IS:
                    this.DecodeIS(dicomValue
                        , transferSyntax.DICOMUnicodeCodec
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SL:
                    this.DecodeSL(dicomValue, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.UL:
                    this.DecodeUL(dicomValue, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.US:
                    this.DecodeUS(dicomValue, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SS:
                    this.DecodeSS(dicomValue, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.FL:
                case CONSTANTS.VALUE_REPRESENTATION.FD:
                // Floating-point representations are not decoded into integers at all.
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
        }

        /// <summary>
        /// Implements IDICOMDataAttributeValue.Encode. Please refer to the IDICOMDataAttributeValue for the description.
        /// </summary>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            if (!initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }
            byte[] encodedValue = null;

            // Only AT, DS, IS, SL and UL can be encoded. US and SS can be decoded but reach the
            // default branch here and throw.
            switch (dicomRepresentation)
            {
                case CONSTANTS.VALUE_REPRESENTATION.AT:
                    encodedValue = this.EncodeAT(transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.DS:
                case CONSTANTS.VALUE_REPRESENTATION.IS:
                    // DS and IS share one encoder because an integer written as text is valid for
                    // both.
                    encodedValue = this.EncodeDSIS(transferSyntax.DICOMUnicodeCodec);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SL:
                case CONSTANTS.VALUE_REPRESENTATION.UL:
                    // SL and UL share the same 4-byte two's-complement layout.
                    encodedValue = this.EncodeInteger(transferSyntax.UseBigEndian);
                    break;
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            return encodedValue;
        }
        #endregion //IDICOMDataAttributeValue members

        #region Private methods
        /// <summary>
        /// Decoding attribute tag bytestream representation into Value structure.
        /// </summary>
        /// <param name="dicomValue">the byte stream containing the DICOM Attribute Tag</param>
        /// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
        private void DecodeAT(byte[] dicomValue, bool useBigEndian)
        {
            // Each tag takes 4 bytes. Trailing bytes that do not make a whole tag are dropped, so
            // 9 bytes give 2 tags.
            int size = dicomValue.Length / 4;
            int[] a = new int[size];
            int offset = 0;
            for (int i = 0; i < size; i++)
            {
                // The mask stops sign extension, so each part stays in 0..255.
                int part0 = (int)dicomValue[offset++] & 0xff;
                int part1 = (int)dicomValue[offset++] & 0xff;
                int part2 = (int)dicomValue[offset++] & 0xff;
                int part3 = (int)dicomValue[offset++] & 0xff;
                if (!useBigEndian)
                {
                    // In little endian the group and the element are each stored low byte first,
                    // with the group first. For example, bytes 10 00 20 00 give 0x00100020.
                    a[i] = (part0 << 16) + (part1 << 24) + part2 + (part3 << 8);
                }
                else
                {
                    // In big endian the bytes are in plain order. For example, 00 10 00 20 give
                    // 0x00100020.
                    a[i] = (part0 << 24) + (part1 << 16) + (part2 << 8) + part3;
                }
            }

            this.InitWith(a);
        }

        /// <summary>
        /// Decoding attribute tag bytestream representation into Value structure.
        /// </summary>
        /// <param name="dicomValue">the byte stream containing the DS DICOM data element.</param>
		/// <param name="codec">the codec used to decode.</param>
        private void DecodeDS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {		
            // The text is split into one string per value, and each string is then parsed.
            string[] originalStringArray = codec.DicomBytesToStringArray (
                dicomValue,
                0,
                true, // the length of the array containing the dicomValue is relevant
                // of it is an Int32 DICOM value representation
                (byte)' ',
                false,
                false); // don't remove redundant leading zero bytes in fields
      
			int numOfElements = originalStringArray.Length;
			int[] parsedInt32StringValueArray = new int[numOfElements];
			for (int i=0;i<numOfElements;i++)
			{	
				string originalString = originalStringArray[i];
				// DS holds decimal text, so it is parsed as a double and then reduced to int by
				// the converter.
				int parsedValue = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringOfDoubleToInt(originalString); 
				parsedInt32StringValueArray[i] = parsedValue;
			}
			this.InitWith(parsedInt32StringValueArray);
        }

        /// <summary>
        /// Decoding attribute tag bytestream representation into Value structure.
        /// </summary>
        /// <param name="dicomValue">the byte stream containing the US DICOM Attribute Tag</param>
        /// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
        private void DecodeUS(byte[] dicomValue, bool useBigEndian)
        {
            // Each value takes 2 bytes. A trailing odd byte is ignored.
            int countOfValues = dicomValue.Length / (int)CONSTANTS.SIZE.UINT16;
            int[] dicomIntArray = new int[countOfValues];

            for (int i = 0; i < countOfValues; i++)
            {
                dicomIntArray[i] = DICOMDecodeUtils.DecodeUS(dicomValue, i * ((int)CONSTANTS.SIZE.UINT16), useBigEndian);
            }

            this.InitWith(dicomIntArray);
        }

        /// <summary>
        /// Decoding attribute tag bytestream representation into Value structure.
        /// </summary>
        /// <param name="dicomValue">the byte stream containing the SS DICOM Attribute Tag</param>
        /// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
        private void DecodeSS(byte[] dicomValue, bool useBigEndian)
        {
            // Each value takes 2 bytes. A trailing odd byte is ignored.
            int countOfValues = dicomValue.Length / (int)CONSTANTS.SIZE.INT16;
            int[] dicomIntArray = new int[countOfValues];

            for (int i = 0; i < countOfValues; i++)
            {
                dicomIntArray[i] = DICOMDecodeUtils.DecodeSS(dicomValue, i * (int)CONSTANTS.SIZE.INT16, useBigEndian);
            }

            this.InitWith(dicomIntArray);
        }

        /// <summary>
        /// Decoding attribute tag bytestream representation into Value structure.
        /// </summary>
        /// <param name="dicomValue">the byte stream containing the SL DICOM Attribute Tag</param>
        /// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
        private void DecodeSL(byte[] dicomValue, bool useBigEndian)
        {
            // Each value takes 4 bytes. Up to 3 trailing bytes are ignored.
            int countOfValues = dicomValue.Length / (int)CONSTANTS.SIZE.INT32;
            int[] dicomIntArray = new int[countOfValues];

            for (int i = 0; i < countOfValues; i++)
            {
                dicomIntArray[i] = DICOMDecodeUtils.DecodeSL(dicomValue, i * (int)CONSTANTS.SIZE.INT32, useBigEndian);
            }

            this.InitWith(dicomIntArray);
        }

		/// <summary>
		/// Decoding attribute tag bytestream representation into Value structure.
		/// </summary>
		/// <param name="dicomValue">the byte stream containing the UL DICOM Attribute Tag</param>
		/// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
		private void DecodeUL(byte[] dicomValue, bool useBigEndian)
		{  
			// Each value takes 4 bytes. Up to 3 trailing bytes are ignored.
			int countOfValues = dicomValue.Length / (int)CONSTANTS.SIZE.INT32;
			int[] dicomIntArray = new int[countOfValues];

			for (int i = 0; i < countOfValues; i++)
			{
				// The result is narrowed to int for storage in this array.
				dicomIntArray[i] = (int)DICOMDecodeUtils.DecodeUL(dicomValue, i * (int)CONSTANTS.SIZE.INT32, useBigEndian);
			}

			this.InitWith(dicomIntArray);
		}

		/// <summary>
		/// Decoding attribute tag bytestream representation into Value structure.
		/// </summary>
		/// <param name="dicomValue">the byte stream containing the IS DICOM Attribute Tag</param>
		/// <param name="codec">the codec used to decode.</param>
		private void DecodeIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
		{		
			string[] originalStringArray = codec.DicomBytesToStringArray (
				dicomValue,
				0,
				true, // the length of the array containing the dicomValue is relevant
				// of it is an Int32 DICOM value representation
				(byte)' ',
				false,
				false); // don't remove redundant leading zero bytes in fields
      
			int numOfElements = originalStringArray.Length;
			int[] parsedInt32StringValueArray = new int[numOfElements];
			for (int i=0;i<numOfElements;i++)
			{	
				string originalString = originalStringArray[i];
				// IS holds integer text, so it is parsed directly as an int.
				int parsedValue = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToInt(originalString); 
				parsedInt32StringValueArray[i] = parsedValue;
			}
			this.InitWith(parsedInt32StringValueArray);
		}

        /// <summary>
        /// Encode a DORLELIO byte stream to DICOM byte stream representatie of the AT type.
        /// </summary>
        /// <param name="useBigEndian">Determines if BigEndian(=true) or LittelEndian(=false) should be used in byte ordering </param>
        /// <result>DICOM byte stream representation.</result>
        private byte[] EncodeAT(bool useBigEndian)
        {
            // This is reached after InitFrom(null). The marker never gets here, because Encode
            // tests initialized first.
            if (elementData == null)
            {
                throw new FailException("Nothing to Encode.");
            }
			// Only filled elements are written. Spare capacity is not written.
			int count = NrOfElements;
            byte[] dicomValue = new byte[count * (int)CONSTANTS.SIZE.INT32];
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                int part = elementData[i];
                if (!useBigEndian)
                {
                    // This mirrors DecodeAT. For example, 0x00100020 gives 10 00 20 00: the group
                    // low and high bytes, then the element low and high bytes.
                    dicomValue[offset++] = (byte)((part & 0x00ff0000) >> 16);
                    dicomValue[offset++] = (byte)((part & 0xff000000) >> 24);
                    dicomValue[offset++] = (byte)(part & 0x000000ff);
                    dicomValue[offset++] = (byte)((part & 0x0000ff00) >> 8);
                }
                else
                {
                    dicomValue[offset++] = (byte)((part & 0xff000000) >> 24);
                    dicomValue[offset++] = (byte)((part & 0x00ff0000) >> 16);
                    dicomValue[offset++] = (byte)((part & 0x0000ff00) >> 8);
                    dicomValue[offset++] = (byte)(part & 0x000000ff);
                }

            }
            return dicomValue;
        }

		/// <summary>
		/// Encode a DORLELIO byte stream to DICOM byte stream representatie of the DS or IS type.
		/// </summary>
		/// <param name="codec">the codec used to encode.</param>
		/// <result>DICOM byte stream representation.</result>
		private byte[] EncodeDSIS(IDICOMUnicodeCodec codec)
		{
            if (elementData == null)
            {
                throw new FailException("Nothing to Encode.");
            }
            int count = NrOfElements;
            string[] stringArray = new string[count];
            for (int i = 0; i < count; i++)
            {
                int part = elementData[i];
                // Each value becomes its plain decimal text, one string per element.
                stringArray[i] = System.Convert.ToString(part);
            }
            // The element count is passed so the codec joins exactly these strings.
            byte[] dicomValue = codec.StringArrayToDicomBytes(stringArray
                , count, (byte)' '
                , false // do not update the length of the dicomValue byte array 
                , false // do not egalise the length of the dicomValue of code values
                );

            return dicomValue;
		}

        /// <summary>
        /// Encode a DORLELIO byte stream to DICOM byte stream representatie of the integer type.
        /// </summary>
        /// <param name="useBigEndian">Determines if BigEndian(=true) or LittelEndian(=false) should be used in byte ordering </param>
        /// <result>DICOM byte stream representation.</result>
        private byte[] EncodeInteger(bool useBigEndian)
        {
            if (elementData == null)
            {
                throw new FailException("Nothing to Encode.");
            }
			int count = NrOfElements;
			// Each value takes 4 bytes. For example, 3 values give 12 bytes.
			byte[] dicomValue = new byte[count * (int)CONSTANTS.SIZE.INT32];
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                int value = elementData[i];
                if (!useBigEndian)
                {
                    // In little endian, 0x01020304 is written as 04 03 02 01.
                    dicomValue[offset++] = (byte)(value & 0x000000ff);
                    dicomValue[offset++] = (byte)((value & 0x0000ff00) >> 8);
                    dicomValue[offset++] = (byte)((value & 0x00ff0000) >> 16);
                    dicomValue[offset++] = (byte)((value & 0xff000000) >> 24);
                }
                else
                {
                    // In big endian, 0x01020304 is written as 01 02 03 04.
                    dicomValue[offset++] = (byte)((value & 0xff000000) >> 24);
                    dicomValue[offset++] = (byte)((value & 0x00ff0000) >> 16);
                    dicomValue[offset++] = (byte)((value & 0x0000ff00) >> 8);
                    dicomValue[offset++] = (byte)(value & 0x000000ff);
                }
            }
            return dicomValue;
        }
        #endregion //Private methods
		#region IInt32Array Members

		/// <summary>
		/// The explicit interface member forwards to the virtual indexer, so subclass overrides
		/// also apply through the interface.
		/// </summary>
		int Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IInt32Array.this[int index]
		{
			get
			{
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
