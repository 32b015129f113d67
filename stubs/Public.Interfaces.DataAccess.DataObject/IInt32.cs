// Stand-in for the platform's single-valued Int32 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IInt32 : IDataAttributeValue
    {
        int Value { get; set; }
    }
}
