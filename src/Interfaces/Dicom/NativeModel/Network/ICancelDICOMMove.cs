namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Stopping a running move: cancel asks the peer (C-CANCEL), abort drops the association.
	/// </summary>
	public interface ICancelDICOMMove
	{
		void CancelMove();

		void AbortMove();
	}
}
