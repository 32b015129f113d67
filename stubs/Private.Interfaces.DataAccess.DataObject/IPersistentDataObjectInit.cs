// Stand-in for the platform's initialisation of a persistent data object with its object id.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPersistentDataObjectInit
    {
        void Init(string dataObjectType, string roid);
        void Init(string dataObjectType, IDataDictionary dataDictionary, string roid);
    }
}
