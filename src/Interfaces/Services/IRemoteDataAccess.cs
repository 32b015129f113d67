using System.ServiceModel;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Services
{
    /// <summary>
    /// WCF contract of the file-transfer server for reading files. The server keeps one open
    /// read position per file name: ReadBytes continues from it, ReadBytesFromOffset moves it,
    /// Close releases it. File names are relative to homeDir, which is a folder on the server
    /// (null means the server's own folder).
    /// </summary>
    [ServiceContract]
    public interface IRemoteDataAccess
    {
        /// <summary>
        /// Reads the next chunk of up to count bytes into buffer from offset. With useZipCompression
        /// the chunk is gzipped and buffer is replaced by the compressed bytes.
        /// </summary>
        /// <returns>Bytes placed in buffer (compressed size when zipped); 0 at end of file.</returns>
        [OperationContract]
        int ReadBytes(string fileName, ref byte[] buffer, int offset, int count, bool useZipCompression, ref long length, string homeDir);

        /// <summary>
        /// Reads up to count bytes starting at streamOffset of the file; later ReadBytes calls
        /// continue after them.
        /// </summary>
        [OperationContract]
        int ReadBytesFromOffset(string fileName, ref byte[] buffer, int count, bool useZipCompression, long streamOffset, ref long length, string homeDir);

        /// <summary>
        /// Reads the first chunk of each file in one call.
        /// </summary>
        /// <returns>For each file, the bytes placed in its buffer.</returns>
        [OperationContract]
        int[] ReadBytesFromFiles(string[] fileNames, ref byte[][] buffers, int count, bool useZipCompression, ref long[] lengths, string homeDir);

        /// <summary>
        /// Releases the server's read position of the file.
        /// </summary>
        [OperationContract]
        void Close(string fileName);
    }
}
