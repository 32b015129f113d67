// Stand-in for the platform's package-internal view of an attribute value: its size and a deep copy.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPkgDataAttributeValue : IDataAttributeValue
    {
        /// <summary>Size of the value in the units of its element type.</summary>
        int Size { get; }
        /// <summary>A deep copy of the value, of the same runtime type.</summary>
        IDataAttributeValue Copy();
    }
}
