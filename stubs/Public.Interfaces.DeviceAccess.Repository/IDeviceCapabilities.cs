// Stand-in for the platform's storage-device access: what a device can do.
namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface IDeviceCapabilities
    {
        bool SupportsAccess { get; }
        bool SupportsDelete { get; }
        bool SupportsQuery { get; }
        bool SupportsStore { get; }
    }
}
