// Stand-in for the platform's failure codes of media-writing performers (arguments of FailExecution).
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class SystemFailureCodes
    {
        public const int OBJECT_NOT_TRANSFERRED = 20;
        public const int NO_MEDIA = 21;
        public const int MEDIA_TYPE_NOT_SUPPORTED = 22;
        public const int NOT_ENOUGH_SPACE = 23;
        /// <summary>One object is larger than a whole medium.</summary>
        public const int OBJECT_TOO_BIG_FOR_MEDIA = 24;
        /// <summary>Sub code: internal error.</summary>
        public const int INTERNAL_ERROR = 4103;
    }
}
