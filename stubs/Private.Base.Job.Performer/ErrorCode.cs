// Stand-in for the platform's performer error sub codes (second argument of FailExecution, out-param 0x30018015).
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class ErrorCode
    {
        /// <summary>Internal error (the code's own calls give 4103 with missing in-params too).</summary>
        public const int INTERNAL_ERROR = 4103;
        public const int ERR_CONFIGURATION = 4104;
    }
}
