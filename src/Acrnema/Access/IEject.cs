namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
	/// <summary>
	/// Removal and loading of removable media.
	/// </summary>
	public interface IEject
	{
		void Eject();

		/// <summary>
		/// True when the media may be ejected now.
		/// </summary>
		bool CanEject();

		void MediaLoad();
	}
}
