using System;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	/// <summary>
	/// DICOMUInt32AttributeValue is DICOM representaion of the UInt32 class needed for storage of
	/// attribute values in the data set. Note that a DICOMUInt32AttributeValues is also used for 
	/// the sub classes of UInt32, like ImageNumber.
	/// </summary>
	public class DICOMUInt32AttributeValue : MarshalByRefObject, IUInt32, IDICOMDataAttributeValue {
        protected uint val;

		// Constructors


		/// <summary>
		/// Constructor of DICOMUInt32AttributeValue class
		/// </summary>
		public DICOMUInt32AttributeValue() : base() {
			val = 0;
		}



		// IDataAttributeValue -interface
		
		public virtual CompareResult Compare(IDataAttributeValue compareValue) {
			
			// If compareValue is null then "this" is not-equal (more) because this is initialized.
			if ( compareValue == null ) {
				// A single value always counts as initialized, so null always compares lower than
				// it.
				return CompareResult.More;
			}
			
			// Try to cast compareValue to UInt32.
			try {
				// Cast values to extract value.
				IUInt32 attributeValueAsUInt32 = (IUInt32) compareValue;
				uint compareValueAsUInt32 = attributeValueAsUInt32.Value;

				// Return attributewise compare.
				return CompareUtil.Compare((long)val, (long) compareValueAsUInt32 );
			} catch ( InvalidCastException e ) {
				// Compare value is not of type UInt32AttributeValue
				throw new FailException("Unequal compare types", e );
			}
		}
		
		
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue) {
			// If dataAttributeValue is null then do nothing (val init to 0 with constructor).
			if ( dataAttributeValue == null ) {
				// A null source leaves the current value as it is; it is 0 only on a fresh
				// instance.
				return;
			}
			
			// Cast the jobDataAttributeValue to a UInt32AttributeValue.
			try {
				uint otherVal = ((IUInt32) dataAttributeValue).Value;
				val = otherVal;
			} catch ( InvalidCastException e ) {
				// The jobDataAttributeValue isn't of type UInt32AttributeValue.
				throw new FailException("The type is not equal to this data attribute value", e);
			}
		}
		
		
		// IUInt32 -interface
		
		
		public virtual int NrOfElements {
			get { 
				return 1;
			}
		}
		
		
		public virtual uint Value {
			get { 
				return val;
			}
			set { 
				val = value;
			}
		}
		
		
		/// <summary>
		/// Always 4, because the value is a fixed 32-bit field with no uninitialized state.
		/// </summary>
		public virtual int Size {
			get {
				// Size and Not-Initialized should never be different.
				return 4;
			}
		}
		
		public virtual IDataAttributeValue Copy() {
			// Create original type and initialize with "this".
			IDataAttributeValue attributeValueCopy = null;
			
			try {
				attributeValueCopy = (IDataAttributeValue)System.Activator.CreateInstance(this.GetType());
                // Here InitFrom is inside the try, so any failure during the copy also returns
                // null instead of throwing.
                attributeValueCopy.InitFrom(this);
            } catch (Exception ) {
				// Error occurred in creation of the copy. Return the null-pointer.
				return null;
			}
			return attributeValueCopy;
		}
		
		
		
		/// <summary>
		/// Method to convert a DICOMUInt32AttributeValue to a System.String
		/// </summary>
		/// @return String representation of this object.
		/// @see IToString
		public override System.String ToString() {
			// delegate to util
			return DAIToString.ComposeUInt32AttributeValueToString(this);
		}
         

		// IDICOMDataAttributeValue -interface

		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation) {
			
			// Unlike the array class there is no null or length guard here, so short or null input
			// fails inside the decode helpers. Only the first value at offset 0 is read; any
			// further values are ignored.
			switch ( actualDicomRepresentation ) {
				case DICOMRepresentation.AT:
					DecodeAT(dicomValue, transferSyntax.UseBigEndian);
					break;
				case DICOMRepresentation.DS:
					Value = (uint)DICOMDecodeUtils.DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec);
					break;
				case DICOMRepresentation.IS:
					// The signed result is cast to uint unchecked, so negative text wraps to a
					// large unsigned value.
					Value = (uint)DICOMDecodeUtils.DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
					break;
				case DICOMRepresentation.SL:
					Value = (uint)DICOMDecodeUtils.DecodeSL(dicomValue, 0, transferSyntax.UseBigEndian);
					break;
				case DICOMRepresentation.UL:
					Value = DICOMDecodeUtils.DecodeUL(dicomValue, 0, transferSyntax.UseBigEndian);
					break;
                case DICOMRepresentation.US:
                    Value = DICOMDecodeUtils.DecodeUS(dicomValue, 0, transferSyntax.UseBigEndian);
					break;
                case DICOMRepresentation.SS:
                    // The sign is extended before the cast, so -2 becomes 0xFFFFFFFE.
                    Value = (uint)DICOMDecodeUtils.DecodeSS(dicomValue, 0, transferSyntax.UseBigEndian);
					break;
				default:
					throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
		}
		

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation) {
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
			// Needs at least 4 bytes; any bytes after the first tag are ignored.
			if ( dicomValue == null || dicomValue.Length < 4 ) {
				throw new FailException("Nothing to Decode from.");
			}

            // Each element is two 16 bit values, which are
            //  signed on one machine, unsigned on another.
            // This code does not check this.
            // cast to int works OK acros signed-value -> bit-pattern for unsigned
            int a = dicomValue[0] & 0xFF;
            int b = dicomValue[1] & 0xFF;
            int c = dicomValue[2] & 0xFF;
            int d = dicomValue[3] & 0xFF;
            int e;
            // combine
            if (!useBigEndian) {
                // Little-endian AT: bytes 0x08 0x00 0x16 0x00 give 0x00080016, with the group in
                // the high half and the element in the low half.
                e = (a << 16) + (b << 24) + c + (d << 8);
            } else {
                e = (a << 24) + (b << 16) + (c << 8) + d;
            }
            Value = (uint)e;
		}
		
		private byte[] EncodeAT(bool useBigEndian) {
            // result of 4 bytes
            byte[] dicomValue = new byte[4];

            uint u = Value;
            if (!useBigEndian) {
                // This is the inverse of DecodeAT's little-endian layout, so the two round-trip.
                dicomValue[0] = (byte)((u & 0x00FF0000) >> 16);
                dicomValue[1] = (byte)((u & 0xFF000000) >> 24);
                dicomValue[2] = (byte)(u & 0x000000FF);
                dicomValue[3] = (byte)((u & 0x0000FF00) >> 8);
            } else { // big-endian
                dicomValue[0] = (byte)((u & 0xFF000000) >> 24);
                dicomValue[1] = (byte)((u & 0x00FF0000) >> 16);
                dicomValue[2] = (byte)((u & 0x0000FF00) >> 8);
                dicomValue[3] = (byte)(u & 0x000000FF);
            }
            return dicomValue;
		}


        private byte[] EncodeDSIS(IDICOMUnicodeCodec codec) {
            // convert to System.String
            string intString = Value.ToString();
            // to workable string
            byte[] dicomValue = codec.StringToDicomBytes(intString, (byte)' ', /*strInTryPart*/ false, false);
            return dicomValue;
        }


        private byte[] EncodeInteger(bool useBigEndian) {
            // result of 4 bytes
            byte[] dicomValue = new byte[4];

            // for integer types, like UL and SL
            // -- just move 4 bytes and use DICOM byte-order
            uint u = Value;
            // push value to byte-array
            if (!useBigEndian) {
                // Low byte first. For example, 0x000001F4 (500) becomes F4 01 00 00.
                dicomValue[0] = (byte)(u & 0x000000FF);
                dicomValue[1] = (byte)((u & 0x0000FF00) >> 8);
                dicomValue[2] = (byte)((u & 0x00FF0000) >> 16);
                dicomValue[3] = (byte)((u & 0xFF000000) >> 24);
            } else {
                dicomValue[0] = (byte)((u & 0xFF000000) >> 24);
                dicomValue[1] = (byte)((u & 0x00FF0000) >> 16);
                dicomValue[2] = (byte)((u & 0x0000FF00) >> 8);
                dicomValue[3] = (byte)(u & 0x000000FF);
            }
            return dicomValue;
        }
	}
    
    
    /// <summary>
    /// DICOMVRApplicationEntityAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR AE and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRApplicationEntityAttributeValueVerifier : IDICOMDataAttributeVerifier {
        
        // Error messages
        private const string incorrectLengthMsg = "AE attribute value with length greater than maximum of 16";
        private const string inclControlCharMsg = "AE attribute value includes one of control characters LF, FF, CR, ESC";
        private const string noNameSpecifiedMsg = "AE attribute value specifies no Name (16 spaces only)";
        private const string notAStringMsg = "AE attribute value not of type 'IString'";
        
        // ECMA-8 control chars
        private const int ESC = 0x1B; //Exculusion of Escape E
        
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        #region IDataAttributeVerifier Members

        /// <summary>
        /// These verifiers accept every input and never set lastErrorMessage, so LastErrorMessage
        /// stays null.
        /// </summary>
        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    

    /// <summary>
    /// DICOMVRCodeStringAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR CS and DORLELIO VR VisibleString
    /// </summary>
    public class DICOMVRCodeStringAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "Code string attribute value with length greater than maximum of 16";
        private const string notAllowedCharMsg = "Code string attribute value contains a not allowed character";
        private const string notAStringMsg = "Code string attribute value not of type 'IString'";
    
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        #region IDataAttributeVerifier Members

        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    
    
    /// <summary>
    /// DICOMVRDateAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR DA and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRDateAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "Date attribute value with length unequal of 8";
        private const string incorrectFormatMsg = "Date attribute value not of format 'yyyymmdd'";
        private const string notAStringMsg = "Date attribute value not of type 'IString'";
    
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;

        #region IDataAttributeVerifier Members

        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    
    
    /// <summary>
    /// DICOMVRDateTimeAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR DT and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRDateTimeAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "DateTime string attribute value with length > maximum of 26";
        private const string incorrectFormatMsg = "DateTime attribute value not of format 'CCYYMMDDHHMMSS.FFFFFF&ZZZZ'";
        private const string notAStringMsg = "DateTime attribute value not of type 'IString'";
    
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        #region IDataAttributeVerifier Members

        public bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    
    /// <summary>
    /// DICOMVRNumericStringAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR DS, IS and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRNumericStringAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "Numeric string attribute value with length Greater than maximum of ";
        private const string numberFormatMsg = "Numeric string attribute value contains a format error";
        private const string notAllowedCharMsg = "Numeric string attribute value contains a not allowed character";
        private const string notAStringMsg = "Numeric string attribute value not of type 'IString'";
    
        /// <summary>
        /// These values are stored but not read by the shown VerifyValue methods.
        /// </summary>
        int maxSize;
        bool floatingPointAllowed;
        
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theMaxSize">length constraint of an attribute value</param>
        /// <param name="theFloatAllowed">defines wether floating points are alowed</param>
        public DICOMVRNumericStringAttributeValueVerifier(int theMaxSize, bool theFloatAllowed) {
            maxSize = theMaxSize;
            floatingPointAllowed = theFloatAllowed;
        }
        #region IDataAttributeVerifier Members

        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    
    
    /// <summary>
    /// DICOMVRPatientAgeAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR AS and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRPatientAgeAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "Patient age attribute value with length unequal of 4";
        private const string incorrectUnitMsg = "Patient age attribute value with unsupported unit: ";
        private const string incorrectNumbersMsg = "Patient age attribute value not starting with 3 digits";
        private const string notAStringMsg = "Patient age attribute value not of type 'IString'";
    
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        #region IDataAttributeVerifier Members

        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
    
    /// <summary>
    /// DICOMVRPersonNameAttributeValueVerifier is a verifier
    /// for attribute values with DICOM VR PN and DORLELIO VR IDString
    /// </summary>
    public class DICOMVRPersonNameAttributeValueVerifier : IDICOMDataAttributeVerifier {
    
        // Supported error messages
        private const string incorrectLengthMsg = "Person Name attribute value component with length Greater than maximum of 64";
        private const string notAllowedCharMsg = "Person Name attribute value contains a not allowed character";
        private const string formatMSG = "Person Name attribute value contains a format error";
        private const string notAStringMsg = "Person Name attribute value not of type 'IString'";
        
        /// <summary>
        /// Error message
        /// </summary>
        private String lastErrorMessage;
        
        #region IDataAttributeVerifier Members

        public virtual bool VerifyValue(IDataAttributeValue attributeValue) {
            return true;
        }

        public virtual bool VerifyValue(byte[] attributeValue) {
            return true;
        }


        public virtual string LastErrorMessage {
            get { 
                return lastErrorMessage;
            }
        }
        #endregion
    }
}
