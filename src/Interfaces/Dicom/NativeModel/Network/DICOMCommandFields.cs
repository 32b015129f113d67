namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Values of the DIMSE command field (0000,0100).
	/// </summary>
	public static class DICOMCommandFields
	{
		public const ushort DICOM_C_MOVE_RQ = 0x0021;
		public const ushort DICOM_C_MOVE_RSP = 0x8021;
		public const ushort DICOM_C_CANCEL_RQ = 0x0FFF;
	}
}
