using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	/// <summary>
	/// DICOMUInt32ArrayAttributeValue is the DICOM attribute value representation of the UInt32Array class
	/// needed for storage of attribute values in the data set. Note that DICOMUInt32ArrayAttributeValues are
	/// also used for the sub classes of UInt32Array, like UID, ElapsedTime, DateString.
	/// @remark This class is not thread-safe!
	/// </summary>
	public class DICOMUInt32ArrayAttributeValue: MarshalByRefObject, IUInt32Array, IDICOMDataAttributeValue {
		/// <summary>
		/// A single shared empty array marks "not initialized"; the initialized check compares by
		/// reference, so any other empty array, including one from Init(0), counts as initialized.
		/// </summary>
		private static uint[] dummyElementData = new uint[0];
		
		// Caching of number of elements.
		protected int nrOfElements;
		
		/// <summary>
		/// Check whether this array already has been initialized.
		/// </summary>
		protected bool initialized {
			get {
				// Reference comparison against the sentinel, not a length check, so an initialized
				// array of zero elements still reads as initialized.
				return !(elementData == dummyElementData);
			}
			set {
				if ( value ) {
					// Setting true only swaps out the sentinel; a real array already assigned
					// before this call is kept as it is.
					if(elementData == dummyElementData) {
					    elementData = null;
					}
				} else {
					// Once initialized, an instance cannot go back, so every Init path is
					// one-shot.
					throw new FailException("cannot 'UnInitialize'"); // InternalError not possible (public statement)
				}
			}
		}

        // the elements
        protected uint[] elementData = dummyElementData;

		// Constructors
		
		/// <summary>
		/// Constructor of DICOMUInt32ArrayAttributeValue class
		/// </summary>
		public DICOMUInt32ArrayAttributeValue() : base() {
			nrOfElements = 0;
		}
		
		// IDataAttributeValue -interface

		
		public virtual CompareResult Compare(IDataAttributeValue compareValue) {
	
		    // If compareValue is null then "this" is not-equal (more) because this is initialized.
		    if (compareValue == null) {
			    // After InitFrom(null) elementData is null, so a null compare value is Equal only
			    // to such an empty-initialized instance.
			    if (elementData != null ) {
				    return CompareResult.More;
			    } else {
				    return CompareResult.Equal;
			    }
		    }
	
		    // Try to cast compareValue to UInt32Array.
		    try {
			    // Cast values to extract value.
			    IUInt32Array aUInt32ArrayAttributeValue = (IUInt32Array) compareValue;
			    int compareValueNrOfElements = compareValue.NrOfElements;
			    // When the other value has no elements this stays a zero-length array, so
			    // CompareUtil always gets a non-null right-hand side.
			    uint[] compareValueElementData = new uint[compareValueNrOfElements];
			    // Only call GetElementsRange is there are elements.
			    if ( compareValueNrOfElements >0 ) {
				    // The range is inclusive at both ends, so a count of 3 reads indexes 0 through
				    // 2.
				    compareValueElementData = aUInt32ArrayAttributeValue.GetElementsRange(0, (compareValueNrOfElements-1));
			    }
	
			    // Compare is done with AttributeCompare of Utilities. (Null-values done separate).
			    uint[] thisElementData = elementData;
			    if ( elementData != null && elementData.Length != nrOfElements ) {
				    thisElementData = new uint[nrOfElements];
				    Array.Copy(elementData, thisElementData, nrOfElements);
			    }
			    return CompareUtil.Compare(thisElementData, compareValueElementData);
	
		    } catch ( InvalidCastException e ) {
			    // The compareValue isn't of the same type as "this"
			    throw new FailException("Unequal compare types", e );
		    }
	    }

		/// <summary>
		/// Copies another IUInt32Array into this one; it may be called only once and throws on a
		/// second call.
		/// </summary>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue) {
			if ( initialized ) {
				throw new FailException("Array is already initialized"); // InternalError not possible (public statement).
			}

			// If dataAttributeValue is null then initialize empty.
			if ( dataAttributeValue == null ) {
				// Leaves elementData null rather than the sentinel, so later Capacity reports 0
				// and index access is out of range; neither reports "not initialized".
				initialized = true;
				return;
			}

			// Cast the dataAttributeValue to an IUInt32Array.
			try {
				IUInt32Array aUInt32ArrayAttributeValue = (IUInt32Array)dataAttributeValue;
				
				// Set capacity, allocate storage to copy.
				int otherCapacity = aUInt32ArrayAttributeValue.Capacity;
				// Allocates the source capacity first, so an empty source still keeps its capacity
				// for later writes.
				elementData = new uint[otherCapacity];

				nrOfElements = dataAttributeValue.NrOfElements;
				if ( nrOfElements > 0 ) {
					// The used elements are copied into the capacity-sized buffer, so the capacity
					// is kept. For example, a source with capacity 10 and 3 elements gives a
					// capacity of 10.
					Array.Copy(aUInt32ArrayAttributeValue.GetElementsRange(0, (nrOfElements-1)), elementData, nrOfElements);
				}

			} catch ( InvalidCastException e ) {
				// The dataAttributeValue isn't of type IUInt32Array.
				throw new FailException("The type is not equal to this data attribute value", e );
			}
			initialized = true;
		}
		
		// IPkgDataAttributeValue -interface

		public virtual void Init(int length) {
			if ( initialized ) {
				throw new FailException("Array is already initialized"); // InternalError not possible (public statement)
			} 
			// Capacity is fixed here; writes past length - 1 are rejected by the index checks, and
			// the array never grows.
			elementData = new uint[length];
			nrOfElements = 0;
			initialized = true;
		}
		
		// IUInt32Array -interface
		
		public virtual int Capacity {
			get {
				if (!initialized) {
					throw new FailException("Array is not yet initialized"); // InternalError not possible (public statement)
				}
				return elementData == null ? 0 : elementData.Length;
			}
		}
		
		
		public virtual uint this[int index] {
			get {
				DataAttributeValueUtil.CheckGetIndexWithinNrOfElements(initialized, index, nrOfElements);
				return elementData[index];
			}
			set {
				// A set may land at or beyond nrOfElements as long as it stays within Capacity, so
				// gaps are allowed. For example, writing index 5 into an empty array of capacity 8
				// makes nrOfElements 6, with indexes 0 to 4 left at 0.
				DataAttributeValueUtil.CheckSetIndexWithinNrOfElements(initialized, index, nrOfElements, Capacity);
				elementData[index] = value;
				// Set nrOfElements.
				if (index+1 > nrOfElements) {
					nrOfElements = index + 1;
				}
			}
		}
		
		public virtual uint[] GetElementsRange(int beginIndex, int endIndex) {
			DataAttributeValueUtil.CheckGetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements);

			// Create and return copy
			uint[] subArray = new uint[(endIndex-beginIndex)+1];
			// The count is inclusive. For example, begin 2 and end 4 copy 3 values.
			Array.Copy(elementData, beginIndex, subArray, 0, (endIndex-beginIndex)+1 );
			return subArray;
		}
		
		public virtual void SetElementsRange(int beginIndex, int endIndex, uint[] rangeValues) {
			DataAttributeValueUtil.CheckSetIndicesWithinNrOfElements(initialized, beginIndex, endIndex, nrOfElements, Capacity);

			// Put values in array.
			int lengthToCopy = (endIndex-beginIndex)+1;
			// rangeValues must hold at least endIndex - beginIndex + 1 values; Array.Copy throws
			// if it is shorter.
			Array.Copy(rangeValues, 0, elementData, beginIndex, lengthToCopy );

			// Set nrOfElements.
			if ((endIndex+1) > nrOfElements) {
				nrOfElements = endIndex + 1;
			}
		}
			
		public virtual int NrOfElements {
			get {
				if ( !initialized ) {
					throw new FailException("Array is not yet initialized"); // InternalError not possible (public statement)
				}
				return nrOfElements;
			}
		}

		public virtual int Size {
			get {
				if ( !initialized ) {
					throw new FailException("Array is not yet initialized"); // InternalError not possible (public statement)
				}
				// Four bytes per 32-bit element, so 3 elements give 12.
				return NrOfElements * 4;
			}
		}
		
		public virtual IDataAttributeValue Copy() {
			if ( !initialized ) {
				throw new FailException("Array is not yet initialized"); // InternalError not possible (public statement)
			}
			// Create original type and initialize with "this".
			IDataAttributeValue attributeValueCopy = null;
			try {
				// Creates the runtime subclass through its parameterless constructor, so every
				// subclass needs one; if construction fails, the method returns null instead of
				// throwing.
				attributeValueCopy = (IDataAttributeValue)System.Activator.CreateInstance(this.GetType());
			} catch (Exception ) {
				// Error occurred in creation of the copy. Return the null-pointer.
				return null;
			}
			
			// InitFrom runs outside the try, so its failures do propagate to the caller.
			attributeValueCopy.InitFrom(this);
			return attributeValueCopy;
		}
		
		/// <summary>
		/// Initialize with the uint[]-valueArray without copying it.
		/// Caution, this class will take ownership of valueArray. 
		/// </summary>
		/// <param name="valueArray">The uint[] used to initialize this object</param>
		protected virtual void InitWith(uint[] valueArray) {
			// The array is stored by reference. The caller must not change it afterward, and the
			// whole length counts as used elements.
			elementData = valueArray;
			nrOfElements = valueArray.Length; // No way of knowing how much was really intetended. Assume all.
			initialized = true;
		}
		

		/// <summary>
		/// Method to convert a DICOMUInt32ArrayAttributeValue to a String
		/// </summary>
		/// @return String representation of this object. 
		/// @see IToString
		public override System.String ToString() { 
			// delegate to util
			return DAIToString.ComposeUInt32ArrayAttributeValueToString(this);
		}
		
		// IDICOMDataAttributeValue -interface

		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation) {
			// Every decoder below relies on this guard for a non-null, non-empty input.
			if ( dicomValue == null || dicomValue.Length < 1 ) {
				throw new FailException("Nothing to Decode from.");
			}
			
			switch ( actualDicomRepresentation ) {
				case DICOMRepresentation.AT:
					// US and SS can be decoded but cannot be encoded; the Encode switch has no
					// cases for them.
					DecodeAT(dicomValue, transferSyntax.UseBigEndian);
					break;
				case DICOMRepresentation.DS:
					DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec);
					break;
				case DICOMRepresentation.IS:
					DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
					break;
				case DICOMRepresentation.SL:
					DecodeSL(dicomValue, transferSyntax.UseBigEndian);
					break;
				case DICOMRepresentation.UL:
					DecodeUL(dicomValue, transferSyntax.UseBigEndian);
					break;
                case DICOMRepresentation.US:
					DecodeUS(dicomValue, transferSyntax.UseBigEndian);
					break;
                case DICOMRepresentation.SS:
                    DecodeSS(dicomValue, transferSyntax.UseBigEndian);
					break;
				default:
					throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
		}
		

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation) {
			if ( !initialized ) {
				throw new FailException("This object is not yet initialized.");
			}

			byte[] dicomValue = null;

			switch ( dicomRepresentation ) {
				case DICOMRepresentation.AT:
					dicomValue = EncodeAT(transferSyntax.UseBigEndian);
					break;
				case DICOMRepresentation.DS:
				case DICOMRepresentation.IS:
					dicomValue = EncodeDSIS(transferSyntax.DICOMUnicodeCodec);
					break;
				case DICOMRepresentation.SL:
				case DICOMRepresentation.UL:
					dicomValue = EncodeInteger(transferSyntax.UseBigEndian);
					break;
				default:
					throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			} //switch
				
			return dicomValue;
		}
        
        // DICOM-VR AT

        private void DecodeAT(byte[] dicomValue, bool useBigEndian) {

            // Length is a multiple of 4.
            // Each element is two 16 bit values, which are
            //  signed on one machine, unsigned on another.
            // This code does not check this.
            int nrOfSources = dicomValue.Length / 4;
            uint[] uuint32Array = new uint[nrOfSources];
            int sourceOffset = 0;

            for (int i = 0; i < nrOfSources; i++) {
                // cast to int works OK for:
                // x => (long)x+unchecked((long)0xFFFFFFFF80000000) (sign extend)
                // 0xFF => (long)0xFF (zero extend bit-pattern)
                int a = dicomValue[sourceOffset++] & 0xFF;
                int b = dicomValue[sourceOffset++] & 0xFF;
                int c = dicomValue[sourceOffset++] & 0xFF;
                int d = dicomValue[sourceOffset++] & 0xFF;
                // combine
                if (!useBigEndian) {
                    // Little-endian AT holds two 16-bit halves, each stored low byte first. Bytes
                    // 0x10 0x00 0x20 0x00 give group 0x0010 in the high half and element 0x0020 in
                    // the low half, so 0x00100020.
                    uuint32Array[i] = (uint)((a << 16) + (b << 24) + c + (d << 8));
                } else {
                    uuint32Array[i] = (uint)((a << 24) + (b << 16) + (c << 8) + d);
                }
            }

            InitWith(uuint32Array);

        }


        private void DecodeDS(byte[] dicomValue, IDICOMUnicodeCodec codec) {
            string[] dicomIntegerString = codec.DicomBytesToStringArray(dicomValue, 0, true, (byte)' ', /*strInTryPart*/ false, false);

            int numberOfParts = dicomIntegerString.Length;

            uint[] uuint32Array = new uint[numberOfParts];
            for (int i = 0; i < numberOfParts; i++) {
                // these intergers are Integer.Strings, but may be stored with trailing digits
                string stringPart = dicomIntegerString[i];
                // Text decimals are reduced to an int through StringOfDoubleToInt; the cast to
                // uint that follows keeps the bit pattern, so negative values wrap to large
                // unsigned values.
                int intPart = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringOfDoubleToInt(stringPart);
                uuint32Array[i] = (uint)intPart;
            }

            InitWith(uuint32Array);
        }


        // DICOM-VR IS

        private void DecodeIS(byte[] dicomValue, IDICOMUnicodeCodec codec) {
            string[] dicomIntegerString = codec.DicomBytesToStringArray(dicomValue, 0, true, (byte)' ', /*strInTryPart*/ false, false);

            int numberOfParts = dicomIntegerString.Length;

            uint[] uuint32Array = new uint[numberOfParts];
            for (int i = 0; i < numberOfParts; i++) {
                string stringPart = dicomIntegerString[i];
                // The unchecked int-to-uint cast wraps negatives. For example, "-1" becomes
                // 4294967295.
                uuint32Array[i] = (uint)Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToInt(stringPart);
            }

            InitWith(uuint32Array);
        }


        // DICOM-VR US

        private void DecodeUS(byte[] dicomValue, bool useBigEndian) {
            // the number of 16 bit elements in the DICOM value
            int nrOfUshorts = dicomValue.Length / 2;

            uint[] uuint32Array = new uint[nrOfUshorts];
            for (int i = 0; i < nrOfUshorts; i++) {
                uuint32Array[i] = DICOMDecodeUtils.DecodeUS(dicomValue, i*2, useBigEndian);
            }

            InitWith(uuint32Array);
        }


        // DICOM-VR SS

        private void DecodeSS(byte[] dicomValue, bool useBigEndian) {
            int nrOfParts = dicomValue.Length / 2;

            uint[] uuint32Array = new uint[nrOfParts];

            for (int i = 0; i < nrOfParts; i++) {
                // A signed 16-bit value is widened and then cast, so -1 becomes 0xFFFFFFFF and not
                // 0xFFFF.
                uuint32Array[i] = (uint)DICOMDecodeUtils.DecodeSS(dicomValue, i * 2, useBigEndian);
            }

            InitWith(uuint32Array);
        }
        

        // DICOM-VR SL

        private void DecodeSL(byte[] dicomValue, bool useBigEndian) {
            int nrOfParts = dicomValue.Length / 4;

            uint[] uuint32Array = new uint[nrOfParts];
            for (int i = 0; i < nrOfParts; i++) {
                uuint32Array[i] = (uint)DICOMDecodeUtils.DecodeSL(dicomValue, i * 4, useBigEndian);
            }

            InitWith(uuint32Array);
        }


        // DICOM-VR UL
        
        private void DecodeUL(byte[] dicomValue, bool useBigEndian) {
            // nominal number of 32 bit elements in the DICOM value
            int nrOfParts = dicomValue.Length / 4;

            uint[] uuint32Array = new uint[nrOfParts];
            for (int i = 0; i < nrOfParts; i++) {
                uuint32Array[i] = DICOMDecodeUtils.DecodeUL(dicomValue, i*4, useBigEndian);
            }

            InitWith(uuint32Array);
        }
        
        
        private byte[] EncodeAT(bool useBigEndian) {
            if ( elementData == null ) {
                throw new FailException("Nothing to Encode.");
            }

            int nrOfTargets = this.NrOfElements;

            // Size follows NrOfElements, not Capacity, so unused capacity is never written out.
            byte[] dicomValue = new byte[nrOfTargets*4];

            int targetOffset = 0;
            // loop: push index high to low byte
            for (int i = 0; i < nrOfTargets; i++) {
                uint u = elementData[i];
                if (!useBigEndian) {
                    // This mirrors DecodeAT: each 16-bit half goes out low byte first, group half
                    // before element half, so encoding then decoding returns the same value.
                    dicomValue[targetOffset++] = (byte)((u & 0x00FF0000) >> 16);
                    dicomValue[targetOffset++] = (byte)((u & 0xFF000000) >> 24);
                    dicomValue[targetOffset++] = (byte)(u & 0x000000FF);
                    dicomValue[targetOffset++] = (byte)((u & 0x0000FF00) >> 8);
                } else { // big-endian
                    dicomValue[targetOffset++] = (byte)((u & 0xFF000000) >> 24);
                    dicomValue[targetOffset++] = (byte)((u & 0x00FF0000) >> 16);
                    dicomValue[targetOffset++] = (byte)((u & 0x0000FF00) >> 8);
                    dicomValue[targetOffset++] = (byte)(u & 0x000000FF);
                }
            }
            return dicomValue;
        }

        private byte[] EncodeDSIS(IDICOMUnicodeCodec codec) {
            if (elementData == null) {
                throw new FailException("Nothing to Encode.");
            }

            int nrOfParts = this.NrOfElements;
            string[] dicomStrings = new string[nrOfParts];

            // loop over values in array
            for (int i = 0; i < nrOfParts; i++) {
                // The loop stops at NrOfElements, so the element data must hold at least that many
                // values; InitFrom and InitWith keep this true.
                uint thisValue = elementData[i];
                // convert to string
                string strUint = System.Convert.ToString(thisValue);
                // assign to output for codec
                dicomStrings[i] = strUint;
            }
            // convert that string array to one with padding
            byte[] dicomValue = codec.StringArrayToDicomBytes(dicomStrings, dicomStrings.Length, (byte)' ', false, false);

            return dicomValue;
        }


        private byte[] EncodeInteger(bool useBigEndian) {
            if ( elementData == null ) {
                throw new FailException("Nothing to Encode.");
            }

            int nrOfParts = this.NrOfElements;

            byte[] dicomValue = new byte[nrOfParts*4];

            // for integer types, like UL and SL
            // -- just move 4 bytes and use DICOM byte-order
            int targetOffset = 0;
            for (int i = 0; i < nrOfParts; i++) {
                uint u = elementData[i];
                // push value to byte-array
                if (!useBigEndian) {
                    // Little-endian puts the low byte first. For example, 0x01020304 becomes 04 03
                    // 02 01.
                    dicomValue[targetOffset++] = (byte)((ulong)u & 0x000000FF);
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0x0000FF00) >> 8);
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0x00FF0000) >> 16);
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0xFF000000) >> 24);
                } else {
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0xFF000000) >> 24);
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0x00FF0000) >> 16);
                    dicomValue[targetOffset++] = (byte)(((ulong)u & 0x0000FF00) >> 8);
                    dicomValue[targetOffset++] = (byte)((ulong)u & 0x000000FF);
                }
            }
            return dicomValue;
        }

        #region IUInt32Array Members

        /// <summary>
        /// The explicit interface member forwards to the virtual indexer, so subclass overrides
        /// also apply through the interface.
        /// </summary>
        uint IUInt32Array.this[int index]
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
