using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// An SCP connection from which the requests that come on the association are read: the command,
	/// then the data set that follows it.
	/// </summary>
	public interface IRequestDataRepositoryConnection
	{
		/// <summary>
		/// The next request that came on the association (its command), waiting until one comes.
		/// </summary>
		IDaemonCmd PullDICOMRequestCommand();

		/// <summary>
		/// The data set of the current request, or null when it has none.
		/// </summary>
		IDataObject PullDICOMRequestData();
	}
}
