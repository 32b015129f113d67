/*
 * Integer codes for connectivity failures: the initialization code sits apart at 0x0C01, while the
 * move and callback codes run one after another from 0x0C10 to 0x0C16.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Error and sub error codes of connectivity failures (FailException.ErrorCode / SubErrorCode).
	/// </summary>
	public static class MCSErrorCodes
	{
		public const int ACCESS_LAYER_INITIALIZATION_FAILED = 0x0C01;
		public const int MOVE_FAILED = 0x0C10;
		public const int MOVE_STORE_FAILED = 0x0C11;
		public const int MOVE_TIMEOUT = 0x0C12;
		public const int MOVE_CALLBACKREPOSITORY_NOT_CONFIGURED = 0x0C13;
		public const int MOVE_CALLBACKREPOSITORY_AET_NOT_CONFIGURED = 0x0C14;
		public const int MOVE_CALLBACKREPOSITORY_PORT_NOT_CONFIGURED = 0x0C15;
		public const int CALLBACK_TIMEOUT = 0x0C16;
	}
}
