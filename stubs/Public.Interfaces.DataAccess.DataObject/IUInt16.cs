// Stand-in for the platform's single-valued UInt16 attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IUInt16 : IDataAttributeValue
    {
        ushort Value { get; set; }
    }
}
