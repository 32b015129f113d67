// Stand-in for the platform's performer run mode, given with the start values.
namespace Zentevik.EvvaVex.Public.Interfaces.Job.Performer
{
    public enum PerformerRunMode
    {
        Normal = 0,
        /// <summary>Run for a caller that waits on it (a child of another performer).</summary>
        LocalSynchronized = 1,
        /// <summary>Run so that a cancel request ends it as Cancelled.</summary>
        Cancel = 2,
        /// <summary>Run once; a stopped run is not resumed.</summary>
        PerformerRunOnce = 3,
        /// <summary>Run for a user who waits on it (RunMode.interactive): deeper queues between pull and push.</summary>
        Interactive = 4,
    }
}
