// Stand-in for the platform's single-valued Int64 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IInt64 : IDataAttributeValue
    {
        long Value { get; set; }
    }
}
