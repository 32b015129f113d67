// Stand-in for the platform's well-known broker aliases.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public static class BrokerEntries
    {
        public const string bulkDataFactorySharedMemory = "IBulkDataFactorySharedMemory";
        public const string bulkDataFactoryManagedMemory = "IBulkDataFactoryManagedMemory";
    }
}
