namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Names of the remote requests an SCU waits on while a cancel is outstanding.
	/// </summary>
	public static class RemoteCommands
	{
		public const string CFind = "C-FIND";
		public const string CMove = "C-MOVE";
	}
}
