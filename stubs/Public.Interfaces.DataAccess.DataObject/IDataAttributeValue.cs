// Stand-in for the platform's attribute value: the value part of one attribute of a data object.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeValue
    {
        int NrOfElements { get; }
    }
}
