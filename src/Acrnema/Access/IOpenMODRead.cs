using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access
{
	/// <summary>
	/// Block read access to a MOD volume. Addresses count 512-byte blocks; one read fills the
	/// buffer with one sector (two blocks).
	/// </summary>
	public interface IOpenMODRead
	{
		/// <summary>
		/// Opens a stream over nrOfBlocks sector reads starting at the block address addr.
		/// </summary>
		IByteInputStream OpenMODRead(int addr, int nrOfBlocks);

		/// <summary>
		/// Reads the sector starting at block sectNr into buffer (1024 bytes).
		/// </summary>
		void ReadBlock(int sectNr, byte[] buffer);
	}
}
