using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess
{
    /// <summary>
    /// A parent in a hierarchy that turns a plain child data object into one of its own kind.
    /// </summary>
    public interface IHierarchicalParent
    {
        IDataObject ConvertChild(IDataObject childObject);
    }
}
