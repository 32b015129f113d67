// Stand-in for the platform's file-write interface: creates a file of a device as a byte output stream.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IOpenFileWrite
    {
        IByteOutputStream OpenFileWrite(string filePath);
    }
}
