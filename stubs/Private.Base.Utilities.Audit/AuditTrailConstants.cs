// Stand-in for the platform's audit trail constants: the event outcome of a success.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public static class AuditTrailConstants
    {
        /// <summary>Event outcome indicator: success (the audit message's 0).</summary>
        public const int SUCCESS = AuditTrailUtil.SUCCESS;
    }
}
