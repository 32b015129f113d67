// Stand-in for the platform's audit trail component interface: takes audit records (data objects) and keeps them.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public interface IAuditTrail
    {
        void Audit(IDataObject auditRecord);

        /// <summary>Data that every record of this component carries (set once before the first record).</summary>
        IDataObjectReadAccess Context { get; set; }
    }
}
