using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
	{
	/// <summary>
	/// DICOM UInt16 Array Attribute Value.
	/// </summary>
	public class DICOMUInt16ArrayAttributeValue : MarshalByRefObject, IUInt16Array, IDICOMDataAttributeValue
		{
        #region Constructor         
        /// <summary>
        /// Default Constructor
        /// </summary>
		public DICOMUInt16ArrayAttributeValue()
			{
            // elementData still refers to the shared empty array at this point, so the instance
            // counts as not initialized.
            nrOfElements = 0;
            }
        #endregion Constructor

        #region Implementation of IDataAttributeValue

        /// <summary>
        /// Uses the expression: 
        /// this.Value CompareOperator compareValue
        /// Only supports comparing with the same type. 
        /// </summary>
        /// <exception cref="FailException">When unsupported types are compared.</exception>
        /// <param name="compareValue">Value to compare to.</param>
        /// <returns>The result of the compare.</returns>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
			{
			if (compareValue == null)
				{
				// A null argument equals an instance with no data; this only happens after
				// InitFrom(null), which sets elementData to null.
				if (elementData != null)
					{
					return CompareResult.First;
					}
				return CompareResult.Equal;
				}
			try
				{
				IUInt16Array argument = (IUInt16Array) compareValue;
				// The count is read through the interface, so a source that is not initialized
				// throws FailException here, which is not rewrapped.
				int nrElements = compareValue.NrOfElements;
				// With zero elements the empty array created here is compared, not a range.
				ushort[] rangeValues = new ushort[nrElements];
				if (nrElements > 0)
					{
					rangeValues = argument.GetElementsRange(0, nrElements-1);
					}
				ushort[] thisValues = elementData;
				if (thisValues != null && thisValues.Length != nrOfElements)
					{
					thisValues = new ushort[nrOfElements];
					System.Array.Copy(elementData, thisValues, nrOfElements);
					}
				return CompareUtil.Compare(thisValues, rangeValues);
				}
			catch(InvalidCastException e)
				{
				throw new FailException("Unequal compare types", e);
				}
			}

        /// <summary>
        /// In the case of a null input, the instance is initialized without values.
        /// </summary>
        /// <exception cref="FailException">If the value types are not equal, or if instance 
        ///                                 is already initialized.</exception>
        /// <param name="dataAttributeValue">Value to construct from.</param>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
			{
			// An instance can be initialized only once; a second InitFrom or Init always throws.
			if (initialized)
				{
				throw new FailException("Array is already initialized");
				}
			if (dataAttributeValue == null)
				{
				// Marks the instance as initialized with elementData set to null, so Capacity
				// afterwards reports 0.
				initialized = true; // do not initialize with values
				return;
				}
			try
				{
				IUInt16Array argument = (IUInt16Array) dataAttributeValue;
				int capacity = argument.Capacity;
				// Sizing to the source capacity lets the copy hold as many elements as the source.
				elementData = new ushort[capacity];
				nrOfElements = dataAttributeValue.NrOfElements;
				if (nrOfElements > 0)
					{
					// The elements are copied into the array allocated just before, so spare
					// capacity is kept.
					System.Array.Copy(argument.GetElementsRange(0, nrOfElements-1), elementData, nrOfElements);
					}
				}
			catch(InvalidCastException e)
				{
                throw new FailException("The type is not equal to this data attribute value", e);
                }
			initialized = true;
			}

        /// <summary>
        /// Allocate the internal array of data. After this method, the instance 
        /// is always initialized.
        /// </summary>
        /// <param name="length">Nr of UInt16 elements to add to this array.</param>
        /// <exception cref="FailException">If the instance is already initialized.</exception>
		public virtual void Init(int length)
			{
			if (initialized)
				{
				throw new FailException("Array is already initialized");
				}
			// Capacity becomes length, but no element is in use until it is written through the
			// indexer or SetElementsRange.
			elementData = new ushort[length];
			nrOfElements = 0;
			initialized = true;
			}

        /// <summary>
        /// Nr of elements the internal array can hold.
        /// </summary>
        public virtual int Capacity 
			{
			get 
				{
				if(!initialized)
					{
					throw new FailException("Array is not yet initialized");
					}
				// Capacity can be larger than NrOfElements; only the first NrOfElements entries
				// hold data.
				return elementData == null ? 0 : elementData.Length;
				}
			}

        /// <summary>
        /// Indexed access to UInt16 values.
        /// </summary>
        /// <exception cref="IndexOutOfRangeException">The specific code for this exception:
        /// 0x2601 An exception thrown because of an programming fault.
        /// 0xEE00 When index out of range</exception> 
        /// <exception cref="FailException">When object is not initialized.</exception>        
        public virtual ushort this[int index]
			{
			get
				{
				DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, nrOfElements);
				return elementData[index];
				}
			set
				{
				// Writing is allowed within Capacity, not just within NrOfElements, so it can
				// extend the used range.
				DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, nrOfElements, Capacity);
				elementData[index] = value;
                // Writing past the current end raises the count to index + 1; entries in between
                // keep their earlier contents, zero in a fresh array.
                if (index + 1 > nrOfElements)
					{
					nrOfElements = index+1;
					}
				}
			}

        /// <summary>
        /// Get the actual values of this attribute.
        /// </summary>
        /// <exception cref="IndexOutOfRangeException">The specific code for this exception:
        /// 0x2601 An exception thrown because of an programming fault.
        /// 0xEE00 When index out of range</exception> 
        /// <exception cref="FailException">When object is not initialized.</exception>
		public virtual ushort[] GetElementsRange(int beginIndex, int endIndex)
			{
			DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, 
                                                                     beginIndex, 
                                                                     endIndex, 
                                                                     nrOfElements);
            // Both indices are inclusive: begin 2 and end 4 return 3 elements.
            ushort [] returnValues = new ushort[endIndex + 1 - beginIndex];
            System.Array.Copy(elementData, beginIndex, returnValues, 0, 
                              endIndex + 1 - beginIndex);
            return returnValues;
			}

        /// <summary>
        /// Set the actual values of this attribute.
        /// </summary>
        /// <exception cref="IndexOutOfRangeException">The specific code for this exception:
        /// 0x2601 An exception thrown because of an programming fault.
        /// 0xEE00 When index out of range</exception> 
        /// <exception cref="FailException">When object is not initialized.</exception>
        public virtual void SetElementsRange(int beginIndex, int endIndex, ushort[] rangeValues)
			{
			DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, 
                                                                     beginIndex, 
                                                                     endIndex, 
                                                                     nrOfElements,
                                                                     Capacity);
			// Inclusive range: begin 0 and end 3 copy 4 values, and rangeValues must hold at least
			// that many.
			int range = endIndex - beginIndex + 1;
            System.Array.Copy(rangeValues, 0, 
                              elementData, beginIndex, 
                              range);
			if (endIndex + 1 > nrOfElements)
				{
				nrOfElements = endIndex+1;
				}
			}

        /// <summary>
        /// Nr of elements in use.
        /// </summary>
        /// <exception cref="FailException">When object is not initialized.</exception>
        /// <returns>Initialized nr of elements.</returns>
		public virtual int NrOfElements 
			{
			get 
				{
				if(!initialized)
					{
					throw new FailException("Array is not yet initialized");
					}
                return nrOfElements;
                }
			}

        /// <summary>
        /// Returns the size of the UInt16Array, in bytes.
        /// </summary>
        /// <exception cref="FailException">When object is not initialized.</exception>
        public virtual int Size
            {
            get
                {
				if(!initialized)
					{
					throw new FailException("Array is not yet initialized");
					}
                // Each element takes 2 bytes, so 5 elements give 10; spare capacity is not
                // counted.
                return NrOfElements * 2;
                }
            }

        /// <summary>
        /// Creates an copy. Create an instance of the same object type, 
        /// using DataAttributValueDAP.InitFrom() of itself.
        /// </summary>
        /// <exception cref="FailException">When object is not initialized.</exception>
        /// <returns>new instance of type IDataAttributeValue.</returns>
		public virtual IDataAttributeValue Copy()
			{
			// A copy can only be made from an initialized source, because InitFrom reads
			// NrOfElements and Capacity from it.
			if(!initialized)
				{
				throw new FailException("Array is not yet initialized");
				}
			IDataAttributeValue copy = null;
			try
				{
				// Create object of same type
				copy = (IDataAttributeValue) Activator.CreateInstance(this.GetType());
				}
			catch (Exception)
				{
				// Only a failure to create the instance gives null; errors raised by InitFrom
				// below still propagate.
				return null;
				}
			
			// Copy data
			copy.InitFrom(this);

			return copy;
			}

        /// <summary>
        /// Initialize w/ the given values.
        /// </summary>
        /// <param name="valueArray">values to set</param>
		protected virtual void InitWith(ushort [] valueArray) 
			{  
			// The array is kept as given, not copied, and its whole length counts as in use.
			this.elementData = valueArray;
			nrOfElements = valueArray.Length;
			initialized = true;
            }

		public override string ToString()
			{
			return DAIToString.ComposeUInt16ArrayAttributeValueToString(this);
            }

        /// <summary>
        /// Decodes the DICOM bytes to ushort values. A value that does not fit
        /// in a ushort raises a FailException.
        /// </summary>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
            {
            // Unlike the single-value type, an empty array is rejected here as well as null.
            if(dicomValue == null || dicomValue.Length < 1)
                {
                throw new FailException("Nothing to Decode from.");
                }

            try
                {
                switch (actualDicomRepresentation)
                    {
                    case DICOMVR.OW:
                    case DICOMVR.US:
                    // OW and US share one path because both hold 2-byte unsigned words.
                    DecodeUS(dicomValue, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.SS:
                    DecodeSS(dicomValue, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.SL:
                    DecodeSL(dicomValue, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.UL:
                    DecodeUL(dicomValue, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.DS:
                    DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                    break;

                    case DICOMVR.IS:
                    DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                    break;

                    default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                    }
                }
            catch (OverflowException e)
                {
                // Only overflow from the checked casts is rewrapped; the other exceptions pass
                // through unchanged.
                throw new FailException("Possible loss of information while decoding, Caught exception: " + e.GetType().FullName, e);
                }
            }

        /// <summary>
        /// Decodes pairs of bytes to ushort array elements.
        /// </summary>
        private void DecodeUS(byte[] dicomValue, bool useBigEndian)
            {
            // A trailing odd byte is ignored: 5 bytes give 2 values.
            int nrOfValues = dicomValue.Length / 2;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                resultValues[i] = DICOMDecodeUtils.DecodeUS(dicomValue, i*2, useBigEndian);
                }
            InitWith(resultValues);
            }

        /// <summary>
        /// Decodes pairs of bytes to ushort array elements.
        /// </summary>
        private void DecodeSS(byte[] dicomValue, bool useBigEndian)
            {
            int nrOfValues = dicomValue.Length / 2;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                // This cast is unchecked, so negative values wrap: -1 becomes 65535.
                resultValues[i] = (ushort) DICOMDecodeUtils.DecodeSS(dicomValue, i*2, useBigEndian);
                }
            InitWith(resultValues);
            }

        /// <summary>
        /// Decodes groups of four bytes to ushort array elements.
        /// </summary>
        private void DecodeSL(byte[] dicomValue, bool useBigEndian)
            {
            // Trailing bytes beyond a multiple of 4 are ignored: 10 bytes give 2 values.
            int nrOfValues = dicomValue.Length / 4;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                // Checked cast: any value outside 0 to 65535, negative ones included, raises
                // OverflowException.
                resultValues[i] = checked((ushort) DICOMDecodeUtils.DecodeSL(dicomValue, i*4, useBigEndian));
                }            
            InitWith(resultValues);
            }

        /// <summary>
        /// Decodes groups of four bytes to ushort array elements.
        /// </summary>
        private void DecodeUL(byte[] dicomValue, bool useBigEndian)
            {
            int nrOfValues = dicomValue.Length / 4;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                resultValues[i] = checked((ushort) DICOMDecodeUtils.DecodeUL(dicomValue, i*4, useBigEndian));
                }

            InitWith(resultValues);
            }

        private void DecodeDS(byte[] dicomValue, IDICOMUnicodeCodec codec)
            {
            // Values are split as a multi-valued string with leading spaces skipped and no
            // trimming mode.
            String[] values = codec.DicomBytesToStringArray(dicomValue, DICOMTrimMode.NoTrim,
                                                           true, DICOMCodecPadByte.Space, false, false);
            int nrOfValues = values.Length;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                String value = values[i];
                // A decimal string is first turned into an int and then range-checked to 16 bits.
                int intValue = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringOfDoubleToInt(value);
                resultValues[i] = checked((ushort) intValue);
                }

            InitWith(resultValues);
            }

        private void DecodeIS(byte[] dicomValue, IDICOMUnicodeCodec codec)
            {
            String[] values = codec.DicomBytesToStringArray(dicomValue, DICOMTrimMode.NoTrim,
                                                            true, DICOMCodecPadByte.Space, false, false);
            int nrOfValues = values.Length;
            ushort[] resultValues = new ushort[nrOfValues];

            for(int i = 0; i < nrOfValues; i++)
                {
                String value = values[i];
                resultValues[i] = checked((ushort) Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToInt(value));
                }

            InitWith(resultValues);
            }

        /// <summary>
        /// Unchecked conversion from ushort to DICOM data types will be performed.
        /// No error status is returned.
        /// </summary>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
			{
            // Only 2-byte word representations are supported; SS output is the same bit pattern as
            // US, so 65535 is written as -1.
            switch(dicomRepresentation)
                {
                case DICOMVR.OW:
                case DICOMVR.SS:
                case DICOMVR.US:
                    {
                    // This is checked before elementData, since a value not yet initialized still
                    // holds the shared empty array, not null.
                    if(!initialized)
                        {
                        throw new FailException("This object is not yet initialized.");
                        }

                    // After InitFrom(null) the instance counts as initialized but has no data, and
                    // that case is rejected here.
                    if(elementData == null)
                        {
                        throw new FailException("Nothing to Encode.");    
                        } 

                    int nrOfValues = NrOfElements;
                    // Only elements in use are written: 3 elements give 6 bytes, whatever the
                    // capacity.
                    byte[] resultValue = new byte[nrOfValues * 2];
                    int index = 0;                    
                    for (int i = 0;  i < nrOfValues;  i++)
			            {
                        ushort dicomWord = elementData[i];
                        if (!transferSyntax.UseBigEndian)
                            {
				            // Little endian writes the low byte first: 0x1234 becomes 0x34
				            // followed by 0x12.
				            resultValue[index++] = (byte) (dicomWord         & 0xFF);	
				            resultValue[index++] = (byte)((dicomWord >> 8) & 0xFF);
				            }
			            else
                            {
				            resultValue[index++] = (byte)((dicomWord >> 8) & 0xFF);
				            resultValue[index++] = (byte) (dicomWord         & 0xFF);	
				            }			
			            }
                    return resultValue;
                    }

                default:
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            }
            #endregion Implementation of IDataAttributeValue

        #region from interface IUInt16Array
        /// <summary>
        /// The explicit interface indexer forwards to the public one, so both run the same index
        /// checks.
        /// </summary>
        ushort IUInt16Array.this[int index]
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
        #endregion from interface IUInt16Array

        #region protected members
		protected int                    nrOfElements;
		protected bool initialized 
			{
			get
				{
				// Initialization is tracked by reference identity with the shared empty array, not
				// by a separate flag.
				return (!(elementData == dummyElementData));
				}
			set
				{
				// Setting true replaces the sentinel with null, so callers that assign true must
				// then give elementData its own array.
				if (value)
					{ 
					if (elementData == dummyElementData)
						{
						elementData = null;
						}
					}
				else
					{
					// Once initialized, an instance can never go back to the uninitialized state.
					throw new FailException("cannot 'UnInitialize'");
					}
				}
			}
		protected ushort[]               elementData = dummyElementData;
		/// <summary>
		/// The sentinel is shared by all instances and must never be handed out as real data.
		/// </summary>
		private static ushort[]          dummyElementData = new ushort[0];
        #endregion protected members
        }
	}
