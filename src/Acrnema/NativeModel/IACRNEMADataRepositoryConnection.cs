using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel
{
	/// <summary>
	/// A repository connection on an ACR-NEMA MOD volume: the repository hands it the shared
	/// (reference counted) MOD connection it reads through.
	/// </summary>
	public interface IACRNEMADataRepositoryConnection
	{
		void Init(IDataRepository repository, IACRNEMAConnection connection);
	}
}
