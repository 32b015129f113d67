// Stand-in for the platform's interface of a reader that is handed a bulk data factory.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk
{
    public interface IConfigBulkDataFactory
    {
        IBulkDataFactory BulkDataFactory { get; set; }
    }
}
