/*
 * Holds one 64-bit integer for a DICOM attribute and converts it to and from DS text through the
 * transfer syntax's Unicode codec. Unlike the array form, it has no initialisation state. It
 * starts at 0, always reports one element and a size of 8 bytes. Compare and InitFrom cast the
 * other value to IInt64 and turn a failed cast into a FailException. Copy builds a new instance of
 * the runtime type and fills it through InitFrom.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMInt64AttributeValue : System.MarshalByRefObject, IInt64, IDICOMDataAttributeValue
	{
		protected long val;

		/**
		 * Constructor
		 */
		public DICOMInt64AttributeValue()
		{
			val = 0;

		}

		#region IDataAttributeValue Members

		public virtual CompareResult Compare(IDataAttributeValue compareValue)
		{
			// A null argument ranks this value first whatever it holds.
			if (compareValue == null)
			{
				// compareValue empty
				return CompareResult.First;
			}
			try
			{
				long otherValue = ((IInt64)compareValue).Value;
				return CompareUtil.Compare(val, otherValue);
			}
			catch (System.InvalidCastException e)
			{
				throw new FailException("Unequal compare types", e);
			}
		}

		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
		{
			// A null source leaves the current value unchanged.
			if (dataAttributeValue == null)
			{
				// the initfrom is empty ...
				return;
			}
			try
			{
				val = ((IInt64)dataAttributeValue).Value;
			}
			catch (System.InvalidCastException e)
			{
				throw new FailException("The type is not equal to this data attribute value", e);
			}
		}
		#endregion // IDataAttributeValue Members

		#region I... Members
		public virtual int NrOfElements
		{
			get
			{
				return 1;
			}
		}


		#endregion // Members for I...




		#region I...Value Members
		public virtual long Value
		{
			get
			{
				return (val);
			}
			set
			{
				val = value;
			}
		}
		#endregion




		#region IPipedDataAttributeValue Members

		public virtual int Size
		{
			get
			{
				return sizeof(long);
			}
		}

		/**
		 * Clone
		 */
		public virtual IDataAttributeValue Copy()
		{
			IDataAttributeValue newVal = null;
			try
			{
				newVal = (IDataAttributeValue)System.Activator.CreateInstance(GetType());
			}
			catch (System.Exception)
			{
				// It's ok ... make newVal null ...
				// which is already done ...
				// at declare time ...
				return (null);
			}
			// A FailException from InitFrom is only logged; the new instance is still returned,
			// holding whatever its constructor set.
			try
			{
				newVal.InitFrom(this);
			}
			catch (FailException e)
			{
				Log.LogStackTrace(LogEvent.unknown, e);
			}

			return (newVal);
		}
		#endregion

		public override string ToString()
		{
			return DAIToString.ComposeInt64AttributeValueToString(this);
		}

		#region IDICOMDataAttributeValue members

		public virtual void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax,
							 int actualDicomRepresentation)
		{
			if (actualDicomRepresentation != (int)DICOMValueRepresentation.DS)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}

			if (dicomValue == null)
			{
				throw new FailException("Nothing to Decode from.");
			}

			// The codec turns the DS bytes into a single string, which is then parsed as a long.
			string tempval = transferSyntax.DICOMUnicodeCodec.DicomBytesToString(dicomValue, 0, true, (byte)' ', false, false);

			// An empty string is rejected and the current value is kept.
			if (tempval.Length > 0)
			{
				try
				{
					long otherVal = Zentevik.EvvaVex.Private.Base.Utilities.Convert.StringToLong(tempval);
					this.Value = (otherVal);
				}
				catch (System.Exception e)
				{
					// Any parse failure is rethrown as a FailException whose message is the name
					// of the original exception type.
					throw new FailException(e.GetType().FullName, e);
				}
			}
			else
			{
				throw new FailException("Nothing to Decode from.");
			}
		}

		

		public virtual byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation)
		{
			if (dicomRepresentation != (int) DICOMValueRepresentation.DS)
			{
				throw new FailException("Unsupported DICOM-VR/DORLELIO-VR combination");
			}
			int strSize;
			string strVal = System.Convert.ToString(Value);
			strSize = strVal.Length;
			// DS text may be at most 16 characters; long.MinValue, for example, prints as 20
			// characters and is rejected.
			if (strSize > 16)
			{
				// User specified a longer than 16 char ds string
				Log.LogNonRecoverableError(LogEvent.unknown, "Length of Value greater than 16 bytes.");
				throw new FailException("Length of Value greater than 16 bytes");
			}
			byte[] stringBytes = transferSyntax.DICOMUnicodeCodec.StringToDicomBytes(strVal, (byte)' ', false, false);
			return stringBytes;
		}

		#endregion
	}
}
