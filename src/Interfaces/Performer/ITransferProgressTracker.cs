using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	/// <summary>
	/// Follows the objects pushed by a transfer, so its progress can be reported per frame or per item.
	/// </summary>
	public interface ITransferProgressTracker
	{
		/// <summary>
		/// Total number of units (frames, voxels, leaves, additional files) of the transfer.
		/// </summary>
		int Completion { set; }

		void ReportProgress(float valuefloat);

		void PushStart(IDataObject dataObject);

		void PushDone(IDataObject dataObject);

		/// <summary>
		/// While set, push events are ignored; the pushes are counted once the delayed push starts.
		/// </summary>
		void DelayPush(bool doDelay);

		void DelayedPushStart(int nrOfLeaves);

		void DelayedPushDone();
	}
}
