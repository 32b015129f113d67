// Stand-in for the platform's interface of an object that carries the audit attributes collected for it.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public interface IGetAuditTrail
    {
        IDataObject AuditTrail { get; }
    }
}
