using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network connection that asks its peer (C-MOVE) to send objects to another application entity.
	/// </summary>
	public interface IDICOMMove
	{
		/// <summary>
		/// Moves the object of the ROID to the AE title; true when the peer moved it all.
		/// </summary>
		bool Move(string movableROID, IString destinationAETitle);

		/// <summary>
		/// Moves the objects of the ROIDs to the AE title; the results, one per ROID.
		/// </summary>
		IList MoveObjects(string[] movableROIDs, IString destinationAETitle);
	}
}
