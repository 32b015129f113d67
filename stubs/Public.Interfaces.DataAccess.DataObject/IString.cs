// Stand-in for the platform's single-valued String attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IString : IDataAttributeValue
    {
        string Value { get; set; }
    }
}
