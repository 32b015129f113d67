using System.ServiceModel;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services
{
    /// <summary>
    /// WCF contract of the file-transfer server for deleting files.
    /// </summary>
    [ServiceContract]
    public interface IRemoteFileDelete
    {
        /// <summary>
        /// Deletes filePath, relative to homeDir on the server.
        /// </summary>
        /// <returns>True when the file is gone.</returns>
        [OperationContract]
        bool DeleteFile(string filePath, string homeDir);
    }
}
