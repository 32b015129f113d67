// Stand-in for the platform's single-valued UInt32 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IUInt32 : IDataAttributeValue
    {
        uint Value { get; set; }
    }
}
