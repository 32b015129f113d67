using System;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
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
	/// DICOM String Attribute Value.
	/// </summary>
	public class DICOMStringAttributeValue : MarshalByRefObject, IString, IDICOMDataAttributeValue
		{
        /// <summary>
        /// Constructor
        /// </summary>
		public DICOMStringAttributeValue()
			{
            // Starting from an empty string rather than null keeps Size and Encode usable before
            // any value is set.
            val = "";
			}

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
			// A null argument is taken to rank below any value, so this side always wins as First,
			// even when its own string is empty.
			if (compareValue == null)
				{
				return CompareResult.First;
				}
			try
				{
				// Only IString values can be compared; any other type raises InvalidCastException,
				// which is rewrapped as FailException below.
				IString argument = (IString) compareValue;
				return CompareUtil.Compare(val, argument.Value);
				}
			catch(InvalidCastException e)
				{
                throw new FailException("Unequal compare types", e);
				}
			}

        /// <summary>
        /// In the case of a null input, the instance is not initialized.
        /// </summary>
        /// <exception cref="FailException">if the value types are not equal.</exception>
        /// <param name="dataAttributeValue">Value to construct from.</param>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
			{
			// A null source leaves the current value untouched instead of clearing it.
			if(dataAttributeValue == null)
				{
				return;
				}
			try
				{
				// The cast comes before the assignment, so a source of the wrong type leaves val
				// as it was.
				IString argument = (IString) dataAttributeValue;
				val = argument.Value;
				}
			catch(InvalidCastException e)
				{
                throw new FailException("The type is not equal to this data attribute value", e);
				}
			}

        /// <summary>
        /// Returns the nr of elements, = 1.
        /// </summary>
        public virtual int NrOfElements 
			{
			get 
				{
				return 1;
				}
			}

        /// <summary>
        /// Returns the string value.
        /// </summary>
        public virtual string Value 
			{
			get 
				{
				return val;
				}
			set
				{
				val = value;
				}
			}

        /// <summary>
        /// Returns the length of the string.
        /// </summary>
        public virtual int Size
            {
            get
                {
                // Size counts UTF-16 characters, not encoded bytes, so it can differ from the
                // length that Encode returns.
                return val.Length;
                }
            }

        /// <summary>
        /// Creates an copy. Create an instance of the same object type, 
        /// using DataAttributValueDAP.InitFrom() of itself.
        /// </summary>
        /// <returns>
        /// new instance of type IDataAttributeValue.
        /// </returns>
		public virtual IDataAttributeValue Copy()
			{
            IDataAttributeValue result = null;
            try
                {
                // CreateInstance needs a public parameterless constructor on the runtime type, so
                // subclasses must keep one or Copy returns null.
                result = (IDataAttributeValue) Activator.CreateInstance(this.GetType());
                result.InitFrom(this);
                }
			catch (Exception)
				{
                // Any failure while creating or copying is swallowed and reported as a null
                // result, not as an exception.
                return null;
				}
			
			return result;
			}

		public override string ToString()
			{
			return DAIToString.ComposeStringAttributeValueToString(this);
			}

        /// <summary>
        /// This method decodes an array of bytes in DICOM format to a String data attribute.  
        /// this.Value will equal dicomValue.
        /// </summary>
        /// <param name="dicomValue">a n array of bytes containing the DICOM value</param>      
        /// <param name="dataDictionary">a DataDictionary to further specify the attribute value</param>
        /// <param name="offsetInStream">offset in the stream to keep track</param> 
        /// <param name="transferSyntax">DICOM Transfer Syntax</param> 
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
			{
            // The codec comes from the transfer syntax, so the same bytes may decode differently
            // under another syntax.
            IDICOMUnicodeCodec unicodeCodec = transferSyntax.DICOMUnicodeCodec;
            switch(actualDicomRepresentation)
                {
                case DICOMVR.UI:
                // UI values are padded with a NUL byte and are never leading-trimmed or read with
                // the specific character set.
                DecodePadded(dicomValue, actualDicomRepresentation, false, (byte)0x00, false, false, unicodeCodec);
                break;

                case DICOMVR.AE: // Fall through
                case DICOMVR.CS: // Fall through
                case DICOMVR.DS: // Fall through
                case DICOMVR.IS:
                // AE, CS, DS and IS also drop leading spaces; the other space-padded
                // representations keep them.
                DecodePadded(dicomValue, actualDicomRepresentation, true, (byte)0x20, false, false, unicodeCodec);
                break;

                case DICOMVR.AS: // Fall through
                case DICOMVR.DA: // Fall through
                case DICOMVR.DT: // Fall through
                case DICOMVR.TM:
                DecodePadded(dicomValue, actualDicomRepresentation, false, (byte)0x20, false, false, unicodeCodec);
                break;

                case DICOMVR.LO: // Fall through
                case DICOMVR.LT: // Fall through
                case DICOMVR.SH: // Fall through
                case DICOMVR.ST: // Fall through
                case DICOMVR.UT:
                // Only free-text representations and PN are read with the specific character set;
                // the rest are decoded without it.
                DecodePadded(dicomValue, actualDicomRepresentation, false, (byte)0x20, false, true, unicodeCodec);
                break;

                case DICOMVR.PN:
                // PN is the only representation decoded in person-name mode.
                DecodePadded(dicomValue, actualDicomRepresentation, false, (byte)0x20, true, true, unicodeCodec);
                break;

                default:
                // Any representation not listed is rejected, even if the codec itself could handle
                // it.
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            }

        /// <summary>
        /// This method encodes an IDICOMDataAttribute to an array of bytes in DICOM format.  
        /// The resulting array will equal this.Value.
        /// </summary>
        /// <returns> 
        /// Return value is the array of bytes with DICOM format.
        /// </returns>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
			{
            byte[] result = null;

            IDICOMUnicodeCodec unicodeCodec = transferSyntax.DICOMUnicodeCodec;

            // The pad byte and flags must stay in step with the matching Decode case, or a value
            // will not survive an encode and decode round trip.
            switch (dicomRepresentation)
			    {
                case DICOMVR.UI:
                result = EncodePadded((byte)0x00, false, false, unicodeCodec);
                break;

                case DICOMVR.LO: // Fall through
                case DICOMVR.LT: // Fall through
                case DICOMVR.SH: // Fall through
                case DICOMVR.ST: // Fall through
                case DICOMVR.UT:
                result = EncodePadded((byte)0x20, false, true, unicodeCodec);
                break;

                case DICOMVR.PN:
                result = EncodePadded((byte)0x20, true, true, unicodeCodec);
                break;

                case DICOMVR.AE: // Fall through
                case DICOMVR.AS: // Fall through
                case DICOMVR.CS: // Fall through
                case DICOMVR.DA: // Fall through
                case DICOMVR.DS: // Fall through
                case DICOMVR.DT: // Fall through
                case DICOMVR.IS: // Fall through
                case DICOMVR.TM:
                result = EncodePadded((byte)0x20, false, false, unicodeCodec);
                break;

                default:
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            return result;
            }
            

        /// <summary>
        /// Converts the DICOM bytes to the string value.
        /// </summary>
        private void DecodePadded(byte[] dicomValue, 
                                  int dicomRepresentation, 
                                  bool skipLeading,
                                  byte padByte,
                                  bool personName,
                                  bool useSpecificCharacterSet,
                                  IDICOMUnicodeCodec codec)
            {
            // A null array is rejected, while an empty array is passed on to the codec.
            if (dicomValue == null)
                {
                throw new FailException("Nothing to Decode from.");    
                } 
            
            int trimMode;
            // The lookup table is indexed by the representation code; codes beyond its end fall
            // back to no trimming, not to an error.
            if(dicomRepresentation < DICOMUnicodeCodecConstants.dicomVRtoTrimMode.Length)
                {
                trimMode = DICOMUnicodeCodecConstants.dicomVRtoTrimMode[dicomRepresentation];
                }
            else
                {
                trimMode = DICOMTrimMode.NoTrim;
                }

            string resultString = codec.DicomBytesToString(
                                                    dicomValue, 
                                                    trimMode, 
                                                    skipLeading, 
                                                    padByte, 
                                                    personName,
                                                    useSpecificCharacterSet);

            // Only DA and TM are converted after decoding; DT is kept exactly as the codec
            // returned it.
            if(dicomRepresentation == DICOMVR.DA)
                {
                resultString = DateTimeUtil.ConvertDate(resultString);
                }
            else if(dicomRepresentation == DICOMVR.TM)
                {
                resultString = DateTimeUtil.ConvertTime(resultString);
                }

            Value = resultString;
            }  

        /// <summary>
        /// Converts the value to DICOM format
        /// </summary>
        /// <returns>Encoded value of SpecificCharacterSet in DICOM format.</returns>
        private byte[] EncodePadded(byte padByte,
                                    bool personName,
                                    bool useSpecificCharacterSets,
                                    IDICOMUnicodeCodec codec)
            {
            // Reading through the virtual property lets a subclass override supply the value to
            // encode.
            String myValue = Value;

            // Value can become null through its setter, so null is checked here, just before
            // encoding.
            if(myValue == null)
                {
                throw new FailException("Nothing to Encode.");    
                }
            
            byte[] result = codec.StringToDicomBytes(myValue, padByte, personName, useSpecificCharacterSets);
            return result;
            }  

        #region protected members
        protected string val;
        #endregion protected members
    }
}
