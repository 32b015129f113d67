// Stand-in for the platform's error codes that a data repository reports to the service platform (FailException.ErrorCode).
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class PMStoSP
    {
        /// <summary>Generic fault.</summary>
        public const int GenericFault_Error = 0x1000;
        /// <summary>The repository is not configured or cannot be opened.</summary>
        public const int DatabaseNotloaded = 0x1002;
        /// <summary>The connection to the peer could not be made.</summary>
        public const int ConnectionFail = 0x1003;
    }
}
