namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
    /// <summary>
    /// Export over several media: tells whether a patient's objects were split across media.
    /// </summary>
    public interface IPatientSplitInformation
    {
        bool SplitPatientOnMedia(bool lastMedia);
    }
}
