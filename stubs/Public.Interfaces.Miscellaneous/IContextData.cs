// Stand-in for the platform's interface of a component that takes a context data object.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous
{
    public interface IContextData
    {
        IDataObject ContextData { get; set; }
    }
}
