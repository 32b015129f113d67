using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media
{
	/// <summary>
	/// A media connection that writes the DICOMDIR of its medium.
	/// </summary>
	public interface IDICOMDirGenerate
	{
		/// <summary>
		/// Writes a new DICOMDIR for the files below filePath, reporting progress to the listener (may be null).
		/// </summary>
		void DicomDirGenerate(string filePath, IProgressListener progressListener);

		/// <summary>
		/// As DicomDirGenerate; patientDetails takes the patients written (one string array per patient).
		/// </summary>
		void DicomDirGenerate(string filePath, IProgressListener progressListener, System.Collections.Generic.List<string[]> patientDetails);

		/// <summary>
		/// Adds the files stored since the DICOMDIR below filePath was written.
		/// </summary>
		void DicomDirExtend(string filePath);
	}
}
