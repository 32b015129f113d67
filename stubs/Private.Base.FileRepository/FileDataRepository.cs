// Stand-in for the platform's file data repository: a hierarchy of data objects kept in memory and saved as one cache file in a folder.
using System.IO;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.FileRepository
{
    public class FileDataRepository : IDataRepository, IBrokerContext, IDataObjectFactory
    {
        /// <summary>Configuration tags: the folder of the cache and the name of its file.</summary>
        public const uint DirectoryTag = 0x30011024u;
        public const uint FileNameTag = 0x30015006u;

        protected string fileName = "FileRepository.apf";
        /// <summary>Name of the dictionary index file; the stand-in uses the standard dictionary.</summary>
        protected string dataDictionaryIndexFile;
        protected string brokerContext = "FILE";
        protected string directory = ".";
        protected DataObjectVerifier verifier;

        public FileDataRepository() { }

        public virtual string BrokerContext { get; set; }

        public virtual IDataDictionary Dictionary { get { return DAIDictionaryUtil.PIIMDictionary; } }

        public virtual DataObjectVerifier Verifier { get { return verifier; } }

        /// <summary>The cache file: directory and file name.</summary>
        public virtual string CacheFile { get { return Path.Combine(directory, fileName); } }

        /// <summary>Reads the "Directory" and "FileName" settings of the broker context's section.</summary>
        protected virtual void GetProperties()
        {
            Wall wall = Wall.RootGetWall(brokerContext);
            directory = Wall.GetString(wall, "Directory", directory);
            fileName = Wall.GetString(wall, "FileName", fileName);
            SetupVerifier();
        }

        protected virtual void SetupVerifier()
        {
            verifier = new DataObjectVerifier();
            verifier.Dictionary = Dictionary;
        }

        public virtual void Init(IDataObject initData)
        {
            if (initData == null) return;
            string dir = initData.HasAttribute(DirectoryTag) ? DAIUtil.GetStringValue(initData, DirectoryTag) : null;
            string file = initData.HasAttribute(FileNameTag) ? DAIUtil.GetStringValue(initData, FileNameTag) : null;
            if (!string.IsNullOrEmpty(dir)) directory = dir;
            if (!string.IsNullOrEmpty(file)) fileName = file;
            if (verifier == null) SetupVerifier();
        }

        /// <summary>An empty object of the type in the repository's cache form, on its dictionary.</summary>
        public virtual IDataObject CreateDataObject(string type)
        {
            FileRepositoryDataObject dataObject = new FileRepositoryDataObject();
            dataObject.Init(type, Dictionary);
            return dataObject;
        }

        /// <summary>Makes the connection registered as "IDataRepositoryConnection" in the broker context and loads the cache into it.</summary>
        public virtual IDataRepositoryConnection ConnectToRepository()
        {
            FileDataRepositoryConnection connection = null;
            Broker broker = Broker.GetBroker(BrokerContext ?? brokerContext);
            if (broker.IsRegistered("IDataRepositoryConnection"))
                connection = broker.CreateInstance("IDataRepositoryConnection") as FileDataRepositoryConnection;
            if (connection == null) connection = new FileDataRepositoryConnection();
            connection.Open(this);
            return connection;
        }
    }
}
