// Stand-in for the platform's attribute-value factory: makes an empty value of a representation for a tag of an object type.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeValueFactory
    {
        IDataAttributeValue CreateDataAttributeValue(int dorlelioRepresentation, uint tag, string objectType);
    }
}
