// Stand-in for the platform's failure codes: performer error sub codes (second argument of FailExecution, out-param 0x30018015) and the codes FailException carries.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class ErrorCode
    {
        /// <summary>Internal error (the code's own calls give 4103 with missing in-params too).</summary>
        public const int INTERNAL_ERROR = 4103;
        public const int ERR_CONFIGURATION = 4104;
        /// <summary>Internal error of a repository operation (carried by InProtectedException with its sub code).</summary>
        public const int ERR_INTERNAL = 4105;
        /// <summary>Not enough input data to do the work.</summary>
        public const int InsufficientDataInput = 0x0101;
        /// <summary>The input data refer to something other than what they must.</summary>
        public const int InvalidDataInputInvalidReference = 0x0102;
    }
}
