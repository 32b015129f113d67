namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Values of the DIMSE priority (0000,0700).
	/// </summary>
	public static class DICOMPriorities
	{
		public const int DICOM_MEDIUM = 0x0000;
	}
}
