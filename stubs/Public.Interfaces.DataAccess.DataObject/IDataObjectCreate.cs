// Stand-in for the platform's factory interface of a data-object family: makes new objects and attributes of the same family.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectCreate
    {
        IDataObject CreateIDataObject();
        IHierarchicalDataObject CreateIHierarchicalDataObject();
        IHierarchicalDataObjectModify CreateIHierarchicalDataObjectModify();
        IPersistentDataObject CreateIPersistentDataObject();
        IDataAttribute CreateIDataAttribute();
    }
}
