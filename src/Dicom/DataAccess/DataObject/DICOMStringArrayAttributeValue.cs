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

using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using DORLELIO = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// This class represents a 'set of string' value of a data attribute value.
    /// All internal values are stored as string number and
    /// the datatype is the same as the data element if not specified(in either the protocol or the data change package).
    /// </summary>
    [Serializable]
    public class DICOMStringArrayAttributeValue
        : MarshalByRefObject,
          IStringArray,
          IString,
          IDICOMDataAttributeValue
    {
        #region private and protected fields and properties ------

        /// <summary>
        /// The initial zeroLength array, used as a sentinal value in cases
        /// where DataAttributeValue is initialised
        /// </summary>
        static string[] dummyElementData = new string[]{};

        /// <summary>
        /// The number of elements currently stored in this array
        /// </summary>
        protected int nrOfElements;

        /// <summary>
        /// Is this value yet initialized.
        /// </summary>
        protected bool initialized
        {
            // Initialization is tracked by reference identity with the shared empty sentinel, so
            // an array initialized with zero capacity still counts as initialized.
            get   { return !(this.elementData == dummyElementData); }
            set
            {
                // Setting true turns the sentinel into null, so a value initialized from null is
                // initialized but has no storage.
                if (value == true)
                {
                    if (this.elementData == dummyElementData)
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
        /// The array with storage space.
        /// </summary>
        protected string [] elementData = dummyElementData;

        #endregion

        #region constructors and destructor ----------------------
        /// <summary>
        /// Basic constructor
        /// </summary>
        public DICOMStringArrayAttributeValue()
        {
            this.nrOfElements = 0;
        }
        #endregion

        #region public methods -----------------------------------

        /// <summary>
        /// Compares the this object with the supplied string equivelant
        /// </summary>
        /// <param name="compareValue">string to compare with this object</param>
        /// <returns>CompareResult containing the result of the string,
        ///          'Equal' if the string is the same as this object,
        ///          'Greater' if this object is greater than the compareValue,
        ///          'Smaller' if this object is smaller than the compareValue.</returns>
        /// <exception cref="FailException">If the parameter values of the functions are invalid such as NULL.</exception>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            // A null comparand ranks as Greater unless this storage is null itself, which happens
            // after InitFrom(null); only then are they Equal.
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
                IStringArray value = (IStringArray) compareValue;

                int nsize2 = compareValue.NrOfElements;
                // For an empty comparand the zero-length array is compared; GetElementsRange is
                // skipped because a range of 0 to -1 would fail.
                var value2 = new string[nsize2];
                if(nsize2 > 0)
                {
                    value2 = value.GetElementsRange(0,nsize2-1);
                }

                // Only the first nrOfElements entries are compared, so unused slots left by
                // Init(length) do not take part in the comparison.
                var value1 = this.elementData;
                if(value1 != null && value1.Length != this.nrOfElements)
                {
                    value1 = new string[this.nrOfElements];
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
            if (this.initialized)
            {
                throw new FailException("Array is already initialized");
            }

            if (dataAttributeValue == null)
            {
                this.initialized = true;
                return;
            }

            try
            {
                IStringArray dataValue = (IStringArray) dataAttributeValue;
                int nCapacity = dataValue.Capacity;

                // The source's elements are copied into this array, so the source capacity is
                // kept.
                this.elementData = new string[nCapacity];

                this.nrOfElements = dataAttributeValue.NrOfElements;
                if(this.nrOfElements > 0)
                {
                    // The strings are copied by reference; since strings are immutable, the source
                    // and the copy do not affect each other.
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
            this.elementData = new string[length];
            // Elements must be added from index 0 upward through the indexer or SetElementsRange.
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
        /// <exception cref="DorlelioIllegalArgumentException">If the implementation does not support the string number of attributes.</exception>
        /// <summary>
        /// IString: the first string. A text key held as a list of values (a query model's keys) is read and
        /// written as one value by code that expects a single string.
        /// </summary>
        string IString.Value
        {
            get { return this.initialized && this.nrOfElements > 0 ? this.elementData[0] : null; }
            set
            {
                if (!this.initialized)
                {
                    Init(1);
                }
                this[0] = value;
            }
        }

        public virtual string this[int index]
        {
            get
            {
                DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(this.initialized,  index,  this.nrOfElements);

                return this.elementData[index];
            }

            set
            {
                // A write may land inside the current count or extend it, but stays within
                // capacity.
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
        public virtual string[] GetElementsRange(int beginIndex, int endIndex)
        {
            // Both bounds are inclusive and must lie within the current element count.
            DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements);

            // copy the data in the array into a new smaller array and return it
            var rangeArray = new string[endIndex+1-beginIndex];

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
        public virtual void SetElementsRange(int beginIndex, int endIndex, string[] rangeValues)
        {
            // A range write may extend past the current count up to the capacity.
            DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(this.initialized, beginIndex, endIndex, this.nrOfElements, this.Capacity);

            // copy the values into the array
            int nLength = endIndex - beginIndex + 1;
            // rangeValues must hold at least endIndex - beginIndex + 1 entries, taken from its
            // start.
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

                // Size is the sum of character counts, not encoded bytes, and does not count
                // separators or padding; e.g. "AB" and "CDE" give 5.
                int totalLength = 0;

                for(int i=0; i<this.nrOfElements; i++)
                {
                    var entry = this.elementData[i];

                    // A null entry within the count, which Init leaves until it is set or the
                    // indexer stores a null, makes this throw.
                    totalLength += entry.Length;
                }
                return totalLength;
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
                // A failure to create the instance makes Copy return null; an InitFrom failure
                // afterwards still throws.
                newInstance = (IDataAttributeValue) Activator.CreateInstance(this.GetType());
            }
            catch (System.Exception)
            {
                return null;
            }

            // The copy gets only nrOfElements slots, not this value's capacity.
            newInstance.InitFrom(this);

            return newInstance;
        }

        /// <summary>
        /// Equivalent for Init, but acts on 2 levels higher (DICOM...ValueSeries).
        /// This provides an improvement in speed
        /// </summary>
        protected virtual void InitWith(string[] valueArray)
        {
            // The array is kept without copying, and InitWith replaces any previous state without
            // the already-initialized check.
            this.elementData = valueArray;
            this.nrOfElements = valueArray.Length;
            initialized = true;
        }

        /// <summary>
        /// A simple own implementation of toString.
        /// </summary>
        /// <returns>a string representation of the object</returns>
        public override string ToString()
        {
            return DAIToString.ComposeStringArrayAttributeValueToString(this);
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
            IDICOMUnicodeCodec codec = transferSyntax.DICOMUnicodeCodec;

            switch(actualDicomRepresentation)
            {
                case (int) DICOMRepresentationType.AS:
                case (int) DICOMRepresentationType.DA:
                case (int) DICOMRepresentationType.DT:
                case (int) DICOMRepresentationType.TM:
                    // These representations keep leading spaces and trim only trailing 0x20
                    // padding.
                    this.DecodePadded(dicomValue, actualDicomRepresentation, false, (byte) 0x20, false, false, codec);
                    break;

                case (int) DICOMRepresentationType.UI:
                    // UI values are padded with 0x00 instead of a space.
                    this.DecodePadded(dicomValue, actualDicomRepresentation, false, (byte) 0x00, false, false, codec);
                    break;

                case (int) DICOMRepresentationType.AE:
                case (int) DICOMRepresentationType.CS:
                case (int) DICOMRepresentationType.DS:
                case (int) DICOMRepresentationType.IS:
                    // These representations also skip leading spaces.
                    this.DecodePadded(dicomValue, actualDicomRepresentation, true, (byte) 0x20, false, false, codec);
                    break;

                case (int) DICOMRepresentationType.LO:
                case (int) DICOMRepresentationType.SH:
                    // LO and SH may contain characters from the specific character set, so the
                    // codec uses it.
                    this.DecodePadded(dicomValue, actualDicomRepresentation, false, (byte) 0x20, false, true, codec);
                    break;

                case (int) DICOMRepresentationType.PN:
                    // PN is additionally decoded with person-name handling.
                    this.DecodePadded(dicomValue, actualDicomRepresentation, false, (byte) 0x20, true, true, codec);
                    break;

                case (int) DICOMRepresentationType.LT:
                case (int) DICOMRepresentationType.ST:
                case (int) DICOMRepresentationType.UT:
                    // These text representations hold one value that may contain backslashes, so
                    // they cannot be split into an array.
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination:LT/ST/UT always have multiplicity 1");

                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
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
            if (!this.initialized)
            {
                throw new FailException("This object is not yet initialized.");
            }

            byte[] encodedBytes = null;

			IDICOMUnicodeCodec codec = transferSyntax.DICOMUnicodeCodec;

            switch(dicomRepresentation)
            {
                case (int) DICOMRepresentationType.AE:
                case (int) DICOMRepresentationType.AS:
                case (int) DICOMRepresentationType.CS:
                case (int) DICOMRepresentationType.DA:
                case (int) DICOMRepresentationType.DS:
                case (int) DICOMRepresentationType.DT:
                case (int) DICOMRepresentationType.IS:
                case (int) DICOMRepresentationType.TM:
                    // Encoding pads with spaces for the same representations that Decode trims;
                    // leading-space handling only matters when decoding.
                    encodedBytes = this.EncodePadded((byte) 0x20, false, false, codec);
                    break;

                case (int) DICOMRepresentationType.UI:
                    // UI is padded with 0x00, as when decoding.
                    encodedBytes = this.EncodePadded((byte) 0x00, false, false, codec);
                    break;

                case (int) DICOMRepresentationType.LO:
                case (int) DICOMRepresentationType.SH:
                    encodedBytes = this.EncodePadded((byte) 0x20, false, true, codec);
                    break;

                case (int) DICOMRepresentationType.PN:
                    encodedBytes = this.EncodePadded((byte) 0x20, true, true, codec);
                    break;

                case (int) DICOMRepresentationType.LT:
                case (int) DICOMRepresentationType.ST:
                case (int) DICOMRepresentationType.UT:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination:LT/ST/UT always have multiplicity 1");

                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            return encodedBytes;
        }

        #endregion

        #region internal methods ---------------------------------
        void DecodePadded(byte[] dicomValue, int dicomRepresentation, bool skipLeading, byte padByte, bool personName, bool useSpecificCharacterSets, IDICOMUnicodeCodec codec)
        {
            if (dicomValue == null)
            {
                throw new FailException("Nothing to Decode from.");
            }

            int trimMode;
            // Representation codes outside the table fall back to trim mode 0 instead of indexing
            // past its end.
            if(dicomRepresentation < DICOMUnicodeCodecConstants.dicomVRtoTrimMode.Length)
            {
                trimMode = DICOMUnicodeCodecConstants.dicomVRtoTrimMode[dicomRepresentation];
            }
            else
            {
                trimMode = 0;
            }

            string[] valueStrings = codec.DicomBytesToStringArray(dicomValue, trimMode, skipLeading, padByte, personName, useSpecificCharacterSets);

            int length = valueStrings.Length;

            // alligning DA with PMSVR
            if(dicomRepresentation == (int) DICOMRepresentationType.DA)
            {
                for (int i = 0; i < length; i++)
                {
                    valueStrings[i] = DateTimeUtil.ConvertDate(valueStrings[i]);
                }
            }

            if(dicomRepresentation == (int) DICOMRepresentationType.TM)
            {
                for (int i = 0; i < length; i++)
                {
                    valueStrings[i] = DateTimeUtil.ConvertTime(valueStrings[i]);
                }
            }

            this.InitWith(valueStrings);
        }

        byte[] EncodePadded(byte padByte, bool personName, bool useSpecificCharacterSets, IDICOMUnicodeCodec codec)
        {
            // A value initialized from null has no storage and cannot be encoded.
            if (this.elementData == null)
            {
                throw new FailException("Nothing to Encode.");
            }

            // Only the first NrOfElements entries are written, so unused capacity does not reach
            // the output.
            byte[] encodedBytes = codec.StringArrayToDicomBytes(this.elementData, this.NrOfElements, padByte, personName, useSpecificCharacterSets);

            return encodedBytes;
        }

        /// <summary>
        /// Explicit implementation of the Element accessor in IStringArray which avoids requiring boxing/unboxing of the array strings
        /// </summary>
        /// <param name="index">index of the element required.</param>
        /// <returns>
        /// The element.
        /// </returns>
        /// <exception cref="DorlelioIndexOutOfRangeException">If the index is out of bounds.</exception>
        /// <exception cref="DorlelioNullPointerException">If the value to be set is null.</exception>
        /// <exception cref="DorlelioFailException"> When the data attribute value is not initialized or the <paramref name="beginIndex"/>/<paramref name="endIndex"/> values are invalid.</exception>
        /// <exception cref="DorlelioIllegalArgumentException">If the implementation does not support the string number of attributes.</exception>
        string IStringArray.this[int index]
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
