// Stand-in for the platform's attribute value: the value part of one attribute of a data object.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeValue
    {
        int NrOfElements { get; }
        /// <summary>This value compared with compareValue.</summary>
        CompareResult Compare(IDataAttributeValue compareValue);
        /// <summary>Takes over the contents of a value of the same kind.</summary>
        void InitFrom(IDataAttributeValue dataAttributeValue);
    }
}
