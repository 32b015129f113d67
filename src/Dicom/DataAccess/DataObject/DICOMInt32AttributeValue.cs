using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// Base class for all the IDataAttributeValue Int32 implementation classes that can encode/decode themselv to/from a DICOM value
    /// </summary>
    public class DICOMInt32AttributeValue : MarshalByRefObject, IInt32, IDataAttributeValue, Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataAttributeValue, IDICOMDataAttributeValue
    {
        #region Private vars
        /// <summary>
        /// Private member variable to store the element data.
        /// </summary>
        protected int val;
        #endregion //Private vars
        #region Constructor/Destructor
        /// <summary>
        /// constructor
        /// </summary>
        /// <pre>none</pre>
        /// <post>none</post>
        public DICOMInt32AttributeValue()
            : base()
        {
            // There is no not-initialized state, so the value is usable as 0 straight away.
            val = 0;
        }
        #endregion //Constructor/Destructor
        #region Public methods

        /// <summary>
        /// Implements IDataAttributeValue.Compare(). Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            if (compareValue == null)
			{
				// Null is always Greater, even when the value is 0.
				return CompareResult.Greater;
			}
            try
            {
                // The other side must implement IInt32. Any other type surfaces as FailException.
                int compareObject = ((IInt32)compareValue).Value;
                return CompareUtil.Compare(val, compareObject);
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
            // A null source leaves the current value unchanged. Unlike the array class, it does
            // not throw when called twice.
            if (dataAttributeValue == null)
            {
                return;
            }
            try
            {
                val = ((IInt32)dataAttributeValue).Value;
            }
            catch (InvalidCastException e)
            {
                throw new FailException("The type is not equal to this data attribute value", e);
            }
        }

        /// <summary>
        /// Impelements IDataAttributeValue.NrOfElements. Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual int NrOfElements
        {
            get
            {
                // This is always 1, because the class holds exactly one value.
                return 1;
            }
        }

        /// <summary>
        /// Implements IInt32.Value. Please refer to the IInt32 for the description.
        /// </summary>
        public virtual int Value
        {
            get { return val; }
            set { val = value; }
        }

        /// <summary>
        /// Implements IInt32.Size. Please refer to the IInt32 for the description.
        /// </summary>
        public virtual int Size
        {
            get
            {
                // Always 4 bytes, the same as one SL or UL value.
                return (int)CONSTANTS.SIZE.UINT32;
            }
        }

        /// <summary>
        /// Implements IDataAttributeValue.Copy(). Please refer to the IDataAttributeValue for the description.
        /// </summary>
        public virtual IDataAttributeValue Copy()
        {
            IDataAttributeValue newObject = null;
            try
            {
                // A missing parameterless constructor and a failing InitFrom both give null here
                // rather than an exception.
                newObject = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
                newObject.InitFrom(this);
            }
            catch (Exception)
            {
                return null;
            }
            return newObject;
        }
        #endregion //Public methods
        #region Public Overrides
        /// <summary>
        /// Overrides Object.ToString(). Provides a (human readable) String representation of this attribute value.
        /// </summary>.
        public override String ToString()
        {
			return DAIToString.ComposeInt32AttributeValueToString(this);
        }
        #endregion //Public overrides
        #region IDICOMDataAttributeValue Members

        /// <summary>
        /// Implements IDICOMDataAttributeValue.Decode. Please refer to the IDICOMDataAttributeValue for the description.
        /// </summary>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
            // Only AT checks the stream length here. The other branches leave short or null input
            // to the decode helpers.
            switch (actualDicomRepresentation)
            {
                case CONSTANTS.VALUE_REPRESENTATION.AT:
                    DecodeAT(dicomValue
                        , transferSyntax.UseBigEndian
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.DS:
                    this.Value = DICOMDecodeUtils.DecodeDS(dicomValue
                        , transferSyntax.DICOMUnicodeCodec
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.IS:
                    this.Value = DICOMDecodeUtils.DecodeIS(dicomValue
                        , transferSyntax.DICOMUnicodeCodec
                        );
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SL:
                    // Only the first value, at offset 0, is read. Any later bytes are ignored.
                    this.Value = DICOMDecodeUtils.DecodeSL(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.UL:
                    // The result is narrowed to int before it is stored.
                    this.Value = (int)DICOMDecodeUtils.DecodeUL(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.US:
                    this.Value = DICOMDecodeUtils.DecodeUS(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SS:
                    this.Value = DICOMDecodeUtils.DecodeSS(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.FL:
                case CONSTANTS.VALUE_REPRESENTATION.FD:
                // Floating-point representations are not decoded into this integer.
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
        }

        /// <summary>
        /// Implements IDICOMDataAttributeValue.Encode. Please refer to the IDICOMDataAttributeValue for the description.
        /// </summary>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            byte[] encodedValue = null;

            // As in the array class, US and SS decode but cannot be encoded, so they reach the
            // default branch and throw.
            switch (dicomRepresentation)
            {
                case CONSTANTS.VALUE_REPRESENTATION.AT:
                    encodedValue = EncodeAT(transferSyntax.UseBigEndian);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.DS:
                case CONSTANTS.VALUE_REPRESENTATION.IS:
                    encodedValue = EncodeDSIS(transferSyntax.DICOMUnicodeCodec);
                    break;
                case CONSTANTS.VALUE_REPRESENTATION.SL:
                case CONSTANTS.VALUE_REPRESENTATION.UL:
                    encodedValue = EncodeInteger(transferSyntax.UseBigEndian);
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
        /// <param name="dicomValue">a byte stream containing the DICOM AttributeTag</param>
        /// <param name="useBigEndian">wheeler to use BigEndian(=true) or LittleEndian(=false) byte order</param>
        private void DecodeAT(byte[] dicomValue, bool useBigEndian)
        {
            // At least 4 bytes are required for one tag. Extra bytes are ignored.
            if ((dicomValue == null) || (dicomValue.Length < 4))
            {
                throw new FailException("Nothing to Decode from.");
            }

            int val;

            // The mask stops sign extension, so each part stays in 0..255.
            int part0 = (int)dicomValue[0] & 0xff;
            int part1 = (int)dicomValue[1] & 0xff;
            int part2 = (int)dicomValue[2] & 0xff;
            int part3 = (int)dicomValue[3] & 0xff;

            if (!useBigEndian)
            {
                // The group comes first and each half is stored low byte first. For example, 10 00
                // 20 00 give 0x00100020.
                val = (part0 << 16) + (part1 << 24) + part2 + (part3 << 8);
            }
            else
            {
                val = (part0 << 24) + (part1 << 16) + (part2 << 8) + part3;
            }

            this.Value = val;
        }

        /// <summary>
        /// Encode a DORLELIO byte stream to DICOM byte stream representatie of the AT type.
        /// </summary>
        /// <param name="useBigEndian">Determines if BigEndian(=true) or LittelEndian(=false) should be used in byte ordering </param>
        /// <result>DICOM byte stream representation.</result>
        private byte[] EncodeAT(bool useBigEndian)
        {
            byte[] encodedValue = new byte[(int)CONSTANTS.SIZE.INT32];

            if (!useBigEndian)
            {
                // This mirrors DecodeAT. For example, 0x00100020 gives 10 00 20 00.
                encodedValue[0] = (byte)((this.Value & 0x00ff0000) >> 16);
                encodedValue[1] = (byte)((this.Value & 0xff000000) >> 24);
                encodedValue[2] = (byte)(this.Value & 0x000000ff);
                encodedValue[3] = (byte)((this.Value & 0x0000ff00) >> 8);
            }
            else
            {
                encodedValue[0] = (byte)((this.Value & 0xff000000) >> 24);
                encodedValue[1] = (byte)((this.Value & 0x00ff0000) >> 16);
                encodedValue[2] = (byte)((this.Value & 0x0000ff00) >> 8);
                encodedValue[3] = (byte)(this.Value & 0x000000ff);
            }

            return encodedValue;
        }

        /// <summary>
        /// Encode a DORLELIO byte stream to DICOM byte stream representatie of the DS or IS type.
        /// </summary>
        /// <param name="codec">the codec used to encode.</param>
        /// <result>DICOM byte stream representation.</result>
        private byte[] EncodeDSIS(IDICOMUnicodeCodec codec)
        {
            // The value is written as plain decimal text, which is valid for both DS and IS.
            string parsedString = Convert.ToString(this.Value);
            return codec.StringToDicomBytes(
                parsedString
                , (byte)' '
                , false // do not update the length of the dicomValue byte array 
                , false // do not egalise the length of the dicomValue of code values
                );
        }
        /// <summary>
        /// Encode a DORLELIO byte stream to DICOM byte stream representatie of the integer type.
        /// </summary>
        /// <param name="useBigEndian">Determines if BigEndian(=true) or LittelEndian(=false) should be used in byte ordering </param>
        /// <result>DICOM byte stream representation.</result>
        private byte[] EncodeInteger(bool useBigEndian)
        {
            byte[] encodedValue = new byte[(int)CONSTANTS.SIZE.INT32];

            if (!useBigEndian)
            {
                // In little endian, 0x01020304 is written as 04 03 02 01.
                encodedValue[0] = (byte)(this.Value & 0x000000ff);
                encodedValue[1] = (byte)((this.Value & 0x0000ff00) >> 8);
                encodedValue[2] = (byte)((this.Value & 0x00ff0000) >> 16);
                encodedValue[3] = (byte)((this.Value & 0xff000000) >> 24);
            }
            else
            {
                // In big endian, 0x01020304 is written as 01 02 03 04.
                encodedValue[0] = (byte)((this.Value & 0xff000000) >> 24);
                encodedValue[1] = (byte)((this.Value & 0x00ff0000) >> 16);
                encodedValue[2] = (byte)((this.Value & 0x0000ff00) >> 8);
                encodedValue[3] = (byte)(this.Value & 0x000000ff);
            }
            return encodedValue;
        }
        #endregion //Private methods
    }
}
