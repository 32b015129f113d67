// Stand-in for the platform's file-read interface: opens a file of a device as a byte input stream.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IOpenFileRead
    {
        IByteInputStream OpenFileRead(string filePath);
    }
}
