// Stand-in for the platform's interface of a repository that finds the objects of a transaction (storage commitment, event report) by its transaction UID.

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IDataTransactionUIDToROID
    {
        string ComputeROIDFromTransactionUid(string transactionUid);

        /// <summary>The transaction UID that stands for the object of the ROID.</summary>
        string ComputeTransactionUidFromROID(string roid);
    }
}
