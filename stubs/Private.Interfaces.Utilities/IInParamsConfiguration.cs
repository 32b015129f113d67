// Stand-in for the platform's interface of a component that takes the in-params of the job it runs in.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Utilities
{
    public interface IInParamsConfiguration
    {
        IDataObject InParamsData { get; set; }
    }
}
