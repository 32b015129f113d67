namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// The command field values that select a command-specific reply timeout of the SCU
	/// (see DICOMNetworkDataRepositoryConnection.SetCommandSpecificTimeout).
	/// </summary>
	public static class DICOMNetworkSCUDefaults
	{
		public const uint TimeoutStore = 0x0001;
		public const uint TimeoutFind = 0x0020;
		public const uint TimeoutMove = 0x0021;
		public const uint TimeoutEcho = 0x0030;
		public const uint TimeoutSet = 0x0120;
		public const uint TimeoutService = 0x0130;
		public const uint TimeoutCreate = 0x0140;
		public const uint TimeoutCancelEvaluate = 0x0FFF;
		public const uint TimeoutCancelMove = 0x0FFF;
	}
}
