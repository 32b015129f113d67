namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// Keys of the entries of a session table (<see cref="SessionStore"/>) that one part of a
	/// session hands to another.
	/// </summary>
	public enum SupportedSessionData
	{
		/// <summary>The DICOM responses (an ArrayList of DICOMResponse) of the sub-operations of a transfer.</summary>
		DicomResponses = 1
	}
}
