namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Unique keys of the query/retrieve levels.
	/// </summary>
	public static class DICOMUniqueTags
	{
		/// <summary>Patient ID (0010,0020), the unique key of the PATIENT level.</summary>
		public const uint patientID = 0x00100020u;
	}
}
