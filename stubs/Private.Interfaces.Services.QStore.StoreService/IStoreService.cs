// Stand-in for the platform's disc-store service (reached over remoting; the code only obtains it).
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService
{
    public interface IStoreService
    {
    }
}
