using System;
using Zentevik.EvvaVex.Private.Base.Utilities.Audit;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Job.Performer;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	/// <summary>
	/// A performer that transfers objects from a source to a target repository through a
	/// TransferPerformerDelegate: the delegate reads the performer's state and reports back to it.
	/// </summary>
	public interface ITransferPerformer : IPerformer
	{
		bool AbortFlag { get; }
		bool CancelFlag { get; }
		IAuditTrail AuditTrailComponent { get; }
		int Progress { get; }
		int Completion { get; }
		PerformerRunMode RunMode { get; }
		float UserProgress { get; set; }

		/// <summary>True when a STOP marker ends the transfer (always for a non-interactive performer).</summary>
		bool IsLastStopMarker { get; }

		void FailExecution(int errorCode);
		void FailExecution(Exception exception);

		/// <summary>Called once the push extension to the target exists.</summary>
		void InitializeProgressTracker(IPushExtension pushExtension);

		/// <summary>Called for each object handed to the target.</summary>
		void ProcessDataObject(IDataObject dataObject);

		/// <summary>Called for each leaf (image) handed to the target.</summary>
		void ProcessLeaf(IDataObject dataObject);

		void ForcePerformerFinished();

		IDataObject DetermineOutParameters(IDataObject outParams, int newStatus);

		void CommitTransferredImages(bool imagesTransferred);

		/// <summary>Enters (true) or leaves (false) the hanging state.</summary>
		void SetHanging(bool hangingMode);
	}
}
