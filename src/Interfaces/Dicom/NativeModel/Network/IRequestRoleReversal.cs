namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// A network repository whose next associations propose SCU/SCP role reversal for a SOP class
	/// (e.g. to send N-EVENT-REPORTs as the SCU of a class the peer is SCU of).
	/// </summary>
	public interface IRequestRoleReversal
	{
		void RequestScuScpRoleReversal(string sopClassUID);
	}
}
