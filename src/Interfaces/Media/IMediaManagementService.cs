namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media
{
	/// <summary>
	/// The removable media service ("RemovableMediaService") that handles the drives of removable media.
	/// </summary>
	public interface IMediaManagementService
	{
		/// <summary>
		/// Ejects the medium of the named drive.
		/// </summary>
		void EjectMedia(string driveName);

		/// <summary>
		/// Whether this machine may read removable media.
		/// </summary>
		bool IsReadAllowed(string machineName);

		/// <summary>
		/// The medium type (e.g. CD, DVD) the repository's drive may write, or null when any.
		/// </summary>
		string GetWriteMediaRestriction(string repositoryId);

		/// <summary>
		/// The volume label of the medium in the drive of the repository.
		/// </summary>
		string GetVolumeLabel(string repositoryId);

		/// <summary>
		/// Waits until the drive of the home folder is ready (its medium can be read).
		/// </summary>
		void WaitForDriveReady(string homeDir);
	}
}
