using System.Collections;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access
{
	/// <summary>
	/// Key directory access to an ACR-NEMA MOD volume, shared by reference count (the
	/// "IACRNEMAConnection" alias of the ACRNEMA_MOD broker context).
	/// </summary>
	public interface IACRNEMAConnection
	{
		/// <summary>
		/// Counts one more user; returns the new count.
		/// </summary>
		int AddRef();

		/// <summary>
		/// Counts one user less and closes the device with the last one; returns the new count.
		/// </summary>
		int SubRef();

		/// <summary>
		/// Opens the device and reads the volume labels and the latest directory entry.
		/// </summary>
		void Init();

		/// <summary>
		/// The primary (patient) keys of the latest directory entry.
		/// </summary>
		IList PKeys { get; }

		/// <summary>
		/// The object keys of the key directory at address ("position:length").
		/// </summary>
		IList GetOKeys(string address);
	}
}
