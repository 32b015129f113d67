using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A plug-in that handles the N-ACTION requests of a SOP class for the SCP (configured per SOP
	/// class and action type, created through the Factory).
	/// </summary>
	public interface INActionDelegate
	{
		/// <summary>
		/// Handles the request (a copy of the command and its data) that came on the connection; the
		/// result holds the response status (0000,0900) and the reply data.
		/// </summary>
		IDataObject HandleNAction(IDataObject requestData, IDataRepositoryConnection sourceConnection);

		/// <summary>
		/// Does what must follow once the response is given (e.g. sends the N-EVENT-REPORT the
		/// action asked for).
		/// </summary>
		void NActionFollowUp(IDataObject requestData, IDataRepositoryConnection sourceConnection);
	}
}
