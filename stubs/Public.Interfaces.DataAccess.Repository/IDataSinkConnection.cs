// Stand-in for the platform's repository framework: an open sink connection; objects are pushed in pre-order, depth first (transferControl 0 first, 1 middle, 2 last, 3 only object of a push sequence).
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataSinkConnection
    {
        void PushObject(IDataObject dataObject, int parentSequenceNumber, int transferControl);
        void PushObjectWithBulk(IDataObject dataObject, int parentSequenceNumber, int transferControl, IBulkDataCluster dataCluster);
        void PushObjects(IList dataObjects, int parentSequenceNumber, int transferControl);
        void PushObjectsWithBulk(IList dataObjects, int parentSequenceNumber, int transferControl, IBulkDataCluster dataCluster);
        void CloseSinkConnection();
    }
}
