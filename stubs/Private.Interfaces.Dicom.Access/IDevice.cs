// Stand-in for the platform's device interface: a storage device opened by its device number (a folder or drive here) with options.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDevice
    {
        void Init(string deviceNumber, int options);
    }
}
