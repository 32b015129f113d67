// Stand-in for the remote file-transfer server: its side of the IRemoteFileSystem contract (space, listing).
using System.ServiceModel;

namespace Zentevik.EvvaVex.Services
{
    [ServiceContract(Name = "IRemoteFileSystem")]
    public interface IFileTransferFileSystem
    {
        [OperationContract]
        long GetAvailableFreeSpace(string homeDir);

        [OperationContract]
        long GetCapacity(string homeDir);

        [OperationContract]
        string[] GetFileList(string filePath, string homeDir);
    }
}
