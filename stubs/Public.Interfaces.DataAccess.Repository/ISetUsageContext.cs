// Stand-in for the platform interface by which a repository learns the dictionary (and configuration) of the repository its objects go to.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface ISetUsageContext
    {
        void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData);
    }
}
