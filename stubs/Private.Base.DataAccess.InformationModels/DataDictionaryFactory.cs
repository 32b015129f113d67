// Stand-in for the platform's data-dictionary factory: gives the standard dictionary, or the one read from a configured dictionary file (dcmtk dicom.dic format).
using System.IO;
using System.Reflection;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class DataDictionaryFactory : System.MarshalByRefObject, IGetDataDictionary, IDataDictionaryFactoryCtl, Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMDataDictionaryFactory,
        Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMGetDataDictionary, Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess.IDICOMNetworkDataDictionaryFactory,
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.ISetUsageContext
    {
        /// <summary>For an import into (or export to) another repository: the dictionary handed out from now on consults the target's dictionary after its own.</summary>
        public void SetACPImportContext(IDataDictionary targetDataDictionary, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject targetConfigData)
        {
            if (targetDataDictionary == null) return;
            MultiDataDictionary multi = new MultiDataDictionary();
            multi.Init(Dictionary);
            multi.AddSecondaryDataDictionary(targetDataDictionary);
            MultiDataDictionary rootModels = new MultiDataDictionary();
            rootModels.Init(RootModelDictionary);
            rootModels.AddSecondaryDataDictionary(targetDataDictionary);
            rootModelDictionary = rootModels;
            dictionary = multi;
        }

        private IDataDictionary dictionary;

        /// <summary>The root models' dictionary with the import target's after it (from SetACPImportContext).</summary>
        private IDataDictionary rootModelDictionary;

        public IDataDictionary Dictionary
        {
            get { return dictionary ?? StandardDataDictionary.Instance; }
        }

        public string DataDictionaryIdIssuer { get { return Dictionary.DataDictionaryIdIssuer; } }
        public string DataDictionaryIdModality { get { return Dictionary.DataDictionaryIdModality; } }
        public string DataDictionaryIdVersion { get { return Dictionary.DataDictionaryIdVersion; } }

        /// <summary>The DICOM dictionary (the one the factory gives).</summary>
        public IDataDictionary DICOMDictionary { get { return Dictionary; } }

        /// <summary>The dictionary of the query/retrieve root models, whose PATIENT, STUDY, SERIES and IMAGE types the models map to (the configured one, else the standard root-model dictionary; in an import context with the target's after it).</summary>
        public IDataDictionary RootModelDictionary { get { return rootModelDictionary ?? dictionary ?? StandardDataDictionary.RootModels; } }

        /// <summary>The SOP classes negotiated with the network peer (set by the SCU connection once associated).</summary>
        public System.Collections.IList SupportedSOPs { get; set; }

        /// <summary>The media profiles the dictionary was made for (from InitMedia).</summary>
        public Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] SupportedMedia { get; private set; }

        /// <summary>The data translation items of the repository (from InitMedia).</summary>
        public Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] DataTranslationItems { get; private set; }

        /// <summary>Takes the media profiles and data translations of a media repository; the media dictionary (with the
        /// DICOMDIR record types) serves every profile.</summary>
        public void InitMedia(Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] supportedMedia, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] dataTranslationItems)
        {
            dictionary = StandardDataDictionary.MediaInstance;
            SupportedMedia = supportedMedia;
            DataTranslationItems = dataTranslationItems;
        }

        /// <summary>The queryable definitions of a network node (from InitNetwork).</summary>
        public Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] QueryableDefinition { get; private set; }

        /// <summary>The applications associated with a network node (from InitNetwork).</summary>
        public Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] AssociatedApplications { get; private set; }

        /// <summary>Takes the queryable definitions and associated applications of a network node; the standard dictionary serves every query.</summary>
        public void InitNetwork(Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] queryableDefinition, Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject[] associatedApplicationList)
        {
            QueryableDefinition = queryableDefinition;
            AssociatedApplications = associatedApplicationList;
        }

        public void UseDataDictionaryIndexFile(string indexFile)
        {
            dictionary = new StandardDataDictionary(indexFile);
        }

        /// <summary>
        /// Fills the dictionary given (a new DataDictionary when null) from the index file, a path below the Data folder
        /// shipped beside the resource assembly.
        /// </summary>
        public static IDataDictionary CreateDataDictionary(DataDictionary dataDictionary, string indexFile, Assembly resourceAssembly)
        {
            DataDictionary result = dataDictionary ?? new DataDictionary();
            string dataDir = Path.Combine(Path.GetDirectoryName(resourceAssembly.Location), "Data");
            result.LoadIndexFile(Path.Combine(dataDir, indexFile.Replace('/', Path.DirectorySeparatorChar)));
            return result;
        }
    }
}
