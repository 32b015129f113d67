namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Status-like values of DIMSE command elements.
	/// </summary>
	public static class DICOMStatusCodes
	{
		/// <summary>Command data set type (0000,0800) telling that no data set follows the command.</summary>
		public const ushort DICOM_COMMAND_DATA_SET_NOT_PRESENT = 0x0101;
	}
}
