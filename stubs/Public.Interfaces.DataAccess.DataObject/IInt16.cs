// Stand-in for the platform's single-valued Int16 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IInt16 : IDataAttributeValue
    {
        short Value { get; set; }
    }
}
