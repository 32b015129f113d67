// Stand-in for the platform's dictionary factory of its PIIM repositories: each repository gets its own multi dictionary read from the PIIM dictionary index (Data/InformationModels/Piim/PIIMDataDictionaryIndex.apf, or the index file named).
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels
{
    public class PIIMDataDictionaryFactory : System.MarshalByRefObject, IGetDataDictionary, IDataDictionaryFactoryCtl
    {
        private string indexFile = "InformationModels/Piim/PIIMDataDictionaryIndex.apf";
        private IDataDictionary dictionary;

        public IDataDictionary Dictionary
        {
            get
            {
                if (dictionary == null)
                {
                    MultiDataDictionary multi = new MultiDataDictionary();
                    multi.Init(DataDictionaryFactory.CreateDataDictionary(null, indexFile, typeof(StandardDataDictionary).Assembly));
                    dictionary = multi;
                }
                return dictionary;
            }
        }

        public string DataDictionaryIdIssuer { get { return Dictionary.DataDictionaryIdIssuer; } }
        public string DataDictionaryIdModality { get { return Dictionary.DataDictionaryIdModality; } }
        public string DataDictionaryIdVersion { get { return Dictionary.DataDictionaryIdVersion; } }

        public void UseDataDictionaryIndexFile(string indexFile)
        {
            this.indexFile = indexFile;
            dictionary = null;
        }
    }
}
