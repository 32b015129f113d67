// Stand-in for the platform's run-mode numbers as performers compare them with (int)PerformerRunMode.
namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
    public enum RunMode
    {
        /// <summary>A run that a user waits on (PerformerRunMode.Interactive).</summary>
        interactive = 4,
    }
}
