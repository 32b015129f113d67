// Stand-in for the platform's attribute value: the value part of one attribute of a data object.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeValue
    {
        int NrOfElements { get; }
        /// <summary>Size of the value in the units of its element type.</summary>
        int Size { get; }
        /// <summary>A deep copy of the value, of the same runtime type.</summary>
        IDataAttributeValue Copy();
        /// <summary>This value compared with compareValue.</summary>
        CompareResult Compare(IDataAttributeValue compareValue);
        /// <summary>Takes over the contents of a value of the same kind.</summary>
        void InitFrom(IDataAttributeValue dataAttributeValue);
    }
}
