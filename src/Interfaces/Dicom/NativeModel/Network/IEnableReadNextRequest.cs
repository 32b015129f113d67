namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Lets a delegate that answers a request ask the SCP performer to read the next
	/// request from the association (for instance a C-CANCEL while the answers are sent).
	/// </summary>
	public interface IEnableReadNextRequest
	{
		/// <summary>
		/// Enables the performer to read the next request: the command only, or with
		/// <paramref name="readAhead"/> the command and its data set.
		/// </summary>
		void EnableRead(bool readAhead);
	}
}
