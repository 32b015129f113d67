// Stand-in for the platform's performer information model: the text of each performer status (indexed by its value).
namespace Zentevik.EvvaVex.Private.InformationModels.Performer
{
    public static class DORLELIOPerformerConstants
    {
        /// <summary>Indexed by (int)PerformerStatus.</summary>
        public static readonly string[] performerStatusStrings = { "JobIdle", "Running", "Stopped", "Success", "Failure", "Cancelled", "Skipped" };
    }
}
