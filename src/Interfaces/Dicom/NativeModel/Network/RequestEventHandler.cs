namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Handles the completion of a request; response is the DIMSE status given to it.
	/// </summary>
	public delegate void RequestEventHandler(ushort response);
}
