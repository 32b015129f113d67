namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access
{
	/// <summary>
	/// Opening, locking and closing of the MOD drive (the "IMODDevice" alias of the ACRNEMA_MOD
	/// broker context).
	/// </summary>
	public interface IMODDevice
	{
		/// <summary>
		/// Opens the drive with the given number and locks it when lock support is asked for.
		/// </summary>
		void Init(string deviceNumber, bool newSupportLockUnLock);

		void Open();

		void Close();

		void Lock();

		void Unlock();
	}
}
