namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// The SCP side of C-MOVE: reports the state of the sub-operations to the peer.
    /// </summary>
    public interface IDICOMMoveResult
    {
        void SetMoveResult(int noOfSuccessfulOperations, int noOfFailures, int noOfWarnings,  int noOfPendingOperations, System.Collections.ArrayList failedSops);
    }
}
