using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// Storage commitment (PS3.4 annex J): asks the peer to commit the listed objects under a transaction UID and gives its answer.
    /// </summary>
    public interface IStorageCommit
    {
        IDataObject Commit(IDataObject[] requestArray, string transactionUID, out int status);
    }
}
