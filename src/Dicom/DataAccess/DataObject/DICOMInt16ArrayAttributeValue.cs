namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    using System;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
    using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
    using Zentevik.EvvaVex.Private.Interfaces.Dicom;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities;

    /// <summary>
    /// This class represents a DICOMInt16ArrayAttributeValue. It implements the IDataAttributeValue and IInt16Array interfaces.
    /// </summary>
    public class DICOMInt16ArrayAttributeValue : MarshalByRefObject, IInt16Array, IPkgDataAttributeValue, IDICOMDataAttributeValue
    {
        /// <summary>
        /// A shared empty array marks the uninitialized state; initialized compares by reference,
        /// so any other array, null included, counts as initialized.
        /// </summary>
        private static short[] dummyElementData = new short[0];
        /// <summary>
        /// Indicates if this object has been initialized.
        /// </summary>
        protected bool initialized
        {
            get
            {
                // A freshly created empty array is not this marker, so Init(0) still counts as
                // initialized.
                return !(this.elementData == DICOMInt16ArrayAttributeValue.dummyElementData);
            }

            set
            {
                // Setting true swaps the marker for null so the state reads as initialized;
                // setting false always throws, so initialization cannot be undone.
                if (value)
                {
                    if (this.elementData == DICOMInt16ArrayAttributeValue.dummyElementData)
                    {
                        this.elementData = null;
                    }
                }
                else
                {
                    throw new FailException("cannot 'UnInitialize'");
                }
            }
        }

        /// <summary>
        /// Indicates the number of elements
        /// </summary>
        protected int nrOfElements;

        /// <summary>
        /// The Interface element values of this Array
        /// </summary>
        protected short[] elementData = dummyElementData;

        #region internal methods and constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public DICOMInt16ArrayAttributeValue()
        {
            this.nrOfElements = 0;
        }
        #endregion

        #region IDataAttributeValue methods
        /// <summary>
        /// Compares this with another object (of the same type)
        /// Even though the latter parameter declared as IDataAttributeValue, it must be of this same type
        /// </summary>
        /// <param name="compareValue"> IDataAttributeValue (of same type as this)</param>
        /// <returns>the result of the compare (<see cref="CompareResult"/></returns>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue == null)
            {
                // A null compare value equals only an array whose element data is null, which is
                // the state left by InitFrom(null).
                if (this.elementData != null)
                {
                    return CompareResult.CompareResultDifferent;
                }
                else
                {
                    return CompareResult.CompareResultEqual;
                }
            }

            try
            {
                IInt16Array compareArray = (IInt16Array)compareValue;
                int compareNrOfElements = compareValue.NrOfElements;
                // Starts as an empty array so an empty compare value is compared as zero elements
                // rather than null.
                short[] compareData = new short[compareNrOfElements];
                if (compareNrOfElements > 0)
                {
                    // GetElementsRange takes inclusive bounds, hence the minus one: 3 elements
                    // read indices 0 to 2.
                    compareData = compareArray.GetElementsRange(0, compareNrOfElements - 1);
                }

                short[] thisData = this.elementData;
                if (thisData != null && thisData.Length != this.nrOfElements)
                {
                    thisData = new short[this.nrOfElements];
                    System.Array.Copy(this.elementData, thisData, this.nrOfElements);
                }

                return CompareUtil.Compare(thisData, compareData);
            }
            catch (InvalidCastException e)
            {
                throw new FailException("Unequal compare types", e);
            }
        }

        /// <summary>
        /// Only Meant to be used by DataAttributeValueFactory for initialization purposes. Preferrably use the default Constructor for Constructing this object
        /// </summary>
        /// <param name="dataAttributeValue">DataAttributeValue to initialize from</param>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            if (this.initialized)
            {
                throw new FailException("Array is already initialized");
            }

            // this handles the case where a DataAttribute has an Item but no Attributes
            if (dataAttributeValue == null)
            {
                // Leaves elementData null with zero elements, which Encode later rejects with
                // "Nothing to Encode."
                this.initialized = true;
                return;
            }

            try
            {
                IInt16Array int16Array = (IInt16Array)dataAttributeValue;
                int capacity = int16Array.Capacity;
                // Allocated at the source capacity, and the source's elements are copied into it,
                // so spare capacity is kept.
                this.elementData = new short[capacity];
                this.nrOfElements = dataAttributeValue.NrOfElements;
                if (this.nrOfElements > 0)
                {
                    System.Array.Copy(int16Array.GetElementsRange(0, this.nrOfElements - 1), this.elementData, this.nrOfElements);
                }
            }
            catch (InvalidCastException e)
            {
                throw new FailException("The type is not equal to this data attribute value", e);
            }

            this.initialized = true;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <param name="length">Length of the array used to store all Int16 values</param>
        public virtual void Init(int length)
        {
            if (this.initialized)
            {
                throw new FailException("Array is already initialized");
            }

            // Reserves capacity only; the element count starts at 0 and grows as the indexer or
            // SetElementsRange write.
            this.elementData = new short[length];
            this.nrOfElements = 0;
            this.initialized = true;
        }
        #endregion

        #region IInt16Array methods

        /// <summary>
        /// Returns the Capacity of this array without loss in efficiency
        /// </summary>
        /// <returns>The Capacity of this array</returns>
        public virtual int Capacity
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                else
                {
                    return this.elementData == null ? 0 : this.elementData.Length;
                }
            }
        }

        /// <summary>
        /// Gets the value for the element at the index
        /// </summary>
        /// <value>Element Value at index</value>
        [System.Runtime.CompilerServices.IndexerName("Element")]
        public virtual short this[int index]
        {
           get
           {
               DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(this.initialized, index, this.nrOfElements);
               return this.elementData[index];
           }

           set
           {
               // Writing may extend the array past the current count within capacity; the count
               // becomes the highest index written plus one.
               DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(this.initialized, index, this.nrOfElements, this.Capacity);
               this.elementData[index] = value;
               if ((index + 1) > this.nrOfElements)
               {
                   this.nrOfElements = index + 1;
               }
           }
        }
                
        /// <summary>
        /// Returns an Array with the Values of IInt16Array at index Begin index
        /// </summary>
        /// <param name="beginIndex">First element to be accessed</param>
        /// <param name="endIndex">Last element to be accessed</param>
        /// <returns>an Array with the the values of index "begin" to "end" in the IInt16Array</returns>
        public virtual short[] GetElementsRange(int beginIndex, int endIndex)
        {
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements);
            // Both bounds are inclusive, e.g. 2 to 4 copies 3 elements.
            short[] rangeValues = new short[endIndex - beginIndex + 1];
            System.Array.Copy(this.elementData, beginIndex, rangeValues, 0, (endIndex - beginIndex + 1));
            return rangeValues;
        }

        /// <summary>
        /// Sets the IInt16 values from the specified array "entry" to "end" in the IInt16Array
        /// </summary>
        /// <param name="beginIndex">Start index</param>
        /// <param name="endIndex">End index</param>
        /// <param name="rangeValues">array containing the appropriate values to set</param>
        public virtual void SetElementsRange(int beginIndex, int endIndex, short[] rangeValues)
        {
            DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements, this.Capacity);
            int length = endIndex - beginIndex + 1;
            System.Array.Copy(rangeValues, 0, this.elementData, beginIndex, length);
            // Writing beyond the end grows the count, e.g. a count of 2 and a write of 3 to 5
            // makes the count 6.
            if ((endIndex + 1) > this.nrOfElements)
            {
                this.nrOfElements = endIndex + 1;
            }
        }
        #endregion

        #region IDataAttributeValue methods
        /// <summary>
        /// Gets the number of elements.
        /// </summary>
        /// <value>The number of elements.</value>
        public virtual int NrOfElements
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                else
                {
                    return this.nrOfElements;
                }
            }
        }

        /// <summary>
        /// Gets the size (in bytes).
        /// </summary>
        /// <value>The size in bytes.</value>
        public virtual int Size
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }
                else
                {
                    // Each Int16 occupies 2 bytes, so 5 elements give 10 bytes.
                    return this.NrOfElements * 2;
                }
            }
        }

        /// <summary>
        /// Copying the data attribute value into a newly constructed instance of the same type
        /// </summary>
        /// <returns>The copied instance</returns>
        public virtual IDataAttributeValue Copy()
        {
            if (!this.initialized)
            {
                throw new FailException("Array is not yet initialized");
            }
            
            IDataAttributeValue copy = null;

            try
            {
                // Needs a public parameterless constructor on the runtime type; when creation
                // fails, null is returned instead of an exception.
                copy = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
            }
            catch (Exception)
            {
                return null;
            }
           
            copy.InitFrom(this);
            return copy;
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Initialize with data
        /// </summary>
        /// <param name="valueArray">The Int16 array to initialize with</param>
        protected virtual void InitWith(short[] valueArray)
        {
            // The decoded array is kept without copying and its length sets the element count, so
            // capacity equals count after decoding.
            this.elementData = valueArray;
            this.nrOfElements = valueArray.Length;
            this.initialized = true;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Returns the String value representation of this object
        /// </summary>
        /// <returns>String value</returns>
        public override string ToString()
        {
            return DAIToString.ComposeInt16ArrayAttributeValueToString(this);
        }
        #endregion

        #region IDICOMDataAttributeValue methods

        /// <summary>
        /// Decodes the specified DICOM stream 
        /// </summary>
        /// <param name="dicomValue">The byte representation of the DICOM stream</param>
        /// <param name="dataDictionary">The DORLELIO data dictionary</param>
        /// <param name="offsetInStream">The offset in the List<byte> stream</param>
        /// <param name="transferSyntax">The DICOM transfer syntax</param>
        /// <param name="actualDicomRepresentation">The actual DICOMrepresentation in the byte stream</param>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
            if (dicomValue == null)
            {
                throw new FailException("Nothing to Decode from.");
            }

            try
            {
                switch (actualDicomRepresentation)
                {
                    case (int)VR_Enum.VR_DS:
                        this.DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                        break;
                    case (int)VR_Enum.VR_IS:
                        this.DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                        break;
                    case (int)VR_Enum.VR_SS:
                    case (int)VR_Enum.VR_SS_NATIVE:
                        this.DecodeSS(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int)VR_Enum.VR_US:
                        this.DecodeUS(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int)VR_Enum.VR_SL:
                        this.DecodeSL(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int)VR_Enum.VR_UL:
                        this.DecodeUL(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    default:
                        // Any other representation is rejected; narrowing from 32-bit or text
                        // values throws an OverflowException, which becomes a FailException below.
                        throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            }
            catch (OverflowException e)
            {
                throw new FailException("Possible loss of information while decoding, Caught exception: " + e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// To encode a DataAttributeValue into a DICOM byte[]
        /// </summary>
        /// <param name="dataDictionary">The DORLELIO DataDictionary</param>
        /// <param name="offsetInStream">The offset in the List<byte> stream</param>
        /// <param name="transferSyntax">The DICOM TransferSyntax</param>
        /// <param name="dicomRepresentation">Choice in VR-contextuality depending on DICOM Transfer Syntax</param>
        /// <returns>byte[] contain the encoded stream</returns>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            // Only 16-bit representations are written; values decoded from DS, IS, SL or UL cannot
            // be encoded back in their own representation.
            switch (dicomRepresentation)
            {
                case (int)VR_Enum.VR_US:
                case (int)VR_Enum.VR_SS:
                case (int)VR_Enum.VR_SS_NATIVE:
                    break;
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            if (!this.initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }
            else if (this.elementData == null)
            {
                throw new FailException("Nothing to Encode.");
            }

            int numberOfElements = this.NrOfElements;
            // Two bytes per element in the byte order of the transfer syntax; capacity beyond the
            // element count is not written.
            byte[] encoding = new byte[numberOfElements * 2];
            int encodeOffset = 0;

            for (int i = 0; i < numberOfElements; ++i)
            {
                short value = this.elementData[i];
                if (!transferSyntax.UseBigEndian)
                {
                    // Little endian puts the low byte first, e.g. 0x1234 becomes 34 12, and big
                    // endian the reverse; a negative value yields its two's complement bytes.
                    encoding[encodeOffset++] = (byte)(value & 0xFF);
                    encoding[encodeOffset++] = (byte)((value & 0xFF00) >> 8);
                }
                else
                {
                    encoding[encodeOffset++] = (byte)((value & 0xFF00) >> 8);
                    encoding[encodeOffset++] = (byte)(value & 0xFF);
                }
            }

            return encoding;
        }
        #endregion IDICOMDataAttributeValue methods

        #region PrivateMethods
        /// <summary>
        /// Decodes a DICOM DS stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="codec">IDICOMUnicodeCodec defining the character set for values</param>
        private void DecodeDS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
            // Values are split into strings with space (0x20) as the padding byte before each one
            // is converted.
            string[] arrayString = codec.DicomBytesToStringArray(dicomValue, 0, true, (byte)0x20, false, false);
            int length = arrayString.Length;
            short[] decodeValue = new short[length];
            for (int i = 0; i < length; ++i)
            {
                string item = arrayString[i];
                int decodeResult = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringOfDoubleToInt(item);
                // The checked cast throws OverflowException for values outside -32768..32767, e.g.
                // 40000 fails instead of wrapping.
                decodeValue[i] = checked((short)decodeResult);
            }

            this.InitWith(decodeValue);
        }

        /// <summary>
        /// Decodes a DICOM IS Stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="codec">IDICOMUnicodeCodec defining the character set for values</param>
        private void DecodeIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
            string[] arrayString = codec.DicomBytesToStringArray(dicomValue, 0, true, (byte)0x20, false, false);
            int length = arrayString.Length;
            short[] decodeValue = new short[length];
            for (int i = 0; i < length; ++i)
            {
                string item = arrayString[i];
                int converted = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToInt(item);
                decodeValue[i] = checked((short)converted);
            }

            this.InitWith(decodeValue);
        }

        /// <summary>
        /// Decodes a DICOM US Stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="useBigEndian">True indicates a big endian encoding is used</param>
        private void DecodeUS(byte[] dicomValue, bool useBigEndian)
        {
            // A trailing odd byte is ignored: 5 bytes give 2 elements.
            int nrOfElements = dicomValue.Length / 2;
            short[] decodeValue = new short[nrOfElements];
            for (int i = 0; i < nrOfElements; ++i)
            {
                // Unchecked cast: US values above 32767 wrap to negatives, e.g. 65535 becomes -1,
                // and encoding as US gives back the original bytes.
                decodeValue[i] = (short)DICOMDecodeUtils.DecodeUS(dicomValue, i * 2, useBigEndian);
            }

            this.InitWith(decodeValue);
        }

        /// <summary>
        /// Decodes a DICOM SS Stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="useBigEndian">True indicates a big endian encoding is used</param>
        private void DecodeSS(byte[] dicomValue, bool useBigEndian)
        {
            int nrOfElements = dicomValue.Length / 2;
            short[] decodeValue = new short[nrOfElements];
            for (int i = 0; i < nrOfElements; ++i)
            {
                decodeValue[i] = DICOMDecodeUtils.DecodeSS(dicomValue, i * 2, useBigEndian);
            }

            this.InitWith(decodeValue);
        }

        /// <summary>
        /// Decodes a DICOM SL Stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="useBigEndian">True indicates a big endian encoding is used</param>
        private void DecodeSL(byte[] dicomValue, bool useBigEndian)
        {
            // Four bytes per element; a remainder under 4 bytes is dropped.
            int nrOfElements = dicomValue.Length / 4;
            short[] decodeValue = new short[nrOfElements];
            for (int i = 0; i < nrOfElements; ++i)
            {
                decodeValue[i] = checked((short)DICOMDecodeUtils.DecodeSL(dicomValue, i * 4, useBigEndian));
            }

            this.InitWith(decodeValue);
        }

        /// <summary>
        /// Decodes a DICOM UL Stream
        /// </summary>
        /// <param name="dicomValue">The byte[] data</param>
        /// <param name="useBigEndian">True indicates a big endian encoding is used</param>
        private void DecodeUL(byte[] dicomValue, bool useBigEndian)
         {
            int nrOfElements = dicomValue.Length / 4;
            short[] decodeValue = new short[nrOfElements];
            for (int i = 0; i < nrOfElements; ++i)
            {
                // Checked, so any value above 32767 fails decoding instead of wrapping as US does.
                decodeValue[i] = checked((short)DICOMDecodeUtils.DecodeUL(dicomValue, i * 4, useBigEndian));
            }

            this.InitWith(decodeValue);
        }
        #endregion
        #region IInt16Array methods

        // explicit in order to finally implement all IInt16Array methods
        // Implements a row method of "IInt16Array.Element" property 
        short IInt16Array.this[int index]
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
