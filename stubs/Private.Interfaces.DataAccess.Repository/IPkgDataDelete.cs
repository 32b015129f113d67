// Stand-in for the platform's repository framework: deleting a stored object by its object id (ROID) without loading it first.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IPkgDataDelete
    {
        void DeleteObjectByRoid(string roid);
        void DeleteObjectsByRoid(System.Collections.IList roidCltn, out System.Collections.IList deletedRoidCltn);
    }
}
