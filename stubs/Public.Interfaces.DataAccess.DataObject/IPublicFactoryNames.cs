// Stand-in for the platform's public factory names: the broker aliases of the data-access item classes.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class IPublicFactoryNames
    {
        public const string DataObject = "IDataObject";
        public const string DataObjectArray = "IDataObjectArray";
    }
}
