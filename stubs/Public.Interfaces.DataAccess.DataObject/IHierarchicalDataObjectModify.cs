// Stand-in for the platform's hierarchical data object whose children can be added and removed.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IHierarchicalDataObjectModify : IHierarchicalDataObject
    {
        void AddChild(IDataObject child);
        void RemoveChild(IDataObject child);
        void AddChildren(IList children);
    }
}
