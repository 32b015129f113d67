// Stand-in for the platform's storage-device access: makes device accesses by repository id and loaders for composite URIs.
namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface IDeviceAccessFactory
    {
        IDeviceAccess CreateStorageDevice(string repositoryId);
        ILoader CreateLoader(string compositeURI);
    }
}
