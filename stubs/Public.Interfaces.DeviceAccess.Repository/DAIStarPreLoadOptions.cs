// Stand-in for the platform's storage-device access: what a preload of composites loads.
namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public enum DAIStarPreLoadOptions
    {
        /// <summary>Header and pixel data.</summary>
        DefaultPreload
    }
}
