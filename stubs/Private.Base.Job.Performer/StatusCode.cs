// Stand-in for the platform's performer failure codes (first argument of FailExecution, out-param 0x3001724D).
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class StatusCode
    {
        /// <summary>In-params missing or incomplete.</summary>
        public const int ERR_INPARS = 8;
        /// <summary>Configuration missing or not usable.</summary>
        public const int ERR_CONFIGURATION = 9;
        /// <summary>Device or path not present.</summary>
        public const int ERR_PATH_NOT_FOUND = 10;
        /// <summary>In-params name no known repository.</summary>
        public const int ERR_INROID = 11;
    }
}
