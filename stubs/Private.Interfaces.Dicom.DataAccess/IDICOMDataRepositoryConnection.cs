// Stand-in for the platform's DICOM repository connection interface: abort and cancel of the DICOM conversation, and the peer's configuration.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess
{
    public interface IDICOMDataRepositoryConnection
    {
        void Abort(byte abortReason);
        void Abort();
        void Cancel();
        IDataObject DICOMPeerConfigurationData { get; }
    }
}
