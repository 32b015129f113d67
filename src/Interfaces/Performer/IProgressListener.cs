namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	/// <summary>
	/// Receives the progress of a performer or of one of its parts.
	/// </summary>
	public interface IProgressListener
	{
		/// <summary>
		/// Reports the fraction done.
		/// </summary>
		/// <param name="progress">Value between 0 and 1.</param>
		void ReportProgress(float progress);
	}
}
