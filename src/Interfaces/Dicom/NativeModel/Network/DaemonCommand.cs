namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Command types of the requests an SCP connection hands on (IDaemonCmd.CmdType).
	/// </summary>
	public static class DaemonCommand
	{
		/// <summary>A DICOM storage request (C-STORE-RQ), as received on a move callback association.</summary>
		public const int DICOM_REQUEST = 0x0001;
	}
}
