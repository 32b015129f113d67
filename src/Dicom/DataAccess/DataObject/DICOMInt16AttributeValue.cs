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

    /// <summary>
    /// This class represents a DICOM Int16AttributeValue. It implements the IDataAttributeValue and IInt16 interfaces.
    /// </summary>
    public class DICOMInt16AttributeValue : MarshalByRefObject, IInt16, IPkgDataAttributeValue, IDICOMDataAttributeValue
    {
        /// <summary>
        /// The value
        /// </summary>
        protected short val; 
       
        /// <summary>
        /// Constructor
        /// </summary>
        public DICOMInt16AttributeValue()
        {
            this.val = 0;
        }

        #region IDataAttributeValue methods
        /// <summary>
        /// Compares this with another object (of the same type)
        /// Even though the latter parameter declared as IDataAttributeValue, it must be of this same type
        /// </summary>
        /// <param name="compareValue"> IDataAttributeValue (of same type as this)</param>
        /// <returns>the result of the compare (<see cref="CompareResult"/>)</returns>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            // Unlike the array type, a null compare value is always Different, even for the
            // default value 0.
            if (compareValue == null)
            {
                return CompareResult.CompareResultDifferent;
            }

            try
            {
                // A compare value that is not IInt16 ends up in the catch below.
                short compareData = ((IInt16)compareValue).Value;

                return CompareUtil.Compare(this.val, compareData);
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
            // this handles the case where a DataAttribute has an Item but no Attributes
            if (dataAttributeValue == null)
            {
                // A null source leaves the current value, 0 after construction, unchanged and
                // reports no error.
                return;
            }

            try
            {
                this.val = ((IInt16)dataAttributeValue).Value;
            }
            catch (InvalidCastException e)
            {
                throw new FailException("The type is not equal to this data attribute value", e);
            }
            
        }
        #endregion

        #region IInt16 methods
        /// <summary>
        /// Gets the number of elements.
        /// </summary>
        /// <value>The number of elements.</value>
        public virtual int NrOfElements
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Gets or sets the value of the word
        /// </summary>
        /// <value>The value.</value>
        public virtual short Value
        {
            get
            {
                return this.val;
            }

            set
            {
                this.val = value;
            }
        }
        #endregion

        #region IDataAttributeValue methods
        /// <summary>
        /// Gets the size (in bytes).
        /// </summary>
        /// <value>The size in bytes.</value>
        public virtual int Size
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Copying the data attribute value into a newly constructed instance of the same type
        /// </summary>
        /// <returns>The copied instance</returns>
        public virtual IDataAttributeValue Copy()
        {
            IDataAttributeValue attributeValue = null;
            
            try
            {
                // Creation and InitFrom failures both give null instead of an exception.
                attributeValue = (IDataAttributeValue)Activator.CreateInstance(this.GetType());
                attributeValue.InitFrom(this);
            }
            catch (Exception)
            {
                return null;
            }

            return attributeValue;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Returns the String value of this DataAttributeValue
        /// </summary>
        /// <returns>String value</returns>
        public override string ToString()
        {
            return DAIToString.ComposeInt16AttributeValueToString(this);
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
            try
            {
                switch (actualDicomRepresentation)
                {
                    case (int)VR_Enum.VR_DS:
                        // Text and 32-bit forms are narrowed with a checked cast, so out-of-range
                        // values throw and become a FailException below.
                        this.Value = checked((short)(DICOMDecodeUtils.DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec)));
                        break;
                    case (int)VR_Enum.VR_IS:
                        this.Value = checked((short)(DICOMDecodeUtils.DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec)));
                        break;
                    case (int)VR_Enum.VR_SS:
                    case (int)VR_Enum.VR_SS_NATIVE:
                        this.Value = DICOMDecodeUtils.DecodeSS(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;
                    case (int)VR_Enum.VR_US:
                        // Unchecked: US values above 32767 wrap, e.g. 65535 becomes -1, which
                        // encodes back to the same two bytes.
                        this.Value = (short)DICOMDecodeUtils.DecodeUS(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;
                    case (int)VR_Enum.VR_UL:
                        this.Value = checked((short)DICOMDecodeUtils.DecodeUL(dicomValue, 0, transferSyntax.UseBigEndian));
                        break;
                    case (int)VR_Enum.VR_SL:
                        this.Value = checked((short)DICOMDecodeUtils.DecodeSL(dicomValue, 0, transferSyntax.UseBigEndian));
                        break;
                    default:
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
            // Only 16-bit representations can be encoded; every other one is rejected before any
            // bytes are produced.
            switch (dicomRepresentation)
            {
                case (int)VR_Enum.VR_US:
                case (int)VR_Enum.VR_SS:
                case (int)VR_Enum.VR_SS_NATIVE:
                    // OK
                    break;
                default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }

            byte[] encoding = new byte[2];

            if (!transferSyntax.UseBigEndian)
            {
                // Low byte first for little endian, e.g. 0x1234 becomes 34 12; big endian writes
                // 12 34.
                encoding[0] = (byte)(this.Value & 0xFF);
                encoding[1] = (byte)((this.Value & 0xFF00) >> 8);
            }
            else
            {
                encoding[0] = (byte)((this.Value & 0xFF00) >> 8);
                encoding[1] = (byte)(this.Value & 0xFF);
            }
            return encoding;
        }

        #endregion IDICOMDataAttributeValue methods
    }
}
