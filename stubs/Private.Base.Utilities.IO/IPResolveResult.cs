// Stand-in for the platform's outcome of resolving a listener's local IP address.
namespace Zentevik.EvvaVex.Private.Base.Utilities.IO
{
    public enum IPResolveResult
    {
        Success,
        InvalidAddress,
        AddressNotLocal,
        HostNotFound
    }
}
