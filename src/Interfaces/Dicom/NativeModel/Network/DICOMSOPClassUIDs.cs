namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// SOP class UIDs of the query/retrieve MOVE information models (DICOM PS3.4 C.6).
	/// </summary>
	public static class DICOMSOPClassUIDs
	{
		public const string PATIENT_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE = "1.2.840.10008.5.1.4.1.2.1.2";
		public const string STUDY_ROOT_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE = "1.2.840.10008.5.1.4.1.2.2.2";
		public const string PATIENT_STUDY_ONLY_QUERY_RETRIEVE_INFORMATION_MODEL_MOVE = "1.2.840.10008.5.1.4.1.2.3.2";
	}
}
