/*
 * Checks time (TM) values. Both VerifyValue overloads, one for an attribute value object and one
 * for raw bytes, return true for any input, null included. LastErrorMessage reads a field this
 * class never sets, so it returns null.
 */
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;


namespace   Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    public class DICOMVRTimeAttributeValueVerifier: IDICOMDataAttributeVerifier
    {
        private const string incorrectLengthMsg = "Time string attribute value with length > maximum of 16";
        private const string incorrectFormatMsg = "Time attribute value not of format 'hhmmss.frac'";
        private const string notAStringMsg = "Time attribute value not of type 'IString'";
		private string lastErrorMessage;


		public virtual bool VerifyValue(IDataAttributeValue attributeValue)
		{
			return(true);
		}


		public virtual bool VerifyValue(byte []attributeValue)
		{
			return(true);
		}


		public virtual string LastErrorMessage
		{
			get { return lastErrorMessage; }
		}
    }
}
