using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-DELETE SCU (PS3.7 10.1.6): deletes a SOP instance at the peer.
    /// </summary>
    public interface IDICOMNDeleteSCU
    {
        void Delete(IDataObject dataObject);
    }
}
