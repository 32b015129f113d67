// Stand-in for the platform's single-valued DataROID attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataROID : IDataAttributeValue
    {
        string Value { get; set; }
    }
}
