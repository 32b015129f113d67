// Stand-in for the platform's repository framework: reading stored objects by their object id (ROID).
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IDataAccess
    {
        IPersistentDataObject AccessObject(string roid);
        IList AccessObjects(IList roidCltn);
    }
}
