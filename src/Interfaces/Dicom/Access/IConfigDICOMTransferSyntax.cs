using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access
{
    /// <summary>
    /// A stream or attribute that encodes or decodes under a transfer syntax handed to it.
    /// </summary>
    public interface IConfigDICOMTransferSyntax
    {
        IDICOMTransferSyntax TransferSyntax { get; set; }
    }
}
