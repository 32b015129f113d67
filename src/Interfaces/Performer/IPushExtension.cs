using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	/// <summary>
	/// A sink in front of a repository connection that has no sink of its own: the pushed
	/// objects are copied and stored at the connection, under the parents pushed before them.
	/// </summary>
	public interface IPushExtension : IDataSinkConnection
	{
		/// <summary>The connection the pushed objects are stored at.</summary>
		IDataRepositoryConnection RepositoryConnection { get; }

		/// <summary>Sets the target connection, its configuration and the bulk cluster use.</summary>
		void Init(IDataRepositoryConnection connectionToUse, IDataObject repositoryConfig,
			bool useConnectionBulkDataClusterWhenAvailable, string clusterLevelTypeToUse);

		/// <summary>Keeps only the attributes the dictionary defines, when filtering is on.</summary>
		void Filtering(bool filteringViaDictionary, IDataDictionary filterDictionary);
	}
}
