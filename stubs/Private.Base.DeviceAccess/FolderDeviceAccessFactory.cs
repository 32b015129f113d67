// Stand-in for the platform's storage-device factory: each repository id is a folder below the setting DeviceAccess.Root (default "DeviceAccess" in the working folder).
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public class FolderDeviceAccessFactory : IDeviceAccessFactory
    {
        public IDeviceAccess CreateStorageDevice(string repositoryId)
        {
            string root = Wall.GetString(Wall.RootGetWall("DeviceAccess"), "Root", "DeviceAccess");
            return new FolderStorageDevice(repositoryId, Path.Combine(root, repositoryId));
        }

        public ILoader CreateLoader(string compositeURI)
        {
            return new FolderLoader();
        }
    }
}
