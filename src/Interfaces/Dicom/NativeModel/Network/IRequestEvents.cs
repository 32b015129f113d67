namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Raised when a request taken off an association has been answered.
	/// </summary>
	public interface IRequestEvents
	{
		event RequestEventHandler RequestCompleted;
	}
}
