// Stand-in for the platform's interface of a component that is handed its data dictionary.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface ISetDictionary
    {
        IDataDictionary Dictionary { set; }
    }
}
