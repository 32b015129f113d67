using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// An SCP repository connection: the requests its peer sends are taken off it one by one.
    /// </summary>
    public interface IRequestDataRepositoryConnection
    {
        IDaemonCmd PullDICOMRequestCommand();

        IDataObject PullDICOMRequestData();
    }
}
