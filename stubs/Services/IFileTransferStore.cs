// Stand-in for the remote file-transfer server: its side of the IRemoteDataStore contract (writing files).
using System.Collections.Generic;
using System.ServiceModel;

namespace Zentevik.EvvaVex.Services
{
    [ServiceContract(Name = "IRemoteDataStore")]
    public interface IFileTransferStore
    {
        [OperationContract]
        string GenerateFileName(IDictionary<int, string> indicativeFileInfo);

        [OperationContract]
        int WriteBytesToFile(string fileName, byte[] buffer, int offset, int count);

        [OperationContract]
        string FinalizeStream(string fileName);
    }
}
