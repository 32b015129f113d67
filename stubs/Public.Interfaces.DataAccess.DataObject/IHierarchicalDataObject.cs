// Stand-in for the platform's data object that sits in a parent/children hierarchy.
using System.Collections;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IHierarchicalDataObject : IDataObject
    {
        IHierarchicalDataObject Parent { get; set; }
        int NumberOfChildren { get; }
        int GetNumberOfChildrenOfType(string dataObjectType);
        IList Children { get; }
        /// <summary>Children that are of the type or of a sub type of it.</summary>
        IList GetChildrenOfType(string dataObjectType);
    }
}
