// Stand-in for the platform's hints, carried as a failure's error code, about how bad corrupt data is.
namespace Zentevik.EvvaVex.Private.InformationModels
{
    public enum DataCorruptionHint
    {
        /// <summary>The object is corrupt but the transfer may go on with the next one.</summary>
        RECOVERABLE = 1
    }
}
