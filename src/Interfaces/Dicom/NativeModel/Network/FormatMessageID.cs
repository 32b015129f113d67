namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Message ids of the session table entries written for network failures.
	/// </summary>
	public static class FormatMessageID
	{
		/// <summary>The TCP/IP failure message (endpoints and reason).</summary>
		public const uint MSpecificTCPIPResult = 0x0D01u;
		/// <summary>The TCP/IP failure error details (socket error codes).</summary>
		public const uint ESpecificTCPIPResult = 0x0D02u;
	}
}
