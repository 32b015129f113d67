namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    using System;
    using System.Globalization;
    using System.Text;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    /// <summary>
    /// This class is the DICOM implementation for the Double Attribute Value.
    /// </summary>
    public class DICOMDoubleAttributeValue : MarshalByRefObject, IDouble, IDataAttributeValue,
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
        /// The Actual value.
        /// </summary>
        protected double val;

        /// <summary>
        /// Constructs a new value with no value
        /// </summary>
        public DICOMDoubleAttributeValue()
        {
            // A new instance already holds 0.0; there is no uninitialized state, so every member
            // works at once.
            val = 0.0;
        }

        /// <summary>
        /// Compares this value with the specified value, which must also implement IDouble.
        /// Comparing between null or non-initialized values are also allowed.
        /// The values are considered equal if
        /// - they are both null or un-initialized or
        /// - they are both equal (using the equals function defined for the primitive used in
        /// this AttributeValue)
        /// </summary>
        /// <param name="compareValue">The attribute value to compare this value with.</param>
        /// <returns>Zero if the values are considered equal; a value less then zero only when this
        /// is 'assumed/defined' to be less then the specified value or a value greater then zero
        /// only when this is
        /// assumed/defined to be greater then the specified value.</returns>
        /// <exception cref="FailException">Thrown when the data attribute values are
        /// incompatible.</exception>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue == null)
            {
                // Unlike the array class, null always compares as less than this value, even when
                // it holds 0.0.
                return CompareResult.GREATER;
            }

            try
            {
                // A value that is not an IDouble fails the cast and is reported as a
                // FailException.
                double compareWith = ((IDouble)compareValue).Value;
                return EvvaVex.Private.Base.Utilities.DataAccess.CompareUtil.Compare(val, compareWith);
            }
            catch (InvalidCastException ice)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Unequal compare types", ice);
            }
        }

        /// <summary>
        /// Initializes this attribute instance with the given data attribute value.
        /// If the passed in value is null, then no action is taken.
        /// </summary>
        /// <param name="dataAttributeValue">The data attribute value used to initialize
        /// the instance with, can be null</param>
        /// <exception cref="FailException">Thrown when an illegal conversion was
        /// attempted.</exception>
        public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
        {
            // A null source leaves the current value unchanged, which for a fresh copy is 0.0.
            if (dataAttributeValue == null)
            {
                return;
            }

            try
            {
                val = ((IDouble)dataAttributeValue).Value;
            }
            catch (InvalidCastException ice)
            {
                throw new EvvaVex.Public.Exceptions.FailException("The type is not equal to this data attribute value", ice);
            }
        }

        /// <summary>
        /// Gets the number of elements this data attribute value holds, which is always one.
        /// </summary>
        /// <returns>The number of elements in this attribute instance.</returns>
        public virtual int NrOfElements
        {
            get
            {
                // Always a single value, whatever was decoded.
                return 1;
            }
        }

        /// <summary>
        /// Gets or sets the value of this instance.
        /// </summary>
        /// <returns>The double value of this instance.</returns>
        public virtual double Value
        {
            get { return val; }
            set { val = value; }
        }

        /// <summary>
        /// The size in bytes of the instance of this data-type.
        /// </summary>
        public virtual int Size
        {
            get
            {
                // Fixed at the FD size even when the value is encoded as text.
                return 8;
            }
        }
        
        /// <summary>
        /// Copies the content of this instance into a new instance of the same type.
        /// If something goes wrong while creating the new instance null will be returned.
        /// </summary>
        /// <returns>A <I>copy</I> of this instance or <CODE>null</CODE> when something went
        /// wrong during the instantiating of the new instance.</returns>
        public virtual IDataAttributeValue Copy()
        {
            IDataAttributeValue dstDataAttributeValue = null;
            try
            {
                // Use the metadata to determine the type of the object to create
                dstDataAttributeValue = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
            }
            catch (Exception) // attributevalue may not have an empty constructor
            {
                return null;
            }

            try
            {
                // Initialize the dst to what we are.
                dstDataAttributeValue.InitFrom(this);
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.FailException e)
            {
                // An InitFrom failure is only logged; the copy is still returned, holding 0.0.
                EvvaVex.Private.Base.Utilities.Logging.Log.LogStackTrace(LogEvent.unknown, e);
            }

            // Return this new deeply initialized DataAttributeValue to the client.
            return dstDataAttributeValue;
        }

        /// <summary>
        /// Converts this object to a string.
        /// </summary>
        /// <returns>A string containing the Attribute value</returns>
        public override string ToString()
        {
            return EvvaVex.Private.Base.Utilities.DataAccess.DAIToString.
                ComposeDoubleAttributeValueToString((IDouble)this);
        }

        /// <summary>
        /// Decodes a DICOM value to the contents of this object.
        /// </summary>
        /// <param name="dicomValue">The dicomValue to decode into this attribute value
        /// instance.</param>
        /// <param name="dataDictionary">The optional Data Dictionary passed from the
        /// AttributeValueIO - to resolve e.g. an enum number to a string. It is allowed to be
        /// <CODE>null</CODE>.</param>
        /// <param name="offsetInStream">The offset in the stream.</param>
        /// <param name="transferSyntax">The transfer syntax used to decode.</param>
        /// <param name="actualDICOMRepresention">The actual representation used for this dicom
        /// Value.</param>
        public virtual void Decode(
            byte[] dicomValue,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary dataDictionary,
            int offsetInStream,
            Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMTransferSyntax transferSyntax,
            int actualDICOMRepresention)
        {
            // No null check precedes the binary cases, so a null array reaches the decode helpers
            // directly; only the text path checks for null.
            switch (actualDICOMRepresention)
            {
                // DSIS
                case DicomVrDS:
                case DicomVrIS:
                    DecodeDSIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
                    break;

                // FD
                case DicomVrFD:
                    // Only the first 8 bytes are read; any further elements in a multi-valued
                    // field are ignored.
                    this.Value = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeFD(
                        dicomValue, 0, transferSyntax.UseBigEndian);
                    break;

                // SL
                case DicomVrSL:
                    // Only the first 4 bytes are read; extra values are ignored.
                    this.Value = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeSL(
                        dicomValue, 0, transferSyntax.UseBigEndian);
                    break;

                // UL
                case DicomVrUL:
                    this.Value = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeUL(
                        dicomValue, 0, transferSyntax.UseBigEndian);
                    break;

                // FL
                case DicomVrFL:
                    this.Value = EvvaVex.Private.Connectivity.Utilities.DICOMDecodeUtils.DecodeFL(
                        dicomValue, 0, transferSyntax.UseBigEndian);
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
        /// passed from the AttributeValueIO - may be needed to resolve e.g. an string to a
        /// enum number.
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
            // As in the array class, only DS, IS and FD can be written, though FL, SL and UL can
            // be read.
            byte[] retVal = null;
            switch (dicomRepresentation)
            {
                // DSIS
                case DicomVrDS:
                    retVal = EncodeDSIS(transferSyntax.DICOMUnicodeCodec, false);
                    break;

                case DicomVrIS:
                    retVal = EncodeDSIS(transferSyntax.DICOMUnicodeCodec, true);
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

        /// <summary>
        /// Helper method to decode a dicom string value to a double value.
        /// </summary>
        /// <param name="dicomValue">The input value to decode the value from</param>
        /// <param name="codec">The DICOM codec used to decode the DICOM Char String to a
        /// string</param>
        /// <exception cref="FailException">Thrown when the DORLELIO double type could
        /// not be decoded into an double value.</exception>
        private void DecodeDSIS(byte[] dicomValue,
            Zentevik.EvvaVex.Private.Interfaces.Dicom.IDICOMUnicodeCodec codec)
        {
            if (dicomValue == null)
            {
                throw new EvvaVex.Public.Exceptions.FailException("Nothing to Decode from.");
            }

            // actual conversion code
            string stringValue = codec.DicomBytesToString(dicomValue, 0, true, 32, false, false);
            EvvaVex.Private.Base.DataAccess.Streamer.SimpleStringParser dsis =
                new EvvaVex.Private.Base.DataAccess.Streamer.SimpleStringParser(stringValue);
            try
            {
                Value = dsis.GetDouble();
            }
            catch (Exception e)
            {
                // Any parse failure is wrapped with the original exception type name as the
                // message; Value is left as it was.
                throw new EvvaVex.Public.Exceptions.FailException(
                    e.GetType().FullName, e);
            }
        }

        /// <summary>
        /// Encodes the value to String (based on the code page of the codec).
        /// </summary>
        /// <param name="codec">The DICOM codec used to encode the StringValue to a byte array</param>
        /// <param name="isInt">Indicates whether to check on IS the other check is DS</param>
        /// <returns>The encoded string value as a byte array.</returns>
        private byte[] EncodeDSIS(EvvaVex.Private.Interfaces.Dicom.IDICOMUnicodeCodec codec,
            bool isInt)
        {
            // The round-trip form is computed first, but on the IS path it is replaced.
            string dummyString = Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (isInt)
            {
                dummyString = ConformToDicomIS(Value);
            }
            else
            {
                dummyString = ConformToDicomDS(dummyString);
            }

            byte[] retVal = codec.StringToDicomBytes(dummyString, 32, false, false);

            return retVal;
        }

        /// <summary>
        /// Encodes the value to a byte stream.
        /// </summary>
        /// <param name="useBigEndian">Indicates whether to decode as big endian or not,
        /// if not then little endian is used.</param>
        private byte[] EncodeFD(bool useBigEndian)
        {
            long longValue = 0;

            if (Double.IsNaN(Value))
            {
                // All NaN payloads are written as this one fixed pattern.
                longValue = unchecked((long)0x7FF8000000000000);
            }
            else
            {
                longValue = Zentevik.EvvaVex.Private.Connectivity.Utilities.BitsConverter.DoubleToLongBits(Value);
            }

            byte[] retVal = new byte[8];

            // Little endian puts the low byte at index 0; big endian mirrors the order.
            if (!useBigEndian)
            {
                retVal[0] = (byte)(longValue & 0xFF);
                retVal[1] = (byte)((longValue & 0xFF00) >> 8);
                retVal[2] = (byte)((longValue & 0xFF0000) >> 16);
                retVal[3] = (byte)((longValue & 0xFF000000) >> 24);
                retVal[4] = (byte)((longValue & 0xFF00000000) >> 32);
                retVal[5] = (byte)((longValue & 0xFF0000000000) >> 40);
                retVal[6] = (byte)((longValue & 0xFF000000000000) >> 48);
                // The mask needs unchecked because it is out of range for a signed long; the byte
                // cast discards the sign bits left by the arithmetic shift.
                retVal[7] = (byte)((longValue & unchecked((long) 0xFF00000000000000)) >> 56);
            }
            else
            {
                retVal[0] = (byte)((longValue & unchecked((long) 0xFF00000000000000)) >> 56);
                retVal[1] = (byte)((longValue & 0xFF000000000000) >> 48);
                retVal[2] = (byte)((longValue & 0xFF0000000000) >> 40);
                retVal[3] = (byte)((longValue & 0xFF00000000) >> 32);
                retVal[4] = (byte)((longValue & 0xFF000000) >> 24);
                retVal[5] = (byte)((longValue & 0xFF0000) >> 16);
                retVal[6] = (byte)((longValue & 0xFF00) >> 8);
                retVal[7] = (byte)(longValue & 0xFF);
            }

            return retVal;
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
            int movePoint = 0;
            int moveCount = 0;

            // Strings up to 16 characters are kept as they are.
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
                        // The number of characters taken up by the point and the fraction digits.
                        movePoint = expPos - decimalPos;

                        // Only fraction digits are dropped; if the rest still reaches 16
                        // characters the value is rejected.
                        if ((valLength - movePoint) < 16)
                        {
                            // Characters kept after the point; e.g. length 20 with point at 1 and
                            // 'E' at 17 gives 16 - 4 = 12 kept characters before the exponent, 16
                            // in total.
                            moveCount = 16 - (valLength - movePoint);
                            StringBuilder newString = new StringBuilder(20);

                            // like substring but end point to end point, here the end point is to be moved
                            newString.Append(stringValue.Substring(0, decimalPos + moveCount));
                            newString.Append(stringValue.Substring(expPos, valLength - expPos)); //// valLength
                                // - expPos gives the starting point, but we need from expPos
                            stringValue = newString.ToString();
                        }
                        else
                        {
                            EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown,
                                "Length of Value greater than 16 bytes.");
                            throw new EvvaVex.Public.Exceptions.FailException(
                                "Length of Value greater than 16 bytes");
                        }
                    }
                    else
                    {
                        // Plain decimal form is truncated to 16 characters, not rounded.
                        stringValue = stringValue.Substring(0, 16);
                    }
                }
                else
                {
                    // Over-long strings without a point cannot be trimmed and are rejected.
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
            // Only whole values get past this parse; a fraction, NaN or infinity throws here
            // before any length check.
            long valueLong = long.Parse(valueDouble.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            int intLength = valueLong.ToString().Length;

            // as per DICOM it should be smaller or equal to 12 bytes
            if (intLength <= 12)
            {
                // The invariant-culture double text is returned, not the parsed long; the length
                // limit counts a leading minus sign.
                return Convert.ToString(Value, CultureInfo.InvariantCulture);
            }

            EvvaVex.Private.Base.Utilities.Logging.Log.LogNonRecoverableError(LogEvent.unknown,
                "Length of Value greater than 12 bytes.");
            throw new EvvaVex.Public.Exceptions.FailException(
                "Length of Value greater than 12 bytes");
        }
    }
}
