// Stand-in for the platform's application error codes that a FailException can carry.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class McsException
    {
        public enum ApplicationErrorCode
        {
            /// <summary>The operation failed; it may succeed when tried again.</summary>
            FailRetry = 0x0110
        }
    }
}
