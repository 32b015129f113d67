using System;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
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
	/// DICOM UInt16 Attribute Value.
	/// </summary>
	public class DICOMUInt16AttributeValue : MarshalByRefObject, IUInt16, IDICOMDataAttributeValue
		{
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
		public DICOMUInt16AttributeValue()
			{
            // A new instance already holds 0, so it can be encoded without being initialized
            // first.
            val = 0;
			}
        #endregion Constructor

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
				// A null argument always ranks this value first, even when it is 0.
				return CompareResult.First;
				}
			try
				{
				IUInt16 argument = (IUInt16) compareValue;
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
			if(dataAttributeValue == null)
				{
				// A null source keeps the current value; no state is reset.
				return;
				}
			try
				{
				IUInt16 argument = (IUInt16) dataAttributeValue;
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
        /// Returns the value.
        /// </summary>
        public virtual ushort Value 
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
        /// Returns the Size, which is always; 2.
        /// </summary>
        public virtual int Size
            {
            get
                {
                // Size is always 2 bytes, whatever the value is.
                return 2;
                }
            }

        /// <summary>
        /// Creates an copy. Create an instance of the same object type, 
        /// using DataAttributValueDAP.InitFrom() of itself.
        /// </summary>
        /// <returns>
        /// a new instance of the same type.
        /// </returns>
        public virtual IDataAttributeValue Copy()
			{
            IDataAttributeValue result = null;
            try
                {
                // CreateInstance needs a public parameterless constructor on the runtime type; any
                // failure gives null.
                result = (IDataAttributeValue) Activator.CreateInstance(this.GetType());
                result.InitFrom(this);
                }
			catch (Exception)
				{
                return null;
				}			
			return result;
			}

        /// <summary>
        /// Returns a string.
        /// </summary>
		public override string ToString()
			{
			return DAIToString.ComposeUInt16AttributeValueToString(this);
            }

        #region Implementation of IDICOMDataAttributeValue
        /// <summary>
        /// Decodes the DICOM bytes to the ushort value. A value that does not fit
        /// in a ushort raises a FailException.
        /// </summary>
        public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation) 
            {
            try
                {
                switch (actualDicomRepresentation)
                    {
                    case DICOMVR.OW:
                    case DICOMVR.US:
                    // Only the first value is read, starting at offset 0; any further bytes are
                    // ignored.
                    Value = DICOMDecodeUtils.DecodeUS(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.SS:
                    // Unchecked cast: a negative SS value wraps, so -2 becomes 65534.
                    Value = (ushort)DICOMDecodeUtils.DecodeSS(dicomValue, 0, transferSyntax.UseBigEndian);
                    break;

                    case DICOMVR.UL:
                    // UL, SL, DS and IS are range-checked; a value above 65535 or below 0 raises
                    // OverflowException, rewrapped below.
                    Value = checked((ushort)DICOMDecodeUtils.DecodeUL(dicomValue, 0, transferSyntax.UseBigEndian));
                    break;

                    case DICOMVR.SL:
                    Value = checked((ushort)DICOMDecodeUtils.DecodeSL(dicomValue, 0, transferSyntax.UseBigEndian));
                    break;

                    case DICOMVR.DS:
                    Value = checked((ushort)DICOMDecodeUtils.DecodeDS(dicomValue, transferSyntax.DICOMUnicodeCodec));
                    break;

                    case DICOMVR.IS:
                    Value = checked((ushort)DICOMDecodeUtils.DecodeIS(dicomValue, transferSyntax.DICOMUnicodeCodec));
                    break;

                    default:
                    throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                    }
                }
            catch (OverflowException e)
                {
                // Only overflow is rewrapped; other exceptions, such as from a too-short array,
                // propagate unchanged.
                throw new FailException("Possible loss of information while decoding, Caught exception: " + e.GetType().FullName, e);
                }
            }

        /// <summary>
        /// Unchecked conversion from ushort to DICOM data types will be performed.
        /// No error status is returned.
        /// </summary>
        public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
            {
            switch(dicomRepresentation)
                {
                case DICOMVR.OW:
                // SS is written as the same bit pattern, so 40000 comes out as a negative signed
                // value.
                case DICOMVR.SS:
                case DICOMVR.US:
                    {

			        byte[] result = new byte[2];
			        if (!transferSyntax.UseBigEndian)
			            {
				        // Little endian writes the low byte first: 0x0102 gives bytes 0x02, 0x01.
				        result[0] = (byte) (Value         & 0xFF);	
				        result[1] = (byte)((Value >> 8) & 0xFF);
				        }
			        else
				        {
				        result[0] = (byte)((Value >> 8) & 0xFF);
				        result[1] = (byte) (Value         & 0xFF);	
				        }			
			        return result;
			        }

                default:
                throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
                }
            }
        #endregion Implementation of IDICOMDataAttributeValue

        #region protected members
		protected ushort val;
        #endregion protected members
        }
	}
