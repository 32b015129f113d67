// Stand-in for the platform's PIIM configuration data: the broker levels of a repository stack (the PIIM root level, the native level below it).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class PIIMConfigData
    {
        public enum BrokerLevel
        {
            RootBroker = 0
        }
    }
}
