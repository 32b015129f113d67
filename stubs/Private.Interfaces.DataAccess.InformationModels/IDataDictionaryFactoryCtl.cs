// Stand-in for the platform's data-dictionary factory control: which dictionary index file the factory loads.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface IDataDictionaryFactoryCtl
    {
        void UseDataDictionaryIndexFile(string indexFile);
    }
}
