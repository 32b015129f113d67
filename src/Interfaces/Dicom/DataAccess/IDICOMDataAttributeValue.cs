using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// An attribute value that converts itself from and to the bytes of a DICOM element value
    /// under a transfer syntax.
    /// </summary>
    public interface IDICOMDataAttributeValue
    {
        /// <summary>
        /// Takes its value from dicomValue, the element value as it stands at offsetInStream,
        /// encoded with actualDicomRepresentation (a DICOM VR code).
        /// </summary>
        void Decode(byte[] dicomValue, IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int actualDicomRepresentation);

        /// <summary>
        /// The element value bytes (padded to even length) for the VR code dicomRepresentation.
        /// </summary>
        byte[] Encode(IDataDictionary dataDictionary, int offsetInStream, IDICOMTransferSyntax transferSyntax, int dicomRepresentation);
    }
}
