// Stand-in for the platform's initialisation of a persistent data object with its object id.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IPersistentDataObjectInit
    {
        void Init(string dataObjectType, string roid);
        /// <summary>Sets the object id (e.g. the MOD decoder names key records "&lt;PKey&gt;0", "&lt;OKey&gt;1" ...).</summary>
        string ROID { set; }
        void Init(string dataObjectType, IDataDictionary dataDictionary, string roid);
    }
}
