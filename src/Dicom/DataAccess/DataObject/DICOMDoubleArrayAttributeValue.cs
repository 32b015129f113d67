namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    using System;
    using System.Globalization;
    using System.Text;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// This class is the DICOM implementation for the Double Array Data Attribute Value.
    /// </summary>
    public class DICOMDoubleArrayAttributeValue : MarshalByRefObject,
        IDoubleArray, IDataAttributeValue,
        Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataAttributeValue,
        Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess.IDICOMDataAttributeValue
    {
        /// <summary>
        /// DICOM value representation code for DS.
        /// </summary>
        private const int DicomVrDS = 5;

        /// <summary>
        /// DICOM value representation code for FL.
        /// </summary>
        private const int DicomVrFL = 7;

        /// <summary>
        /// DICOM value representation code for FD.
        /// </summary>
        private const int DicomVrFD = 8;

        /// <summary>
        /// DICOM value representation code for IS.
        /// </summary>
        private const int DicomVrIS = 9;

        /// <summary>
        /// DICOM value representation code for SL.
        /// </summary>
        private const int DicomVrSL = 16;

        /// <summary>
        /// DICOM value representation code for UL.
        /// </summary>
        private const int DicomVrUL = 22;

        /// <summary>
        /// Contains how much elements are currently in this data attribute value
        /// </summary>
        protected int nrOfElements;

        /// <summary>
        /// This is a dummy elementdata, used to Check if this instance is initialized.
        /// </summary>
        private static double[] dummyElementData = new double[0];

        /// <summary>
        /// Property to set or get if the object is initialized or not.
        /// </summary>
        protected bool initialized
        {
            // Initialization is tracked by reference identity with the shared empty sentinel, not
            // by length, so an instance set up by Init(0) still counts as initialized.
            get { return elementData != dummyElementData; }
            set
            {
                // Marking as initialized only swaps the sentinel for null; if elementData already
                // holds a real array it is left untouched.
                if (value)
                {
                    if (elementData == dummyElementData)
                    {
                        // After this, elementData is null but initialized is true, so members that
                        // dereference elementData must tolerate null.
                        elementData = null;
                        return;
                    }
                }
                else
                {
                    // There is no path back to the uninitialized state; assigning false always
                    // throws.
                    throw new EvvaVex.Public.Exceptions.FailException("cannot 'UnInitialize'");
                }
            }
        }

        /// <summary>
        /// Attribute to hold Actual data.
        /// </summary>
        protected double[] elementData = dummyElementData;

        /// <summary>
        /// Constructs a new value with no elementdata and number of elements.
        /// </summary>
        public DICOMDoubleArrayAttributeValue()
        {
            // elementData keeps the empty sentinel, so the instance starts uninitialized and most
            // members throw until Init, InitFrom or a Decode runs.
            this.nrOfElements = 0;
        }

        /// <summary>
        /// Compares this value with the specified value, which must also implement IDoubleArray.
        /// Comparing between null or non-initialized values are also allowed.
        /// The values are considered equal if
        /// - they are both null or un-initialized or
        /// - they are both equal (using the equals function defined for the primitive used in
        /// this AttributeValue)
        /// </summary>
        /// <param name="compareValue">The attribute value to compare this value with.</param>
        /// <returns>Zero if the values are considered equal; a value less then zero only when this
        /// is 'assumed/defined' to be less then the specified value or a value greater then zero
        /// only when this is assumed/defined to be greater then the specified value.</returns>
        /// <exception cref="FailException">Thrown when the data attribute values are
        /// incompatible.</exception>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue == null)
            {
                // A null argument compares as equal only when elementData is null, which happens
                // after InitFrom(null); the sentinel is not null, so an uninitialized instance
                // compares greater.
                if (this.elementData != null)
                {
                    return CompareResult.GREATER;
                }

                return CompareResult.EQUAL;
            }

            try
            {
                // Both the cast and NrOfElements on the other value must succeed before any
                // comparison; a value that is not an IDoubleArray becomes a FailException below.
                IDoubleArray compareWith = (IDoubleArray)compareValue;
                int compareWithNrElements = compareValue.NrOfElements;
                // For an empty other value this zero-length array is compared; otherwise it is
                // replaced by a copy of exactly NrOfElements items, not the full capacity.
                double[] compareWithArray = new double[compareWithNrElements];
                if (compareWithNrElements > 0)
                {
                    compareWithArray = compareWith.GetElementsRange(0, compareWithNrElements - 1);
                }

                double[] thisArray = this.elementData;
                if (thisArray != null && thisArray.Length > this.nrOfElements)
                {
                    thisArray = new double[this.nrOfElements];
                    System.Array.Copy(this.elementData, thisArray, this.nrOfElements);
                }

                // this code sequence should be identical to DoubleArray.Compare
                return EvvaVex.Private.Base.Utilities.DataAccess.CompareUtil.Compare(thisArray, compareWithArray);
            }
            catch (InvalidCastException ice)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Unequal compare types", ice);
            }
        }

        /// <summary>
        /// Initializes this attribute instance with the given data attribute value.
        /// If the passed in value is null, then the instance is only marked as initialized.
        /// </summary>
        /// <param name="dataAttributeValue">The data attribute value used to initialize
        /// the instance with, can be null</param>
        /// <exception cref="FailException">Thrown when this instance was already
        /// initialized or when an illegal conversion was attempted.</exception>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            // A second initialization is rejected so that data already held is never silently
            // replaced.
            if (this.initialized)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Array is already initialized");
            }

            // A null source leaves elementData null and skips allocation, so Capacity then
            // reports 0.
            if (dataAttributeValue == null)
            {
                // prevent forever-loops: DoubleArray.Copy initializes to null and
                // the control is handed back to DoubleArray.Copy trying to copy into
                // the new object
                this.initialized = true;
                return;
            }

            try
            {
                IDoubleArray doubleArrayAdr = (IDoubleArray)dataAttributeValue;
                int otherCapacity = doubleArrayAdr.Capacity;
                // The capacity of the source is allocated first, so an empty source keeps its
                // spare room.
                this.elementData = new double[otherCapacity];
                this.nrOfElements = dataAttributeValue.NrOfElements;

                // When the source has elements, they are copied into the capacity-sized array, so
                // spare capacity is kept; e.g. capacity 10 with 3 elements gives Capacity 10.
                if (this.nrOfElements > 0)
                {
                    //// Make a copy of that.
                    System.Array.Copy(
                        doubleArrayAdr.GetElementsRange(0, this.nrOfElements - 1),
                        this.elementData,
                        this.nrOfElements);
                }
            }
            catch (InvalidCastException ice)
            {
                throw new EvvaVex.Public.Exceptions.FailException(
                    "The type is not equal to this data attribute value", ice);
            }

            // Reached only on success; a failed cast leaves the instance uninitialized so it can
            // be retried.
            this.initialized = true;
        }

        /// <summary>
        /// Initializes this instance to its empty array values.
        /// </summary>
        /// <param name="length">The length of the array.</param>
        /// <exception cref="FailException">Thrown when this instance was already
        /// initialized.</exception>
        public virtual void Init(int length)
        {
            if (this.initialized)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Array is already initialized");
            }

            // Length is the capacity; the count starts at 0 and grows only through the indexer or
            // SetElementsRange.
            this.elementData = new double[length];
            this.nrOfElements = 0;
            this.initialized = true;
        }

        /// <summary>
        /// Gets the capacity of this array, not the number of elements.
        /// </summary>
        /// <returns>The total allocated capacity.</returns>
        /// <exception cref="FailException">Thrown when this instance was not yet
        /// initialized.</exception>
        public virtual int Capacity
        {
            get
            {
                if (!this.initialized)
                {
                    throw new EvvaVex.Public.Exceptions.FailException("Array is not yet initialized");
                }

                // Capacity is the allocated length, which may exceed NrOfElements.
                return this.elementData == null ? 0 : this.elementData.Length;
            }
        }

        /// <summary>
        /// Gets or sets the <I>indexth</I> element of this array.
        /// The value returned is the value where the index is assumed to start at '0'.
        /// </summary>
        /// <param name="index">The index of the array for which to get or set the value.</param>
        /// <returns>The double value of the array at index <CODE>index</CODE>.</returns>
        /// <exception cref="ArgumentOutOfBoundsException">Thrown when the index is bigger than
        /// the number of elements minus one.</exception>
        /// <exception cref="SoftwareFailureException">Thrown when this instance was not yet initialized.</exception>
        public virtual double this[int index]
        {
            get
            {
                // just check if setting the range would work, get throws depending on 'init'
                EvvaVex.Private.Base.DataAccess.DataObject.DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(
                    this.initialized, index, this.nrOfElements);
                // Reads are limited to indices below NrOfElements, not below Capacity.
                return this.elementData[index];
            }
            set
            {
                // no need to check 'bounds' for entire array and than also for the NrOfElements,
                // CheckSetIndex does this also. It is assumed that the 'capacity' of the array
                // is the upper bound value, so not NrOfElements - 1.
                EvvaVex.Private.Base.DataAccess.DataObject.DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(
                    this.initialized, index, this.nrOfElements, Capacity);
                // Writing past the current count extends it; e.g. with 2 elements, writing index 4
                // makes NrOfElements 5 and indices 2 and 3 stay 0.0.
                this.elementData[index] = value;
                // The count only grows here; writing inside the existing range never shrinks it.
                if (index + 1 > nrOfElements)
                {
                    nrOfElements = index + 1;
                }
            }
        }

        /// <summary>
        /// Gets the elements in this instance within a given range. A new double array is returned
        /// with the elements requested from <I>beginIndex</I> through <I>endIndex</I>.
        /// </summary>
        /// <param name="beginIndex">The first (and smallest index) of the range to retrieve.</param>
        /// <param name="endIndex">The the last (and biggest index) of the range to retrieve.</param>
        /// <returns>The elements in the range specified, never <CODE>null</CODE>.</returns>
        /// <exception cref="ArgumentOutOfBoundsException">Thrown when the index is bigger than
        /// the number of elements minus one or when the <I>endIndex</I> is greater than the
        /// <I>beginIndex</I>.</exception>
        /// <exception cref="SoftwareFailureException">Thrown when this instance was not yet initialized.</exception>
        public virtual double[] GetElementsRange(int beginIndex, int endIndex)
        {
            EvvaVex.Private.Base.DataAccess.DataObject.DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(
                this.initialized, beginIndex, endIndex, this.nrOfElements);
            // Both indices are inclusive, so the result length is endIndex - beginIndex + 1; e.g.
            // 2..4 returns 3 items.
            double[] retVal = new double[endIndex + 1 - beginIndex];
            System.Array.Copy(
                this.elementData, beginIndex, retVal, 0, endIndex + 1 - beginIndex);
            return retVal;
        }

        /// <summary>
        /// Sets all the elements in this instance within a given range. The elements within the
        /// specified range will be the set to the value as specified in the given array.
        /// Internally the NrOfElements attribute may increase if the <I>endIndex</I> plus one
        /// is greater then the number of elements currently present.
        /// The array <I>must</I> at least contain the number of elements as specified by
        /// <CODE>endIndex - beginIndex + 1</CODE>.
        /// The endIndex+1th, etc., elements from the rangeValues will be discarded.
        /// </summary>
        /// <param name="beginIndex">The first (and smallest index) of the range to retrieve.</param>
        /// <param name="endIndex">The the last (and biggest index) of the range to retrieve.</param>
        /// <param name="rangeValues">The new elements values to be set within the specified range.
        /// The number of elements in the array must be minimal the length of the requested range,
        /// unchecked. The rangeValues must not be null.</param>
        /// <exception cref="ArgumentOutOfBoundsException">Thrown when the index is bigger than
        /// the number of elements minus one or when the <I>endIndex</I> is greater than the
        /// <I>beginIndex</I>.</exception>
        /// <exception cref="SoftwareFailureException">Thrown when this instance was not yet initialized.</exception>
        public virtual void SetElementsRange(int beginIndex, int endIndex, double[] rangeValues)
        {
            // The range may extend past NrOfElements up to Capacity; the length of rangeValues is
            // not checked here, so a short array makes Array.Copy throw.
            EvvaVex.Private.Base.DataAccess.DataObject.DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(
                this.initialized, beginIndex, endIndex, this.nrOfElements, Capacity);

            // Inclusive range; extra items in rangeValues beyond count are ignored.
            int count = endIndex - beginIndex + 1;
            System.Array.Copy(rangeValues, 0, this.elementData, beginIndex, count);
            // As with the indexer, the count grows to cover the highest written index and never
            // shrinks.
            if (endIndex + 1 > this.nrOfElements)
            {
                this.nrOfElements = endIndex + 1;
            }
        }

        /// <summary>
        /// The method to get of the number of elements, must be between 0 and <I>capacity</I>.
        /// </summary>
        /// <returns>The currently number of elements in this attribute instance.</returns>
        /// <exception cref="FailException">Thrown when this instance was not yet
        /// initialized.</exception>
        public virtual int NrOfElements
        {
            get
            {
                if (!this.initialized)
                {
                    throw new EvvaVex.Public.Exceptions.FailException(
                        "Array is not yet initialized");
                }

                return this.nrOfElements;
            }
        }

        /// <summary>
        /// The size in bytes of the instance of this data-type, when in DICOM form.
        /// </summary>
        public virtual int Size
        {
            get
            {
                if (!this.initialized)
                {
                    throw new EvvaVex.Public.Exceptions.FailException(
                        "Array is not yet initialized");
                }

                // The size assumes 8 bytes per element as in FD, whatever representation is later
                // used to encode.
                return NrOfElements * 8; // each double is 8 bytes
            }
        }

        /// <summary>
        /// Copies the content of this instance into a new instance of the same type.
        /// If something goes wrong while creating the new instance null will be returned.
        /// </summary>
        /// <returns>A <I>copy</I> of this instance or <CODE>null</CODE> when something went
        /// wrong during the instantiating of the new instance.</returns>
        /// <exception cref="FailException">Thrown when this instance was not yet
        /// initialized.</exception>
        public virtual IDataAttributeValue Copy()
        {
            // An uninitialized source is refused here rather than producing a copy that would also
            // be uninitialized.
            if (!this.initialized)
            {
                throw new EvvaVex.Public.Exceptions.FailException(
                    "Array is not yet initialized");
            }

            IDataAttributeValue dstDataAttributeValue = null;
            try
            {
                // Use the metadata to determine the type of the object to create
                dstDataAttributeValue = (IDataAttributeValue)Activator.CreateInstance(GetType());
            }
            catch (Exception) // attributevalue may not have an empty constructor
            {
                // Any construction failure is reported as a null copy, not an exception.
                return null;
            }

            // Initialize the destination to this class
            dstDataAttributeValue.InitFrom(this);

            // Return this new deeply initialized DataAttributeValue to the client.
            return dstDataAttributeValue;
        }

        /// <summary>
        /// Initializes this object with a supplied array.
        /// This method is not part of DataAccess interface, but is part of this implementation.
        /// It is assumed that the caller will not use the array afterwards anymore.
        /// </summary>
        /// <param name="valueArray">The array to be initialized with</param>
        protected virtual void InitWith(double[] valueArray)
        {
            // The caller's array is adopted without copying, so it becomes the backing store and
            // its length becomes both the count and the capacity.
            elementData = valueArray;
            nrOfElements = valueArray.Length; // elementData is not null, see decode
            // Decode paths call this on a fresh instance; on an already initialized one the setter
            // is a no-op and the data is simply replaced.
            this.initialized = true;
        }

        /// <summary>
        /// Converts this object to a string.
        /// </summary>
        /// <returns>A string containing the Attribute value</returns>
        public override string ToString()
        {
            return EvvaVex.Private.Base.Utilities.DataAccess.DAIToString.
                ComposeDoubleArrayAttributeValueToString((IDoubleArray)this);
        }

        /// <summary>
        /// Decodes a DICOM value to the contents of this object.
        /// </summary>
        /// <param name="dicomValue">The dicomValue to decode into this attribute value instance.</param>
        /// <param name="dataDictionary">The optional Data Dictionary 
        /// passed from the AttributeValueIO - 
        /// to resolve e.g. an enum number to a string. It is allowed to be <CODE>null</CODE>.</param>
        /// <param name="offsetInStream">The offset in the stream.</param>
        /// <param name="transferSyntax">The transfer syntax used to decode.</param>
        /// <param name="actualDICOMRepresention">The actual representation used for this dicom Value.</param>
        public virtual void Decode(byte[] dicomValue,
                Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dataDictionary,
                int offsetInStream,
                Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMTransferSyntax transferSyntax,
                int actualDICOMRepresention)
        {
            if (dicomValue == null)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Nothing to Decode from.");
            }

            // Decoding accepts more representations than Encode, which writes only DS, IS and FD;
            // a value read as FL, SL or UL must be re-encoded as one of those.
            switch (actualDICOMRepresention)
            {
                // DS
                case DicomVrDS:
                case DicomVrIS:
                    // DS and IS share one text parser, so an IS string decodes to a double the
                    // same way as a DS one.
                    DecodeDSIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                    break;

                // FD
                case DicomVrFD:
                    DecodeFD(dicomValue, transferSyntax.UseBigEndian);
                    break;

                // FL
                case DicomVrFL:
                    DecodeFL(dicomValue, transferSyntax.UseBigEndian);
                    break;

                // SL
                case DicomVrSL:
                    DecodeSL(dicomValue, transferSyntax.UseBigEndian);
                    break;

                // UL
                case DicomVrUL:
                    DecodeUL(dicomValue, transferSyntax.UseBigEndian);
                    break;

                default:
                    throw new EvvaVex.Public.Exceptions.FailException(
                        "Unsupported DICOM-VR/DORLELIO-VR combination");
            }
        }

        /// <summary>
        /// Encodes the contents of this attribute value into a DICOM value.
        /// </summary>
        /// <param name="dataDictionary">The optional Data Dictionary 
        /// passed from the AttributeValueIO - 
        /// may be needed to resolve e.g. an string to a enum number. 
        /// It is allowed to be <CODE>null</CODE>.</param>
        /// <param name="offsetInStream">The offset in the stream.</param>
        /// <param name="transferSyntax">The transfer syntax used to encode.</param>
        /// <param name="dicomRepresentation">The representation to use.</param>
        /// <returns>A byte array or the result of the encode.</returns>
        public virtual byte[] Encode(
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dataDictionary,
            int offsetInStream,
            Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMTransferSyntax transferSyntax,
            int dicomRepresentation)
        {
            // The sentinel fails this check, but an instance initialized from null passes and then
            // reaches the null checks inside the encoders.
            if (!this.initialized)
            {
                throw new EvvaVex.Public.Exceptions.FailException(
                    "This object is not yet initialized.");
            }

            byte[] retVal = null;
            switch (dicomRepresentation)
            {
                // DS
                case DicomVrDS:
                    // The flag selects the per-element conformance rule: false applies the
                    // 16-character DS limit, true the 12-digit IS check.
                    retVal = EncodeDSIS(false, transferSyntax.DICOMUnicodeCodec);
                    break;

                case DicomVrIS:
                    retVal = EncodeDSIS(true, transferSyntax.DICOMUnicodeCodec);
                    break;

                // FD
                case DicomVrFD:
                    retVal = EncodeFD(transferSyntax.UseBigEndian);
                    break;

                default:
                    throw new EvvaVex.Public.Exceptions.FailException(
                        "Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            return retVal;
        }

        #region private methods

        /// <summary>
        /// Helper method to Decode a dicom string value to a array of double values.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the array from</param>
        /// <param name="codec">The DICOM codec used to decode the DICOM Char String 
        /// to an array of strings</param>
        /// <exception cref="UnsupportedDataTypeException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeDSIS(byte[] dicomValue,
            Zentevik.EvvaVex.Private.Interfaces.Dicom.IDICOMUnicodeCodec codec)
        {
            // actual conversion code
            string[] arrayOfStrings = codec.DicomBytesToStringArray(
                dicomValue, 0, true, 32, false, false);
            int nrOfElements = arrayOfStrings.Length;

            double[] data = new double[nrOfElements];
            for (int index = 0; index < nrOfElements; index++)
            {
                string val = arrayOfStrings[index];
                EvvaVex.Private.Base.DataAccess.Streamer.SimpleStringParser dsis =
                    new EvvaVex.Private.Base.DataAccess.Streamer.SimpleStringParser(val);
                // A string that cannot be parsed stops decoding before InitWith, leaving the
                // previous state unchanged.
                data[index] = dsis.GetDouble();
            }

            InitWith(data);
        }

        /// <summary>
        /// Helper method to decode a DICOM long value into a array of double values.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the array from</param>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        /// <exception cref="UnsupportedDataTypeException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeSL(byte[] dicomValue, bool useBigEndian)
        {
            // Four bytes per element; trailing bytes beyond a multiple of 4 are ignored, e.g. 10
            // bytes give 2 elements.
            int nrOfElements = (dicomValue.Length / 4);
            double[] data = new double[nrOfElements];

            for (int index = 0; index < nrOfElements; index++)
            {
                data[index] = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeSL(
                    dicomValue, index * 4, useBigEndian);
            }

            InitWith(data);
        }

        /// <summary>
        /// Helper method to decode a DICOM long value into a array of double values.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the array from</param>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        /// <exception cref="UnsupportedDataTypeException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeUL(byte[] dicomValue, bool useBigEndian)
        {
            // Same 4-byte stride as SL; a partial trailing element is dropped.
            int nrOfElements = (dicomValue.Length / 4);
            double[] data = new double[nrOfElements];

            for (int index = 0; index < nrOfElements; index++)
            {
                data[index] = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeUL(
                    dicomValue, index * 4, useBigEndian);
            }

            InitWith(data);
        }

        /// <summary>
        /// Helper method to decode a DICOM float value into a array of double values.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the array from</param>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        /// <exception cref="UnsupportedDataTypeException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeFL(byte[] dicomValue, bool useBigEndian)
        {
            // Four bytes per single-precision element; a partial trailing element is dropped.
            int nrOfElements = (dicomValue.Length / 4);
            double[] data = new double[nrOfElements];

            for (int index = 0; index < nrOfElements; index++)
            {
                data[index] = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeFL(
                    dicomValue, index * 4, useBigEndian);
            }

            InitWith(data);
        }

        /// <summary>
        /// Helper method to decode a DICOM double value into a array of double values.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the array from</param>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        /// <exception cref="UnsupportedDataTypeException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeFD(byte[] dicomValue, bool useBigEndian)
        {
            // Eight bytes per element; e.g. a 20-byte value gives 2 elements and the last 4 bytes
            // are ignored.
            int nrOfElements = (dicomValue.Length / 8);
            double[] data = new double[nrOfElements];

            for (int index = 0; index < nrOfElements; index++)
            {
                data[index] = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeFD(
                    dicomValue, index * 8, useBigEndian);
            }

            InitWith(data);
        }

        /// <summary>
        /// Encodes the value to String (based on the code page of the codec).
        /// </summary>
        /// <param name="isInt">Indicates whether to check on IS the other check is DS</param>
        /// <param name="codec">The DICOM codec used to encode the StringValue to a byte array</param>
        /// <returns>The encoded string values as a byte array.</returns>
        private byte[] EncodeDSIS(bool isInt,
            EvvaVex.Private.Interfaces.Dicom.IDICOMUnicodeCodec codec)
        {
            if (elementData == null)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Nothing to Encode.");
            }

            // Only NrOfElements items are written, not the full capacity.
            int nrOfElements = NrOfElements;
            string[] arrayOfStrings = new string[nrOfElements];
            string dummyString;
            for (int index = 0; index < nrOfElements; index++)
            {
                // The round-trip "R" string is computed for every element, but on the IS path it
                // is overwritten by ConformToDicomIS.
                dummyString = this.elementData[index].ToString(
                    "R", System.Globalization.CultureInfo.InvariantCulture);
                if (isInt)
                {
                    dummyString = ConformToDicomIS(elementData[index]);
                }
                else
                {
                    dummyString = ConformToDicomDS(dummyString);
                }

                arrayOfStrings[index] = dummyString;
            }

            // The element count is passed explicitly, matching the length of the string array.
            byte[] retVal = codec.StringArrayToDicomBytes(
                arrayOfStrings, nrOfElements, 32, false, false);

            return retVal;
        }

        /// <summary>
        /// Encodes the value to a byte stream.
        /// </summary>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        /// <returns>A byte array</returns>
        private byte[] EncodeFD(bool useBigEndian)
        {
            if (elementData == null)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Nothing to Encode.");
            }

            // To Encode a byte array of 8
            int nrOfElements = NrOfElements;
            // Output length is exactly 8 bytes per element in the count, with no padding.
            byte[] encoded = new byte[nrOfElements * 8];
            int index = 0;

            for (int elm = 0; elm < nrOfElements; elm++)
            {
                long longValue = 0;

                if (double.IsNaN(this.elementData[elm]))
                {
                    // Every NaN is written with this one fixed bit pattern, so NaN payloads from
                    // the source are not preserved.
                    longValue = unchecked((long)0x7FF8000000000000);
                }
                else
                {
                    longValue = Zentevik.EvvaVex.Private.Connectivity.Utilities.BitsConverter.DoubleToLongBits(
                        this.elementData[elm]);
                }

                // Little endian writes the least significant byte first; big endian reverses the
                // same eight bytes.
                if (!useBigEndian)
                {
                    encoded[index++] = (byte)(longValue & 0xFF);
                    encoded[index++] = (byte)((longValue & 0xFF00) >> 8);
                    encoded[index++] = (byte)((longValue & 0xFF0000) >> 16);
                    encoded[index++] = (byte)((longValue & 0xFF000000) >> 24);
                    encoded[index++] = (byte)((longValue & 0xFF00000000) >> 32);
                    encoded[index++] = (byte)((longValue & 0xFF0000000000) >> 40);
                    encoded[index++] = (byte)((longValue & 0xFF000000000000) >> 48);
                    // The top byte mask needs unchecked because the constant does not fit a signed
                    // long; the arithmetic shift leaves sign bits above bit 7, which the byte cast
                    // discards.
                    encoded[index++] = (byte)((longValue & unchecked((long)0xFF00000000000000)) >> 56);
                }
                else
                {
                    encoded[index++] = (byte)((longValue & unchecked((long)0xFF00000000000000)) >> 56);
                    encoded[index++] = (byte)((longValue & 0xFF000000000000) >> 48);
                    encoded[index++] = (byte)((longValue & 0xFF0000000000) >> 40);
                    encoded[index++] = (byte)((longValue & 0xFF00000000) >> 32);
                    encoded[index++] = (byte)((longValue & 0xFF000000) >> 24);
                    encoded[index++] = (byte)((longValue & 0xFF0000) >> 16);
                    encoded[index++] = (byte)((longValue & 0xFF00) >> 8);
                    encoded[index++] = (byte)(longValue & 0xFF);
                }
            }

            return encoded;
        }

        /// <summary>
        /// Converts string to a Dicom DS
        /// </summary>
        /// <param name="stringValue">The string value</param>
        /// <returns>A string in the form Dicom DS</returns>
        private string ConformToDicomDS(string stringValue)
        {
            // remove + sign
            stringValue = stringValue.Replace(@"+", "");

            // this is dictacted by Dicom.
            // issue arises because the MR receiver uses DS to convert
            // to string, the strings between 20 and 17 goes through
            // some conversion ie., 4.20 ==> 4.2, 0.92 ==> 0.92
            // 16 the above case no issue and also the marshalling to string sends
            // data in terms of 17 chars. In .NET side the PerfMon uses
            // 'R' this causes real doubles to come up as 20.0 or 4.2
            // MR being strict on the limit max allowed is 16

            // Trim the string to fit 16
            int valLength = stringValue.Length;
            // The distance from the point to the 'E', i.e. the number of characters taken up by
            // the point and the fraction digits.
            int movePoint = 0;
            int moveCount = 0;

            // Strings of 16 characters or fewer pass through unchanged.
            if (valLength > 16)
            {
                int decimalPos = stringValue.IndexOf('.');
                int expPos = stringValue.IndexOf('E');

                // always value will be 5.4031e001
                // so the decimal should always be followed by exponent
                if (decimalPos != -1)
                {
                    if (expPos != -1)
                    {
                        // Trimming in exponent form keeps the mantissa head and the exponent and
                        // drops fraction digits; e.g. a 20-character string with point at 1 and
                        // 'E' at 17 keeps 16 - (20 - 16) = 12 characters up to the point, then
                        // appends "E..." for a 16-character result.
                        movePoint = expPos - decimalPos;

                        // If the string is still 16 or more characters even without its fraction,
                        // it cannot be trimmed and is rejected.
                        if ((valLength - movePoint) < 16)
                        {
                            moveCount = 16 - (valLength - movePoint);
                            StringBuilder newString = new StringBuilder(20);

                            // like substring but end point to end point, here the end point is to be moved
                            newString.Append(stringValue.Substring(0, decimalPos + moveCount));

                            //// valLength - expPos gives the starting point, but we need from expPos
                            newString.Append(stringValue.Substring(expPos, valLength - expPos));

                            stringValue = newString.ToString();
                        }
                        else
                        {
                            EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(
                                LogEvent.unknown, "Length of Value greater than 16 bytes.");
                            throw new EvvaVex.Public.Exceptions.FailException(
                                "Length of Value greater than 16 bytes");
                        }
                    }
                    else
                    {
                        // Without an exponent the string is cut to its first 16 characters; this
                        // truncates digits rather than rounding.
                        stringValue = stringValue.Substring(0, 16);
                    }
                }
                else
                {
                    // Long strings without a decimal point, such as large integers, are rejected;
                    // note that "R" may format some large values with an exponent but no point.
                    EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown,
                        "Length of Value greater than 16 bytes.");
                    throw new EvvaVex.Public.Exceptions.FailException(
                        "Length of Value greater than 16 bytes");
                }
            }

            return stringValue;
        }

        /// <summary>
        /// Converts a value to a Dicom IS
        /// </summary>
        /// <param name="valueDouble">The value</param>
        /// <returns>A string in the form Dicom IS</returns>
        private string ConformToDicomIS(double valueDouble)
        {
            // Parsing the current-culture string as a long throws for any value with a fractional
            // part, NaN or infinity, so only whole numbers reach the length check.
            long valueLong = long.Parse(valueDouble.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
            int intLength = valueLong.ToString().Length;

            // as per DICOM it should be smaller or equal to 12 bytes
            if (intLength <= 12)
            {
                // The returned text is the invariant-culture form of the double, not the parsed
                // long.
                return Convert.ToString(valueDouble, CultureInfo.InvariantCulture);
            }
            else
            {
                EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown,
                    "Length of Value greater than 12 bytes.");
                throw new EvvaVex.Public.Exceptions.FailException(
                    "Length of Value greater than 12 bytes");
            }
        }

        #endregion private methods
    }
}
