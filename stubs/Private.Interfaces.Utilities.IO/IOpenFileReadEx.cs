// Stand-in for the platform's multi-file read interface: opens several files of a device at once, read ahead in chunks of the given size.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IOpenFileReadEx
    {
        IByteInputStream[] OpenMultipleFilesForRead(string[] filePaths, int readChunkSize);
    }
}
