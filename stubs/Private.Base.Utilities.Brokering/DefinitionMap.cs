// Stand-in for the platform's broker alias names of the standard interfaces.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public static class DefinitionMap
    {
        public const string IDEVICE = "IDevice";
        public const string IDATAREPOSITORY = "IDataRepository";
    }
}
