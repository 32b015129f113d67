/*
 * Checks unique identifier (UI) values. The class has no constructor of its own, so the bundle
 * creates it with the default one. Both VerifyValue overloads return true for any input, null
 * included. LastErrorMessage reads a field this class never sets, so it returns null.
 */
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;


namespace    Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    public class DICOMVRUniqueIdentifierAttributeValueVerifier : IDICOMDataAttributeVerifier
    {
        private const string incorrectLengthMsg = "Unique Identifier attribute value with lengthGreater than maximum of 64";
        private const string notAllowedCharMsg = "Unique Identifier attribute value contains a not allowed character";
        private const string notAStringMsg = "Unique Identifier attribute value not of type 'IString'";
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
