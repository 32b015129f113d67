namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// Cancels a running query (C-CANCEL).
    /// </summary>
    public interface ICancelDataQueryEvaluate
    {
        void CancelDataQueryEvaluate();
    }
}
