// Stand-in for the platform's data object whose bulk data is read lazily and must be closed.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectLazyBulk
    {
        void CloseLazyBulkData();
    }
}
