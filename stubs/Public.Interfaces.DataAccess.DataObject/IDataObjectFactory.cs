// Stand-in for the platform's data-object factory: makes an empty data object of a type.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectFactory
    {
        IDataObject CreateDataObject(string type);
    }
}
