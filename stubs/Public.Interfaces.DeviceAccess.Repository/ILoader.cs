// Stand-in for the platform's storage-device access: loads stored composites by URI.
namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface ILoader
    {
        ILoadableDicomObject GetComposite(string compositeURI);
    }
}
