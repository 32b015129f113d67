using System.ServiceModel;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services
{
    /// <summary>
    /// WCF contract of the file-transfer server for space and listing queries on a home directory.
    /// </summary>
    [ServiceContract]
    public interface IRemoteFileSystem
    {
        /// <summary>
        /// Free space of the disk holding homeDir.
        /// </summary>
        [OperationContract]
        long GetAvailableFreeSpace(string homeDir);

        /// <summary>
        /// Total size of the disk holding homeDir.
        /// </summary>
        [OperationContract]
        long GetCapacity(string homeDir);

        /// <summary>
        /// Files below filePath in homeDir (all of homeDir when filePath is empty), named relative
        /// to homeDir.
        /// </summary>
        [OperationContract]
        string[] GetFileList(string filePath, string homeDir);
    }
}
