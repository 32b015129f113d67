// Stand-in for the platform interface of a repository told the context it is used in: importing for an export target with its dictionary and configuration.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface ISetUsageContext
    {
        void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData);
    }
}
