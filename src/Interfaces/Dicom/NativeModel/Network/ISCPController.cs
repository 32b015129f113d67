using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An SCP controller: it is handed the request command taken off the association, checks
    /// it, and answers it when the request completes.
    /// </summary>
    public interface ISCPController
    {
        IDataObject RequestCommand { set; }

        bool IsValidRequest(IDataObject request);
    }
}
