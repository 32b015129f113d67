// Stand-in for the platform's description of one store of the disc-store service: where its files are.
namespace Zentevik.EvvaVex.Private.Interfaces.Services.QStore.StoreService
{
    [System.Serializable]
    public class QStoreStoreInfo
    {
        /// <summary>The folder the store's files are reached by.</summary>
        public string AccessPath { get; set; }
    }
}
