// Stand-in for the platform's interface of a hierarchical object that can forget one of its loaded children.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IDropChild
    {
        void DropChildReference(IDataObject child);
    }
}
