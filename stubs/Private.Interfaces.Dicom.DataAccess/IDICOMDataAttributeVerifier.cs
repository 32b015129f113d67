// Stand-in for the platform's check of an attribute value against the rules of its DICOM VR.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataAttributeVerifier
    {
        bool VerifyValue(IDataAttributeValue attributeValue);
        /// <summary>Checks the encoded (byte) form of a value.</summary>
        bool VerifyValue(byte[] attributeValue);
        /// <summary>Why the last check failed.</summary>
        string LastErrorMessage { get; }
    }
}
