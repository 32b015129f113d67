using System;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Streamer;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;

using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using DORLELIO = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// This class represents a 'set of float32' value of a data attribute value.
    /// All internal values are stored as float32 number and
    /// the datatype is the same as the data element if not specified(in either the protocol or the data change package).
    /// </summary>
    [Serializable]
    public class DICOMSingleArrayAttributeValue
        : MarshalByRefObject,
          ISingleArray,
          IDICOMDataAttributeValue
    {
    #region private and protected fields and properties ------
        /// <summary>
        /// The initial zeroLength array, used as a sentinal value in cases
        /// where DataAttributeValue is initialised
        /// </summary>
        static float[] dummyElementData = new float[]{};

        /// <summary>
        /// The number of elements currently stored in this array
        /// </summary>
        protected int nrOfElements;

        /// <summary>
        /// Is this value yet initialized.
        /// </summary>
        protected bool initialized
        {
            // Initialization is tracked by reference identity with the shared empty sentinel, not
            // by length, so an array that was initialized with zero capacity still counts as
            // initialized.
            get   { return !(this.elementData == dummyElementData); }
            set
            {
                // Setting true replaces the sentinel with null, so a value initialized with
                // nothing becomes initialized yet holds no storage; Capacity then reports 0.
                if (value == true)
                {
                    if (this.elementData == dummyElementData)
                    {
                        this.elementData = null;
                    }
                }
                else
                {
                    // The state only moves one way; once the sentinel is gone there is no path
                    // back to the uninitialized state.
                    throw new FailException("cannot 'UnInitialize'");
                }
            }
        }

        /// <summary>
        /// The array with storage space.
        /// </summary>
        protected float[] elementData = dummyElementData;
        #endregion

    #region constructors and destructor ----------------------
        /// <summary>
        /// Basic constructor
        /// </summary>
        public DICOMSingleArrayAttributeValue()
        {
            this.nrOfElements = 0;
        }
    #endregion

    #region public methods -----------------------------------

        /// <summary>
        /// Compares the this object with the supplied float equivelant
        /// </summary>
        /// <param name="compareValue">float to compare with this object</param>
        /// <returns>CompareResult containing the result of the float,
        ///          'Equal' if the float is the same as this object,
        ///          'Greater' if this object is greater than the compareValue,
        ///          'Smaller' if this object is smaller than the compareValue.</returns>
        /// <exception cref="FailException">If the parameter values of the functions are invalid such as NULL.</exception>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            // A null comparand ranks as Greater unless this value's storage is itself null, which
            // happens after InitFrom(null); only then are the two Equal.
            if(compareValue == null)
            {
                // no values left or this object was already null
                if(this.elementData != null)
                {
                    return DORLELIO.CompareResult.Greater;
                }
                return DORLELIO.CompareResult.Equal;
            }

            try
            {
                // The cast failure is turned into a FailException below, so comparing against a
                // value of another kind fails instead of returning a result.
                ISingleArray value = (ISingleArray) compareValue;

                int nsize2 = compareValue.NrOfElements;
                // For an empty comparand the zero-length array is what gets compared;
                // GetElementsRange is skipped because a range of 0 to -1 would fail its index
                // check.
                float[] value2 = new float[nsize2];
                if(nsize2 > 0)
                {
                    value2 = value.GetElementsRange(0,nsize2-1);
                }

                // Only the first nrOfElements slots are compared, so unused capacity left over
                // from Init(length) does not affect the result.
                float[] value1 = this.elementData;
                if (value1 != null && value1.Length != this.nrOfElements)
                {
                    value1 = new float[this.nrOfElements];
                    Array.Copy(this.elementData, value1, this.nrOfElements);
                }
                return CompareUtil.Compare(value1, value2);
            }
            catch(System.InvalidCastException castException)
            {
                throw new FailException("Unequal compare types", castException);
            }
        }

        /// <summary>
        /// Initialize this value with another value.
        /// </summary>
        /// <param name="dataAttributeValue">The element that sets the initial value of this element.</param>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            // InitFrom, Init and the decoders that go through InitWith are one-shot; a second
            // initialization attempt throws.
            if (this.initialized)
            {
                throw new FailException("Array is already initialized");
            }

            if (dataAttributeValue == null)
            {
                // A null source leaves an initialized value with null storage, not an empty array.
                this.initialized = true;
                return;
            }

            try
            {
                ISingleArray dataValue = (ISingleArray) dataAttributeValue;
                int nCapacity = dataValue.Capacity;

                // The source's elements are copied into this capacity-sized array, so capacity is
                // kept, e.g. source capacity 10 with 3 elements gives a copy of capacity 10.
                this.elementData = new float[nCapacity];

                this.nrOfElements = dataAttributeValue.NrOfElements;
                if(this.nrOfElements > 0)
                {
                    Array.Copy(dataValue.GetElementsRange(0, this.nrOfElements-1), this.elementData, this.nrOfElements);
                }
            }
            catch (InvalidCastException castException)
            {
                throw new FailException("The type is not equal to this data attribute value", castException);
            }

            this.initialized = true;
        }

        /// <summary>
        /// Initialize the array with a certain length.
        /// </summary>
        /// <param name="length">the length of the internal array.</param>
        public virtual void Init(int length)
        {
            if (this.initialized)
            {
                throw new FailException("Array is already initialized");
            }

            // Only the capacity is initialized, the number of elements
            // is not
            this.elementData = new float[length];
            // Elements must then be added from index 0 upward through the indexer or
            // SetElementsRange; the count grows only by those writes.
            this.nrOfElements = 0;

            this.initialized = true;
        }

        /// <summary>
        /// Property to get the Capacity of this value.
        /// </summary>
        public virtual int Capacity
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }

                // A value initialized from null has no array and reports 0.
                return this.elementData == null ? 0 : this.elementData.Length;
            }
        }

        /// <summary>
        /// The single value of the array element. NOTE THAT YOU CANNOT SET A VALUE AT INDEX N IF VALUE N-1 IS NOT SET YET !!
        /// </summary>
        /// <param name="index">index of the element required.</param>
        /// <returns>
        /// The element.
        /// </returns>
        /// <exception cref="DorlelioIndexOutOfRangeException">If the index is out of bounds.</exception>
        /// <exception cref="DorlelioNullPointerException">If the value to be set is null.</exception>
        /// <exception cref="DorlelioFailException"> When the data attribute value is not initialized or the <paramref name="beginIndex"/>/<paramref name="endIndex"/> values are invalid.</exception>
        /// <exception cref="DorlelioIllegalArgumentException">If the implementation does not support the float number of attributes.</exception>
        public virtual float this[int index]
        {
            get
            {
                DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(this.initialized,  index,  this.nrOfElements);

                return this.elementData[index];
            }

            set
            {
                // The check receives both count and capacity, so a write may land inside the
                // current count or extend it, but stays within capacity.
                DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(this.initialized, index, this.nrOfElements, this.Capacity);

                this.elementData[index] = value;
                // Writing at index == nrOfElements extends the count by one; overwriting an
                // earlier index leaves it unchanged.
                if((index+1) > this.nrOfElements)
                {
                    this.nrOfElements = index+1;
                }
            }
        }

        /// <summary>
        /// returns a range of values of the array.
        /// </summary>
        /// <param name="beginIndex">begin index, including</param>
        /// <param name="endIndex">end index, including</param>
        /// <returns>
        /// array with the values(beginIndex to endIndex, including at both ends
        /// </returns>
        /// <exception cref="DorlelioNullPointerException">If the value to be set is null.</exception>
        /// <exception cref="DorlelioFailException"> if the data attribute value is not initialized or the <paramref name="beginIndex"/>/<paramref name="endIndex"/> value is invalid.</exception>
        /// <exception cref="DorlelioIndexOutOfRangeException">if the beginIndex or endIndex is out of bounds. (e.g. endIndex 11 is out of bounds for a 10 elements length array </exception>
        public virtual float[] GetElementsRange(int beginIndex, int endIndex)
        {
            // Both bounds are inclusive and must lie within the current element count, not the
            // capacity.
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements);

            // copy the data in the array into a new smaller array and return it
            float[] rangeArray = new float[endIndex+1-beginIndex];

            Array.Copy(this.elementData, beginIndex, rangeArray, 0, endIndex+1-beginIndex); // finally, includes the endIndex element

            return rangeArray;
        }

        /// <summary>
        /// sets a range of values within the array.
        /// </summary>
        /// <param name="beginIndex">begin index, including</param>
        /// <param name="endIndex">end index, including</param>
        /// <param name="rangeValues">array with the values(beginIndex to endIndex, including at both ends.</param>
        /// <exception cref="DorlelioIndexOutOfRangeException">If the index is out of bounds. (e.g. setting 10 elements in a 10 elements array at beginIndex 3 )</exception>
        /// <exception cref="DorlelioNullPointerException">If the value to be set is null.</exception>
        /// <exception cref="DorlelioFailException"> if the data attribute value is not initialized or the <paramref name="beginIndex"/>/<paramref name="endIndex"/> values are invalid.</exception>
        public virtual void SetElementsRange(int beginIndex, int endIndex, float[] rangeValues)
        {
            // Unlike reading, a range write may reach past the current count up to the capacity.
            DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements, this.Capacity);

            // copy the values into the array
            int nLength = endIndex - beginIndex + 1;
            // rangeValues must hold at least endIndex - beginIndex + 1 entries; only that many are
            // copied from its start.
            Array.Copy(rangeValues, 0, this.elementData, beginIndex, nLength);

            // and increase the end index when neccessary
            if(endIndex+1 > this.nrOfElements)
            {
                this.nrOfElements = endIndex+1;
            }
        }

        /// <summary>
        /// The number of elements in this attribute value.
        /// </summary>
        public virtual int NrOfElements
        {
            get
            {
                if(!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }

                return this.nrOfElements;
            }
        }

        /// <summary>
        /// The size of this attribute value in bytes.
        /// </summary>
        public virtual int Size
        {
            get
            {
                if (!this.initialized)
                {
                    throw new FailException("Array is not yet initialized");
                }

                // Four bytes per float32 element; unused capacity is not counted, e.g. 3 elements
                // of capacity 10 gives 12.
                return this.NrOfElements * 4;
            }
        }

        /// <summary>
        /// Create a copy of this attribute value.
        /// The copy is always another instance of the same type.
        /// </summary>
        /// <returns>the copied attribute value.</returns>
        public virtual IDataAttributeValue Copy()
        {
            if(!this.initialized)
            {
                throw new FailException("Array is not yet initialized");
            }

            IDataAttributeValue newInstance = null;

            try
            {
                // Any failure to create the instance, such as a subclass without a public
                // parameterless constructor, makes Copy return null rather than throw.
                newInstance = (IDataAttributeValue) Activator.CreateInstance(this.GetType());
            }
            catch (System.Exception)
            {
                return null;
            }

            // The copy goes through InitFrom, so it has only nrOfElements slots, not this value's
            // capacity.
            newInstance.InitFrom(this);

            return newInstance;
        }

        /// <summary>
        /// Equivalent for Init, but acts on 2 levels higher (DICOM...ValueSeries).
        /// This provides an improvement in speed.
        /// </summary>
        protected virtual void InitWith(float[] valueArray)
        {
            // The supplied array is kept as is without copying, so the caller must not change it
            // afterwards; any prior state is replaced without the already-initialized check.
            this.elementData = valueArray;
            this.nrOfElements = valueArray.Length;
            // The sentinel is gone at this point, so this setter call has no further effect.
            initialized = true;
        }

        /// <summary>
        /// A simple own implementation of toString.
        /// </summary>
        /// <returns>a string representation of the object</returns>
        public override string ToString()
        {
            return DAIToString.ComposeSingleArrayAttributeValueToString(this);
        }

        /// <summary>
        /// Decode bytearray according to this representation.
        /// </summary>
        /// <param name="dicomValue">the bytearray supplying the byte values of this DA.</param>
        /// <param name="dataDictionary">the datadictionary to decode from (needed for sequences).</param>
        /// <param name="offsetInStream">What is the offset of the decoding start index in the stream (needed for run-time evaluations from the datadictionary).</param>
        /// <param name="transferSyntax">the dicom transfer syntax to use for decoding of the dicom stream</param>
        /// <param name="actualDicomRepresentation">the dicom representation to use for decoding of the dicom stream. This is the actual dicom representation </param>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
             // Decode does not check whether the value is already initialized; every branch ends
             // in InitWith, which overwrites existing contents.
             if (dicomValue == null)
            {
                throw new FailException("Nothing to Decode from.");
            }

            try
            {
                switch(actualDicomRepresentation)
                {
                    case (int) DICOMRepresentationType.FL:
                    case (int) DICOMRepresentationType.OF:
                        // FL and OF share the same 4-byte float layout, so they decode the same
                        // way.
                        this.DecodeFL(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int) DICOMRepresentationType.SL:
                        this.DecodeSL(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int) DICOMRepresentationType.UL:
                        this.DecodeUL(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int) DICOMRepresentationType.FD:
                        this.DecodeFD(dicomValue, transferSyntax.UseBigEndian);
                        break;
                    case (int) DICOMRepresentationType.DS:
                    case (int) DICOMRepresentationType.IS:
                        // DS and IS are text; the byte order of the transfer syntax does not
                        // apply, only its character codec.
                        this.DecodeDSIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                        break;
                    default:
                        throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            }
            catch (OverflowException overflowException)
            {
                throw new FailException("Possible loss of information while decoding, Caught exception: " + overflowException.GetType().FullName, overflowException);
            }
        }

        /// <summary>
        /// Decode dicom sl value.
        /// </summary>
        private void DecodeSL(byte[] dicomValue, bool useBigEndian)
        {
            // Integer division drops any trailing partial value, e.g. 10 bytes give 2 elements and
            // the last 2 bytes are ignored.
            int iCount = dicomValue.Length / 4;

            float[] valueArray = new float[iCount];

            for(int i = 0; i < iCount; i++)
            {
                // Signed 32-bit integers are stored as float32, which keeps only 24 bits of
                // mantissa, so values beyond 16777216 in magnitude may be rounded.
                valueArray[i] = DICOMDecodeUtils.DecodeSL(dicomValue, i*4, useBigEndian);
            }

            InitWith(valueArray);
        }

        /// <summary>
        /// Decode dicom ds or is value.
        /// </summary>
        private void DecodeDSIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
        {
             if (dicomValue == null)
            {
                throw new FailException("Nothing to Decode from.");
            }

             // The call returns the backslash-separated values of the text as separate strings;
             // its other arguments control trimming and the 0x20 pad byte.
             string[] stringArray = codec.DicomBytesToStringArray(dicomValue, 0, true, 0x20, false, false);
             float[] valueArray = new float[stringArray.Length];

             for(int i = 0; i < stringArray.Length; i++)
             {
                 SimpleStringParser parser = new SimpleStringParser(stringArray[i]);
                 try
                 {
                    // Parsing goes through double and then narrows to float32, so precision beyond
                    // float32 is lost.
                    valueArray[i] = (float)parser.GetDouble();
                 }
                 catch(Exception e)
                 {
                     // Any parse failure aborts the whole decode before InitWith, so the value
                     // stays in its previous state.
                     throw new FailException(e.GetType().FullName, e);
                 }
             }

            InitWith(valueArray);
        }

        /// <summary>
        /// Decode dicom ul value.
        /// </summary>
        private void DecodeUL(byte[] dicomValue, bool useBigEndian)
        {
            int iCount = dicomValue.Length / 4;

            float[] valueArray = new float[iCount];

            for(int i = 0; i < iCount; i++)
            {
                // As with SL, unsigned 32-bit values above 16777216 may be rounded when stored as
                // float32.
                valueArray[i] = DICOMDecodeUtils.DecodeUL(dicomValue, i*4, useBigEndian);
            }

            InitWith(valueArray);
        }

        /// <summary>
        /// Decode dicom FL value.
        /// </summary>
        private void DecodeFL(byte[] dicomValue, bool useBigEndian)
        {
            int iCount = dicomValue.Length / 4;

            float[] valueArray = new float[iCount];

            for(int i = 0; i < iCount; i++)
            {
                valueArray[i] = DICOMDecodeUtils.DecodeFL(dicomValue, i*4, useBigEndian);
            }

            InitWith(valueArray);
        }

        /// <summary>
        /// Decode dicom FD value.
        /// </summary>
        private void DecodeFD(byte[] dicomValue, bool useBigEndian)
        {
            // FD elements are 8 bytes each, e.g. 24 bytes give 3 elements.
            int iCount = dicomValue.Length / 8;

            float[] valueArray = new float[iCount];

            for(int i = 0; i < iCount; i++)
            {
                // The double is narrowed to float32; values outside the float range become
                // infinity instead of raising an overflow.
                valueArray[i] =  (float) DICOMDecodeUtils.DecodeFD(dicomValue, checked(i*8), useBigEndian);
            }

            InitWith(valueArray);
        }

        /// <summary>
        /// Current instance is being encoded in to dicom bytearray of given representation.
        /// </summary>
        /// <param name="dataDictionary">the datadictionary to encode from (needed for sequences).</param>
        /// <param name="offsetInStream">What is the offset of the encoding start index in the stream (needed for run-time evaluations from the datadictionary).</param>
        /// <param name="transferSyntax">the dicom transfer syntax to use for encoding of the dicom stream</param>
        /// <param name="dicomRepresentation">the dicom representation to use for encoding of the dicom stream</param>
        /// <returns>an bytearray supplying dicom formatted encoded value of this DA</returns>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            int elementLength;
            // byte[] to compose while encoding
            byte[] encodedBytes;

            if (!this.initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }

            switch(dicomRepresentation)
            {
                case (int) DICOMRepresentationType.FL:
                case (int) DICOMRepresentationType.OF:

                    if (this.elementData == null)
                    {
                        throw new FailException("Nothing to Encode.");
                    }

                    // Only the counted elements are written, so output length is 4 × NrOfElements
                    // no matter the capacity.
                    elementLength = this.NrOfElements;

                    encodedBytes = new byte[elementLength * 4];

                    // encoding loop
                    int index = 0;
                    for(int val = 0; val < elementLength; val++)
                    {
                        int longValue = 0;
                        if (System.Single.IsNaN(this.elementData[val]))
                        {
                            // Every NaN is written as the single quiet NaN bit pattern, so NaN
                            // payloads are not preserved through encoding.
                            longValue = 0x7FC00000;
                        }
                        else
                        {
                            longValue = BitsConverter.FloatToIntBits(this.elementData[val]);
                        }

                        // Little endian writes the least significant byte first, big endian the
                        // most significant; e.g. 1.0f (0x3F800000) becomes 00 00 80 3F or 3F 80 00
                        // 00.
                        if (transferSyntax.UseBigEndian == false)
                        {
                            encodedBytes[index++] = (byte)((longValue & 0x000000FF));
                            encodedBytes[index++] = (byte)((longValue & 0x0000FF00) >> 8);
                            encodedBytes[index++] = (byte)((longValue & 0x00FF0000) >> 16);
                            encodedBytes[index++] = (byte)((longValue & 0xFF000000) >> 24);
                        }
                        else
                        {
                            encodedBytes[index++] = (byte)((longValue & 0xFF000000) >> 24);
                            encodedBytes[index++] = (byte)((longValue & 0x00FF0000) >> 16);
                            encodedBytes[index++] = (byte)((longValue & 0x0000FF00) >> 8);
                            encodedBytes[index++] = (byte)((longValue & 0x000000FF));
                        }
                    }

                    break;

                default:
                    // Only FL and OF can be encoded, even though Decode also accepts SL, UL, FD,
                    // DS and IS; a value decoded from those must be encoded with a different
                    // representation.
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            return encodedBytes;
        }

        #endregion

    #region internal methods ---------------------------------

        /// <summary>
        /// Explicit implementation of the Element accessor in ISingleArray which avoids requiring boxing/unboxing of the array floats
        /// </summary>
        /// <param name="index">index of the element required.</param>
        /// <returns>
        /// The element.
        /// </returns>
        /// <exception cref="DorlelioIndexOutOfRangeException">If the index is out of bounds.</exception>
        /// <exception cref="DorlelioNullPointerException">If the value to be set is null.</exception>
        /// <exception cref="DorlelioFailException"> When the data attribute value is not initialized or the <paramref name="beginIndex"/>/<paramref name="endIndex"/> values are invalid.</exception>
        /// <exception cref="DorlelioIllegalArgumentException">If the implementation does not support the float number of attributes.</exception>
        float ISingleArray.this[int index]
        {
            get
            {
                // This forwards to the public indexer so the interface view shares its range
                // checks and count updates.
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
