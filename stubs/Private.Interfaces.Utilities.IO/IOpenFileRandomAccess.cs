// Stand-in for the platform's random-access file interface: opens a file of a device for reading at any position.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IOpenFileRandomAccess
    {
        IByteInputStream OpenFileRandomAccess(string filePath);
    }
}
