// Stand-in for the platform's disc-store service (reached over remoting): the stores of a storage id and where each one is.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService
{
    public interface IStoreService
    {
        /// <summary>The ids of the stores that belong to the storage id, for the user.</summary>
        string[] GetStoreIDs(string storageId, string userName);

        QStoreStoreInfo GetStoreInfo(string storeId);

        /// <summary>Makes a store of the storage id for the user; its id.</summary>
        string CreateStore(string storageId, string userName);

        /// <summary>Lets the store be written to again.</summary>
        void UnfreezeStore(string storeId);
    }
}
