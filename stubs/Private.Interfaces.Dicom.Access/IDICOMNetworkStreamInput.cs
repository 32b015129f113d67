// Stand-in for the platform interface of a network connection whose incoming data set can be read as raw bytes: the stream, its transfer syntax and the association.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMNetworkStreamInput
    {
        IByteInputStream NetworkInputStream { get; }

        string TransferSyntax { get; }

        string AssociationID { get; }
    }
}
