// Stand-in for the platform's configuration access interface: the configured definition (a data object) of a repository by its id.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
    public interface IConfigurationAccessLayer
    {
        /// <summary>The repository's configuration, or null when no repository has that id.</summary>
        IDataObject GetRepositoryDefinition(string repositoryId);

        /// <summary>The configuration data dictionary.</summary>
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary Dictionary { get; }

        /// <summary>The configuration of the DICOM network repository with the AE title, or null.</summary>
        IDataObject GetDICOMNetworkRepository(string aeTitle);

        /// <summary>The local DICOM network node (its AE title, port ...).</summary>
        IDataObject LocalDICOMNetworkRepository { get; }

        /// <summary>The configurations (data objects) of the DICOM SCP listener daemons.</summary>
        System.Collections.IList DICOMSCPPerformers { get; }

        /// <summary>The configurations of the remote DICOM network nodes (all but the local one).</summary>
        System.Collections.IList RemoteDICOMNetworkRepositories { get; }
    }
}
