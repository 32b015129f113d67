using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An N-GET SCU (PS3.7 10.1.2): reads attributes of a SOP instance at the peer.
    /// </summary>
    public interface IDICOMNGetSCU
    {
        IDataObject NGet(IDataObject dataObject);
    }
}
