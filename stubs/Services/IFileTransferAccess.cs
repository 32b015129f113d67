// Stand-in for the remote file-transfer server: its side of the IRemoteDataAccess contract (reading files).
using System.ServiceModel;

namespace Zentevik.EvvaVex.Services
{
    [ServiceContract(Name = "IRemoteDataAccess")]
    public interface IFileTransferAccess
    {
        [OperationContract]
        int ReadBytes(string fileName, ref byte[] buffer, int offset, int count, bool useZipCompression, ref long length, string homeDir);

        [OperationContract]
        int ReadBytesFromOffset(string fileName, ref byte[] buffer, int count, bool useZipCompression, long streamOffset, ref long length, string homeDir);

        [OperationContract]
        int[] ReadBytesFromFiles(string[] fileNames, ref byte[][] buffers, int count, bool useZipCompression, ref long[] lengths, string homeDir);

        [OperationContract]
        void Close(string fileName);
    }
}
