// Stand-in for the platform's format interface: formats a device's media with a volume label.
namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.IO
{
    public interface IFormat
    {
        void Format(string deviceName, string theLabel);
    }
}
