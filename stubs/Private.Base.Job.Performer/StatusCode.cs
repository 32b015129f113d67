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
        /// <summary>The repository does not implement the operation.</summary>
        public const int ERR_INT_NOTIMP = 12;
        /// <summary>The work was already done (e.g. the object to delete is not there).</summary>
        public const int ERR_ALREADY_DONE = 13;
        /// <summary>An internal error ended the work.</summary>
        public const int ERR_INTERNAL = 14;
        /// <summary>The device cannot do the work; it is given up as done.</summary>
        public const int ERR_OFFICIALLY_DONE = 15;
    }
}
