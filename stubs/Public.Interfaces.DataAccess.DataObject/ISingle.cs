// Stand-in for the platform's single-valued Single attribute value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface ISingle : IDataAttributeValue
    {
        float Value { get; set; }
    }
}
