using System.Collections.Generic;
using System.ServiceModel;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services
{
    /// <summary>
    /// WCF contract of the file-transfer server for writing files.
    /// </summary>
    [ServiceContract]
    public interface IRemoteDataStore
    {
        /// <summary>
        /// Creates a new file on the server and opens it for writing. The home directory comes in
        /// as entry 805376036 (ContextHomeDir) of indicativeFileInfo.
        /// </summary>
        /// <returns>Name of the created file, used by the other calls; null on failure.</returns>
        [OperationContract]
        string GenerateFileName(IDictionary<int, string> indicativeFileInfo);

        /// <summary>
        /// Appends count bytes of buffer, starting at offset, to the open file.
        /// </summary>
        /// <returns>Bytes written; negative on failure.</returns>
        [OperationContract]
        int WriteBytesToFile(string fileName, byte[] buffer, int offset, int count);

        /// <summary>
        /// Closes the written file so it can be read.
        /// </summary>
        /// <returns>Path of the file relative to its home directory.</returns>
        [OperationContract]
        string FinalizeStream(string fileName);
    }
}
