// Stand-in for the platform's general error codes (FailException.ErrorCode).
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class ErrorConstants
    {
        public const int NoErrorCode = 0;
        public const int SucceededErrorCode = 0;
        public const int BadArgumentErrorCode = 0x0101;
        public const int NotSupportedErrorCode = 0x0102;
    }
}
