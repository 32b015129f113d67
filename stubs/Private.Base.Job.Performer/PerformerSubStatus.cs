// Stand-in for the platform's sub-status codes of media-writing performers (shown to the user while a job hangs); INSERT_NEW_MEDIA is the export's media-insertion prompt (6).
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class PerformerSubStatus
    {
        public const int INSERT_NEW_MEDIA = 6;
        public const int NOT_ENOUGH_SPACE = 8;
        public const int IHE_SINGLE_IMAGE_TOO_BIG = 9;
        public const int IHE_SPANNING_NEEDED = 10;
    }
}
