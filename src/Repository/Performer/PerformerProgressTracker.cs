/*
 * Combines the progress of child performers, each with its own weight, into one overall value
 * passed to a listener. Weights are registered per child first, and RegisterProgress then reports
 * the finished total plus the current child's weighted share.
 */
using System.Collections;

using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
    /// <summary>
    /// Track progress of parent and child performers
    /// </summary>
	public class PerformerProgressTracker : IPerformerProgressTracker
	{
		private IProgressListener progressListener = null;

		private Hashtable mapListenerToWeight = new CachedHashtable();

		private float progressSoFar = 0;

		private IProgressListener currentChildTracker;
		private float currentChildWeight = 0;
		private float currentChildProgress = 0;
		private float progressAdded = 0;

		public PerformerProgressTracker(IProgressListener listener)
		{
			this.progressListener = listener;
		}

		public virtual void SetChildTrackerWeight(IProgressListener childTracker, float weight)
		{
			this.mapListenerToWeight[childTracker] = weight;
		}

		public virtual void RegisterProgress(IProgressListener progressTracker, float progress)
		{
			if (progressTracker != this.currentChildTracker)
			{
				this.progressAdded = 0;
				this.currentChildTracker = progressTracker;
				this.currentChildWeight = (float)this.mapListenerToWeight[progressTracker];
			}
			this.currentChildProgress = progress;

			// Example: with weights 0.4 and 0.6, A at 0.5 reports 0.2, and A at 1 reports 0.4 and
			// adds that to the total. B at 0.5 then reports 0.7, and a repeated 1 from A is not
			// counted twice.
			this.progressListener.ReportProgress(this.currentChildWeight * this.currentChildProgress + this.progressSoFar - this.progressAdded);
			if (this.currentChildProgress == 1)
			{
				this.progressSoFar = this.progressSoFar - this.progressAdded + this.currentChildWeight * this.currentChildProgress;
				this.progressAdded = this.currentChildWeight * this.currentChildProgress;
			}
		}
	}
}
