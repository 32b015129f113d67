// Stand-in for the platform's package-internal view of an attribute value (any value kind of the data-object package).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPkgDataAttributeValue : IDataAttributeValue
    {
    }
}
