using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A DIMSE request taken off an SCP association and handed to a performer: the command data
	/// object, its command field, and the response status that completes it.
	/// </summary>
	public interface IDaemonCmd : IRequestEvents
	{
		/// <summary>
		/// The command field (0000,0100) of the request, or -1 when no command is set.
		/// </summary>
		int CmdType { get; }

		/// <summary>
		/// Setting the response status completes the request.
		/// </summary>
		ushort Response { set; }

		/// <summary>
		/// The command data object of the request.
		/// </summary>
		IDataObject RequestCommand { get; set; }
	}
}
