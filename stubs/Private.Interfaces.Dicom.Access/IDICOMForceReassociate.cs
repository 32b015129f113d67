// Stand-in for the platform interface of a network connection told to set up a new association before the next transfer, after a pause.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMForceReassociate
    {
        bool ForceReassociate { set; }

        /// <summary>Pause before associating again, in milliseconds.</summary>
        int WaitBeforeAssociatingForRetry { set; }
    }
}
