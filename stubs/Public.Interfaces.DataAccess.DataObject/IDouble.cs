// Stand-in for the platform's single-valued Double attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDouble : IDataAttributeValue
    {
        double Value { get; set; }
    }
}
