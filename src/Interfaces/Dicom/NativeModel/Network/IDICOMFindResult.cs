using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// The SCP side of C-FIND: sends one match back to the peer.
    /// </summary>
    public interface IDICOMFindResult
    {
        void SendFindMatch(IDataObject sendFindMatch, ushort status);
    }
}
