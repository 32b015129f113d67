// Stand-in for the platform's data-attribute factory: makes an empty attribute of a tag and representations for an object type.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeFactory
    {
        IDataAttribute CreateDataAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation, string objectType);
    }
}
