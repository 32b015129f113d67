// Stand-in for the remote file-transfer server: its side of the IRemoteFileDelete contract.
using System.ServiceModel;

namespace Zentevik.EvvaVex.Services
{
    [ServiceContract(Name = "IRemoteFileDelete")]
    public interface IFileTransferDelete
    {
        [OperationContract]
        bool DeleteFile(string filePath, string homeDir);
    }
}
