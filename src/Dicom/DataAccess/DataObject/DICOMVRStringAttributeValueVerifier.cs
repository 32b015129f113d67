/*
 * Checks string-valued DICOM attributes. Each instance is set up for one value representation with
 * a maximum length and a flag for refusing control characters. Both VerifyValue overloads, one for
 * an attribute value object and one for raw bytes, return true for any input, null included.
 * LastErrorMessage reads a field this class never assigns, so it returns null.
 */
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;


namespace   Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
    public class DICOMVRStringAttributeValueVerifier: IDICOMDataAttributeVerifier
    {
        private const int ESC = 27;
        private const string incorrectLengthMsg = "string attribute value with length Greater than maximum of ";
        private const string inclControlCharMsg = "string attribute value includes '' orcontrol character other as ESC";
        private const string notAStringMsg = "string attribute value not of type 'IString'";
        private int maxSize;
        private bool refuseControls;
        private string lastErrorMessage;

	    /// <summary>
	    /// Constructor.
	    /// </summary>
        public DICOMVRStringAttributeValueVerifier(int theMaxSize, bool theRefuseCtrl)
	    {
		    // The bundle passes (64, true) for LO and (10240, false) for LT.
		    maxSize=theMaxSize;
		    refuseControls=theRefuseCtrl;
	    }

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
