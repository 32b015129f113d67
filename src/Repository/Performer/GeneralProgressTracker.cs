using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Repository.Performer
{
	/// <summary>
	/// GeneralProgressTracker implements the IProgressListener interface.  It provides a mechanism
	/// through which a Performer may notify others of its progress.
	/// </summary>
	public sealed class GeneralProgressTracker : IProgressListener
        {
            private IPerformerProgressTracker performerProgressTracker;

            /// <summary>
            /// Constructor for creating a GeneralProgressTracker.
            /// </summary>
            /// <param name="tracker">Tracks the progress of a Performer operation.</param>
            public GeneralProgressTracker(IPerformerProgressTracker tracker)
            {
                // The tracker is stored as given and used for every later report.
                performerProgressTracker = tracker;
            }

            /// <summary>
            /// Interface through which Performer notifies Client of its progress.
            /// </summary>
            /// <param name="progress">Value between 0 and 1.</param>
            public void ReportProgress(float progress)
            {
                // The tracker receives this instance along with the value, so it can tell which
                // listener reported. The value is passed on unchanged and is expected to lie
                // between 0 and 1.
                performerProgressTracker.RegisterProgress(this, progress);
            }
        }
}
