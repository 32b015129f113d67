namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	/// <summary>
	/// Combines the progress of weighted child listeners into the progress of the parent performer.
	/// </summary>
	public interface IPerformerProgressTracker
	{
		/// <summary>
		/// Sets the share (0..1) of the parent's progress that the child listener stands for.
		/// </summary>
		void SetChildTrackerWeight(IProgressListener childTracker, float weight);

		/// <summary>
		/// Takes the progress (0..1) of one child listener.
		/// </summary>
		void RegisterProgress(IProgressListener progressTracker, float progress);
	}
}
