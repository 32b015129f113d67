using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network connection that sends N-EVENT-REPORT requests to its peer.
	/// </summary>
	public interface IEventReport
	{
		void SendEventReportRequest(string affectedSOPClassUID, string affectedSOPInstanceUID, int eventTypeID, IDataObject eventInformation);
	}
}
