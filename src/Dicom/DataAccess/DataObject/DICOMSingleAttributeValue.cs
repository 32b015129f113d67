using System;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using DORLELIO = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    /// <summary>
    /// This class represents a 'float32' value of a data attribute value.
    /// All internal values are stored as float32 number and the datatype is the same as the data element.
    /// </summary>
    [Serializable]
    public class DICOMSingleAttributeValue
        : MarshalByRefObject,
          DORLELIO.ISingle,
          IDICOMDataAttributeValue
    {
        #region protected data elements

        /// <summary>
        /// The actual value.
        /// </summary>
        protected float val;


        #endregion

        #region constructors and destructor
        /// <summary>
        /// Basic constructor.
        /// </summary>
        public DICOMSingleAttributeValue()
        {
            // A new value holds 0 straight away and has no uninitialized state, unlike the array
            // classes.
            this.val = 0;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Compares the this object with the supplied float equivelant
        /// </summary>
        /// <param name="compareValue">float to compare with this object</param>
        /// <returns>CompareResult containing the result of the float, 'Equal' if the float is the same as this object, 'Greater' if this object is greater than the compareValue, 'Smaller' if this object is smaller than the compareValue.</returns>
        /// <exception cref="FailException">If the parameter values of the functions are invalid such as NULL.</exception>
        public virtual CompareResult Compare(IDataAttributeValue compareValue)
        {
            // A null comparand always ranks this value as Greater, since a single value always
            // holds a number.
            if(compareValue == null)
            {
                // no other left, we're greater
                return DORLELIO.CompareResult.Greater;
            }

            try
            {
                // A comparand that is not a single value causes an InvalidCastException, reported
                // below as a FailException.
                float newVal = ((DORLELIO.ISingle)compareValue).Value;

                return CompareUtil.Compare(val, newVal);
            }
            catch(InvalidCastException castException)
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
            if(dataAttributeValue == null)
            {
                // A null source leaves the current value unchanged, and InitFrom may be called any
                // number of times.
                return;
            }

            try
            {
                this.val = ((DORLELIO.ISingle)dataAttributeValue).Value;
            }
            catch(InvalidCastException castException)
            {
                throw new FailException("The type is not equal to this data attribute value", castException);
            }
        }

        /// <summary>
        /// The number of elements in this implementation is 1.
        /// </summary>
        public virtual int NrOfElements
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The single value of this implementation.
        /// </summary>
        public virtual float Value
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

        /// <summary>
        /// The size of the value.
        /// </summary>
        public virtual int Size
        {
            get
            {
                // Always four bytes, the size of one float32.
                return 4;
            }
        }


        /// <summary>
        /// Create a copy of this attribute value.
        /// </summary>
        /// <returns>the copied attribute value.</returns>
        public virtual IDataAttributeValue Copy()
        {
            IDataAttributeValue newInstance = null;
            try
            {
                // Creation and InitFrom share one try block, so a failure in either returns null
                // instead of throwing.
                newInstance = (IDataAttributeValue) Activator.CreateInstance(this.GetType());

                newInstance.InitFrom(this);
            }
            catch (System.Exception)
            {
                return null;
            }

            return newInstance;
        }

        /// <summary>
        /// A simple own implementation of toString.
        /// </summary>
        /// <returns>a string representation of the object</returns>
        public override string ToString()
        {
            return DAIToString.ComposeSingleAttributeValueToString(this);
        }

        /// <summary>
        /// Decode dicom byte array according to this representation.
        /// </summary>
        /// <param name="dicomValue">the bytearray supplying the byte values of this DA.</param>
        /// <param name="dataDictionary">the datadictionary to decode from (needed for sequences).</param>
        /// <param name="offsetInStream">What is the offset of the decoding start index in the stream (needed for run-time evaluations from the datadictionary).</param>
        /// <param name="transferSyntax">the dicom transfer syntax to use for decoding of the dicom stream</param>
        /// <param name="actualDicomRepresentation">the dicom representation to use for decoding of the dicom stream. This is the actual dicom representation </param>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation)
        {
            try
            {
                switch(actualDicomRepresentation)
                {
                    case (int) DICOMRepresentationType.FL:
                    case (int) DICOMRepresentationType.OF:
                        // Only the first four bytes are read; any later bytes in a multi-valued
                        // field are ignored.
                        this.Value = DICOMDecodeUtils.DecodeFL(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;

                    case (int) DICOMRepresentationType.SL:
                        // As in the array class, 32-bit integers above 16777216 in magnitude may
                        // lose precision when stored as float32.
                        this.Value = DICOMDecodeUtils.DecodeSL(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;

                    case (int) DICOMRepresentationType.UL:
                        this.Value = DICOMDecodeUtils.DecodeUL(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;

                    case (int) DICOMRepresentationType.FD:
                        // Narrowing from double gives infinity for out-of-range values instead of
                        // an overflow.
                        this.Value = (float) DICOMDecodeUtils.DecodeFD(dicomValue, 0, transferSyntax.UseBigEndian);
                        break;

                    case (int) DICOMRepresentationType.DS:
                    case (int) DICOMRepresentationType.IS:
                        // DS and IS are text, so the codec is used instead of the byte order.
                        this.Value = (float) DICOMDecodeUtils.DecodeDSIS(dicomValue, transferSyntax.DICOMUnicodeCodec);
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
        /// Current instance is being encoded in to dicom bytearray of given representation.
        /// </summary>
        /// <param name="dataDictionary">the datadictionary to encode from (needed for sequences).</param>
        /// <param name="offsetInStream">What is the offset of the encoding start index in the stream (needed for run-time evaluations from the datadictionary).</param>
        /// <param name="transferSyntax">the dicom transfer syntax to use for encoding of the dicom stream</param>
        /// <param name="dicomRepresentation">the dicom representation to use for encoding of the dicom stream</param>
        /// <returns>an bytearray supplying dicom formatted encoded value of this DA</returns>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
        {
            switch(dicomRepresentation)
            {
                case (int) DICOMRepresentationType.FL:
                case (int) DICOMRepresentationType.OF:

                    int longValue = 0;
                    if (System.Single.IsNaN(this.Value))
                    {
                        // NaN is always written as the single quiet NaN pattern, so the payload of
                        // any other NaN is not kept.
                        longValue = 0x7FC00000;
                    }
                    else
                    {
                        longValue = BitsConverter.FloatToIntBits(this.Value);
                    }

                    byte[] encodedBytes = new byte[4];
                    // Byte order follows the transfer syntax; e.g. 1.0f (0x3F800000) becomes 00 00
                    // 80 3F little endian or 3F 80 00 00 big endian.
                    if (transferSyntax.UseBigEndian == false)
                    {
                        encodedBytes[0] = (byte)((longValue & 0x000000FF));
                        encodedBytes[1] = (byte)((longValue & 0x0000FF00) >> 8);
                        encodedBytes[2] = (byte)((longValue & 0x00FF0000) >> 16);
                        encodedBytes[3] = (byte)((longValue & 0xFF000000) >> 24);
                    }
                    else
                    {
                        encodedBytes[0] = (byte)((longValue & 0xFF000000) >> 24);
                        encodedBytes[1] = (byte)((longValue & 0x00FF0000) >> 16);
                        encodedBytes[2] = (byte)((longValue & 0x0000FF00) >> 8);
                        encodedBytes[3] = (byte)((longValue & 0x000000FF));
                    }

                    return encodedBytes;

                default:
                    // Encoding supports only FL and OF; the SL, UL, FD, DS and IS values accepted
                    // by Decode cannot be written back in their own representation.
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
            }
        }

        #endregion
    }
}
