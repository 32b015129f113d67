// Stand-in for the platform's configuration access layer: hands out the local system's configuration data object and the repository definitions (data objects by repository id) that the start sets from its config.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public class ConfigurationAccessLayer : IConfigurationAccessLayer, Zentevik.EvvaVex.Private.Configurables.Interfaces.IConfigurationAccessLayer
    {
        private static readonly ConfigurationAccessLayer instance = new ConfigurationAccessLayer();

        private IDataObject localSystem = new DataObject("LocalSystem");

        private readonly Dictionary<string, IDataObject> repositoryDefinitions = new Dictionary<string, IDataObject>();

        /// <summary>The one layer of the process; Factory.ConfigurationAccessLayer gives the same object.</summary>
        public static ConfigurationAccessLayer Instance { get { return instance; } }

        /// <summary>Configuration of the local system; the start sets it from its config (empty until then).</summary>
        public IDataObject LocalSystem
        {
            get { return localSystem; }
            set { localSystem = value; }
        }

        /// <summary>The DICOM network repository configuration of this node (its own AE title, port); the start sets it from its config (null until then).</summary>
        public IDataObject LocalDICOMNetworkRepository { get; set; }

        /// <summary>The configuration data dictionary (configuration tags live in the standard dictionary stand-in).</summary>
        public Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary Dictionary
        {
            get { return DAIDictionaryUtil.DICOMDictionary; }
        }

        /// <summary>Called AE title of a DICOM network repository configuration (0x30011028).</summary>
        private const uint calledAETitleTag = 0x30011028;

        private readonly List<IDataObject> networkRepositories = new List<IDataObject>();

        /// <summary>The configured DICOM network repositories; the start adds them from its config.</summary>
        public IList<IDataObject> DICOMNetworkRepositories
        {
            get { return networkRepositories; }
        }

        private readonly System.Collections.ArrayList scpPerformers = new System.Collections.ArrayList();

        /// <summary>The configurations of the DICOM SCP listener daemons; the start adds them from its config.</summary>
        public System.Collections.IList DICOMSCPPerformers
        {
            get { return scpPerformers; }
        }

        /// <summary>The configured DICOM network repositories but the local one.</summary>
        public System.Collections.IList RemoteDICOMNetworkRepositories
        {
            get
            {
                System.Collections.ArrayList remote = new System.Collections.ArrayList();
                lock (networkRepositories)
                    foreach (IDataObject repository in networkRepositories)
                        if (repository != LocalDICOMNetworkRepository) remote.Add(repository);
                return remote;
            }
        }

        /// <summary>The configuration of the DICOM network repository with the AE title, or null.</summary>
        public IDataObject GetDICOMNetworkRepository(string aeTitle)
        {
            if (aeTitle == null)
                return null;
            lock (networkRepositories)
            {
                foreach (IDataObject repository in networkRepositories)
                {
                    if (repository.HasAttribute(calledAETitleTag))
                    {
                        string title = DAIUtil.GetStringValue(repository, calledAETitleTag);
                        if (title != null && title.Trim() == aeTitle.Trim())
                            return repository;
                    }
                }
            }
            return null;
        }

        /// <summary>Sets the configuration of the repository with that id; the start calls this for each repository of its config.</summary>
        public void SetRepositoryDefinition(string repositoryId, IDataObject definition)
        {
            lock (repositoryDefinitions) repositoryDefinitions[repositoryId] = definition;
        }

        /// <summary>The definition known by that name; else the one whose repository id (0x30011059) it is; null when none.</summary>
        public IDataObject GetRepositoryDefinition(string repositoryId)
        {
            IDataObject definition;
            lock (repositoryDefinitions)
            {
                if (repositoryId == null) return null;
                if (repositoryDefinitions.TryGetValue(repositoryId, out definition)) return definition;
                foreach (IDataObject candidate in repositoryDefinitions.Values)
                    if (candidate != null && repositoryId == Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil.GetStringValue(candidate, RepositoryIdTag))
                        return candidate;
                return null;
            }
        }

        /// <summary>A repository definition's repository id (0x30011059).</summary>
        public const uint RepositoryIdTag = 0x30011059;

        /// <summary>The definitions of the repositories of that type (a definition's data-object type or a kind of it).</summary>
        public System.Collections.IList GetRepositoryDefsOfType(string repositoryType)
        {
            System.Collections.ArrayList result = new System.Collections.ArrayList();
            lock (repositoryDefinitions)
            {
                foreach (IDataObject definition in repositoryDefinitions.Values)
                {
                    if (definition != null && definition.IsKindOfType(repositoryType))
                        result.Add(definition);
                }
            }
            return result;
        }
    }
}
