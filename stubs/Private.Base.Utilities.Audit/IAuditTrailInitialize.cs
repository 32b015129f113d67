// Stand-in for the platform's interface of a connection that collects audit attributes of the objects it reads.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public interface IAuditTrailInitialize
    {
        /// <summary>The tags to collect from each object read.</summary>
        void Init(uint[] auditInfoTags);
    }
}
