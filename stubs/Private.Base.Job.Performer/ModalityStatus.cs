// Stand-in for the platform's modality failure codes of performers.
namespace Zentevik.EvvaVex.Private.Base.Job.Performer
{
    public static class ModalityStatus
    {
        /// <summary>The removable media service is missing or failed.</summary>
        public const int RMS_ERROR = 16;
    }
}
